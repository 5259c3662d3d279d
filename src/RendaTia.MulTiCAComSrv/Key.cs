/*
 * Wraps a vendor SKF cryptographic library for USB keys: it lists devices, opens a device down to
 * its first application and first container, checks and changes PINs, and exports certificates and
 * random data. It also does SM2 signing and verification over device-computed digests, encrypts
 * strings and files with device-generated session keys, and reads stored files and stamps. Open
 * returns an SKF_HANDLE carrying device, application and container handles, and the other
 * operations take that handle, so callers open first and pass the same handle to Close when done.
 * Library calls are checked against SAR_OK, and on failure the hex error code is logged and an
 * empty value (empty string or array, null, false or 0) is returned. File I/O and Base64 decoding
 * errors propagate as exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>
    /// Base for vendor-specific keys: a subclass supplies the library path through the constructor,
    /// its stamp readers through InitIReadStampList and its type name through GetKeyType, and
    /// inherits the library entry points it calls from SKFAPI.
    /// </summary>
    abstract class Key : SKFAPI, IKey
    {
        /// <summary>
        /// SKF对象
        /// </summary>
        protected SKFAPI API = null;

        /// <summary>
        /// 初始化读写缓冲区大小
        /// </summary>
        private const int C_INBUFFER_LENGTH = 4096;
        /// <summary>
        /// The output buffer is 32 bytes larger than the input chunk, so each streaming update in
        /// the file methods has room for output beyond the 4096 bytes read, and the final call
        /// reuses the same buffer.
        /// </summary>
        private const int C_OUTBUFFER_LENGTH = 4128;

        /// <summary>
        /// 获得印章操作接口实例集
        /// </summary>
        private Dictionary<string, IReadStamp> IReadStampList;

        /// <summary>
        /// 获取密钥厂商类型
        /// </summary>
        /// <returns>密钥模块名称</returns>
        public abstract string GetKeyType();

        /// <summary>
        /// 初始化印章操作接口实例集
        /// </summary>
        /// <returns>印章操作接口实例集</returns>
        protected abstract Dictionary<string, IReadStamp> InitIReadStampList();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="LibraryPath">SKF动态库路径</param>
        public Key(string LibraryPath) : base(LibraryPath) { this.IReadStampList = InitIReadStampList(); }

        /// <summary>
        /// 获取UKey列表
        /// </summary>
        /// <returns>UKey列表(当列表为命令0时标识无UKey)</returns>
        public virtual string[] GetKeyNameList()
        {
            // The 260-byte buffer is offered for the name list, and the call writes back the
            // number of bytes it actually filled through the out length.
            UInt32 UKeyListLEN = 260;
            byte[] UKeyListBytes = new byte[UKeyListLEN];

            // On failure an empty array is returned, the same result as when no key is attached,
            // so only the log tells the two apart.
            UInt32 RTN = EnumDevAPI(true, UKeyListBytes, out UKeyListLEN);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_EnumDev Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return new string[0];
            }
            else if (UKeyListLEN > 2)
            {
                // Dropping the last two bytes removes the list's closing zeros before splitting:
                // for "K1\0K2\0\0" the length is 8, the six bytes "K1\0K2" remain, and Split gives
                // {"K1","K2"}. A length of 2 or less is treated as an empty list.
                return Encoding.UTF8.GetString(UKeyListBytes.Take((int)UKeyListLEN - 2).ToArray())
                    .Split('\0');
            }
            else
            {
                return new string[0];
            }
        }

        /// <summary>
        /// 打开设备
        /// </summary>
        /// <param name="KeyName">设备名称</param>
        /// <returns>设备句柄(若无法打开返回命令0)</returns>
        public virtual SKF_HANDLE Open(string KeyName)
        {
            // Opens the device, then its first application, then that application's first
            // container; the three handles start as IntPtr.Zero and stay zero for any level not
            // reached, which lets the shared cleanup at the end close only what was opened.
            UInt32 RTN = 0;

            IntPtr DeviceHandle = IntPtr.Zero;
            IntPtr ApplicationHandle = IntPtr.Zero;
            IntPtr ContainerHandle = IntPtr.Zero;

            RTN = ConnectDevAPI(KeyName, out DeviceHandle);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_ConnectDev Fail! ErrorCode:0x" + RTN.ToString("X8"));
            }
            else
            {
                // Application names come back in the same zero-separated list format as device
                // names; only a returned length of zero is treated as having no applications.
                UInt32 AppListLEN = 260;
                byte[] AppListBytes = new byte[AppListLEN];

                RTN = EnumApplicationAPI(DeviceHandle, AppListBytes, out AppListLEN);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_EnumApplication Fail! ErrorCode:0x" + RTN.ToString("X8"));
                }
                else if (AppListLEN == 0)
                {
                    Logger.Log("SKF_EnumApplication Fail! ErrorInfo:Not Have Application");
                }
                else
                {
                    // Only AppList[0] is opened; any other applications on the key are logged but
                    // not used.
                    string[] AppList = Encoding.UTF8.GetString(AppListBytes.Take((int)AppListLEN - 2).ToArray())
                    .Split('\0');

                    Logger.Log("应用个数：" + AppList.Count().ToString() + " 应用列表:" + string.Join("|", AppList));

                    RTN = OpenApplicationAPI(DeviceHandle, AppList[0], out ApplicationHandle);
                    if (RTN != SKFAPI.SAR_OK)
                    {
                        Logger.Log("SKF_OpenApplication Fail! ErrorCode:0x" + RTN.ToString("X8"));
                    }
                    else
                    {
                        // Container names are read into a 512-byte buffer, larger than the 260
                        // bytes used for the device and application lists.
                        UInt32 ConListLEN = 512;
                        byte[] ConListBytes = new byte[ConListLEN];

                        RTN = EnumContainerAPI(ApplicationHandle, ConListBytes, out ConListLEN);
                        if (RTN != SKFAPI.SAR_OK)
                        {
                            Logger.Log("SKF_EnumContainer Fail! ErrorCode:0x" + RTN.ToString("X8"));
                        }
                        else if (ConListLEN == 0)
                        {
                            Logger.Log("SKF_EnumApplication Fail! ErrorInfo:Not Have Container");
                        }
                        else
                        {
                            string[] ConList = Encoding.UTF8.GetString(ConListBytes.Take((int)ConListLEN - 2).ToArray())
                            .Split('\0');

                            Logger.Log("容器个数：" + ConList.Count().ToString() + " 容器列表:" + string.Join("|", ConList));

                            // As with applications, only the first container is opened; this
                            // success branch is the one path that returns live handles without
                            // running the cleanup below.
                            RTN = OpenContainerAPI(ApplicationHandle, ConList[0], out ContainerHandle);
                            if (RTN != SKFAPI.SAR_OK)
                            {
                                Logger.Log("SKF_OpenContainer Fail! ErrorCode:0x" + RTN.ToString("X8"));
                            }
                            else return new SKF_HANDLE(DeviceHandle, ApplicationHandle, ContainerHandle);
                        }
                    }
                }
            }

            // Every failure branch falls through to here: Close skips handles still at
            // IntPtr.Zero, and the all-zero SKF_HANDLE returned is how callers detect that opening
            // failed.
            Close(new SKF_HANDLE(DeviceHandle, ApplicationHandle, ContainerHandle));

            return new SKF_HANDLE(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// 关闭设备
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        public virtual void Close(SKF_HANDLE Handle)
        {
            UInt32 RTN;
            // Handles are released innermost first (container, then application, then device),
            // each only when non-zero; a failed close is logged and the next level is still
            // closed.
            if (Handle.ContainerHandle != IntPtr.Zero)
            {
                RTN = CloseContainerAPI(Handle.ContainerHandle);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_CloseContainer Fail! ErrorCode:0x" + RTN.ToString("X8"));
                }
            }

            if (Handle.ApplicationHandle != IntPtr.Zero)
            {
                RTN = CloseApplicationAPI(Handle.ApplicationHandle);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_CloseApplication Fail! ErrorCode:0x" + RTN.ToString("X8"));
                }
            }

            if (Handle.DeviceHandle != IntPtr.Zero)
            {
                RTN = DisConnectDevAPI(Handle.DeviceHandle);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_DisConnectDev Fail! ErrorCode:0x" + RTN.ToString("X8"));
                }
            }
        }

        /// <summary>
        /// 校验密钥PIN码
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <param name="UserPIN">密钥PIN码</param>
        /// <param name="RetryCount">重试次数</param>
        /// <returns>校验结果(正确返回true 错误返回false)</returns>
        public virtual bool VerifyUserPIN(SKF_HANDLE Handle, string UserPIN, out int RetryCount)
        {
            // The value 1 is passed as the PIN type argument as given. RetryCount is set from the
            // library's output on both success and failure, so a rejected PIN still reports
            // whatever count the library wrote.
            UInt32 RMN = 0;
            UInt32 RTN = VerifyPINAPI(Handle.ApplicationHandle, 1, UserPIN, out RMN);
            RetryCount = (int)RMN;
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_VerifyPIN Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// 更新密钥PIN码
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <param name="OldUserPIN">原密钥PIN码</param>
        /// <param name="NewUserPIN">新密钥PIN码</param>
        /// <param name="RetryCount">重试次数</param>
        /// <returns>处理结果(成功返回true 错误返回false)</returns>
        public virtual bool ChangeUserPIN(SKF_HANDLE Handle, string OldUserPIN, string NewUserPIN, out int RetryCount)
        {
            // Same PIN type and retry reporting as VerifyUserPIN; the call goes against the
            // application handle, so Open must have reached the application level.
            UInt32 RMN = 0;
            UInt32 RTN = ChangePINAPI(Handle.ApplicationHandle, 1, OldUserPIN, NewUserPIN, out RMN);
            RetryCount = (int)RMN;
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_ChangePIN Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获得容器类型
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <returns>容器类型(命令0代表不合法的容器类型,命令1代表典型的(ECC)容器类型,命令2代表典型的(RSA)容器类型)</returns>
        public virtual int GetContainerType(SKF_HANDLE Handle)
        {
            UInt32 RTN,pulContainerType;

            // A failed query returns 0, the same value the return contract gives for an invalid
            // container type, so callers see one result for both cases.
            RTN = GetContainerTypeAPI(Handle.ContainerHandle, out pulContainerType);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_GetContainerType Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return 0;
            }

            return (int)pulContainerType;
        }

        /// <summary>
        /// 获得密钥信息
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <returns>密钥信息(当返回null时为读取密钥信息失败)</returns>
        public virtual SKF_DEVINFO? GetDevInfo(SKF_HANDLE Handle)
        {
            UInt32 RTN;
            SKF_DEVINFO DevInfo;

            // Uses only the device handle, so it works on any handle whose device level opened;
            // failure yields null through the nullable return type.
            RTN = GetDevInfoAPI(Handle.DeviceHandle, out DevInfo);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_GetDevInfo Fail! ErrorCode:" + RTN.ToString("X8"));
                return null;
            }

            return DevInfo;
        }

        /// <summary>
        /// 获取证书
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <param name="CertType">证书类型(True为签名证书,False为加密证书)</param>
        /// <returns>证书二进制数据(当返回null时为读取证书信息失败)</returns>
        public virtual byte[] GetCertificate(SKF_HANDLE Handle, bool CertType)
        {
            // A 4096-byte buffer is offered; CertType true selects the signing certificate and
            // false the encryption certificate, and the returned length trims the array, so an
            // 812-byte certificate comes back as exactly 812 bytes.
            UInt32 RTN, ExportLEN = 4096;
            byte[] ExportBytes = new byte[ExportLEN];

            RTN = ExportCertificateAPI(Handle.ContainerHandle, CertType, ExportBytes, out ExportLEN);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log((CertType ? "SKF_ExportCertificate(Sign) Fail! ErrorCode:0x" : "SKF_ExportEncCertificate(Enc) Fail! ErrorCode:0x") + RTN.ToString("X8"));
                return null;
            }
            else if (ExportLEN == 0)
            {
                // A successful call that writes zero bytes means the container holds no such
                // certificate, and it also returns null.
                Logger.Log((CertType ? "SKF_ExportCertificate(Sign)" : "SKF_ExportCertificate(Enc)") + " Fail! ErrorInfo:Cert Is Null");
                return null;
            }

            return ExportBytes.Take((int)ExportLEN).ToArray();
        }

        /// <summary>
        /// 监听密钥状态
        /// </summary>
        /// <returns>监听结果(当返回null时为监听异常)</returns>
        public virtual WaitForDevEventArg WaitForDevEvent()
        {
            // Waits inside the library for a device insert or removal style event, which
            // CancelWaitForDevEvent ends; the name is decoded from the full returned length with
            // no terminator trimming, and Event is passed on as an int without interpretation.
            UInt32 NameLEN = 260;
            UInt32 Event;

            byte[] NameBytes = new byte[NameLEN];

            UInt32 RTN = WaitForDevEventAPI(NameBytes, out NameLEN, out Event);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_WaitForDevEvent Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return null;
            }

            return new WaitForDevEventArg(Encoding.UTF8.GetString(NameBytes.Take((int)NameLEN).ToArray()),(int)Event);
        }

        /// <summary>
        /// 取消监听密钥状态
        /// </summary>
        public virtual void CancelWaitForDevEvent()
        {
            // Ends a pending WaitForDevEvent; a failure here is only logged and nothing is
            // returned to the caller.
            UInt32 RTN = CancelWaitForDevEventAPI();
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_WaitForDevEvent Fail! ErrorCode:0x" + RTN.ToString("X8"));
            }
        }

        /// <summary>
        /// 签名
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <param name="SignMsg">被签名的数据</param>
        /// <returns>签名值(采用BASE64编码转译后字符串,当返回为空时为签名异常)</returns>
        public virtual string Signature(SKF_HANDLE Handle, string SignMsg)
        {
            UInt32 RTN = 0;

            // The public key buffer is sized by serializing an empty SKF_ECCPUBLICKEYBLOB, so it
            // holds exactly one ECC public key blob; true selects the public key of the signing
            // key pair.
            SKF_ECCPUBLICKEYBLOB ExportPublicKey = new SKF_ECCPUBLICKEYBLOB();
            byte[] ExportPublicKeyBytes = SKFAPI.StructToBytes(ExportPublicKey);
            UInt32 ExportPublicKeyBytesLEN = (UInt32)ExportPublicKeyBytes.Length;

            RTN = ExportPublicKeyAPI(Handle.ContainerHandle, true, ExportPublicKeyBytes, out ExportPublicKeyBytesLEN);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_ExportSignPublicKey Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return "";
            }

            byte[] HashData;
            UInt32 HashDataLength;
            // The message is hashed by StringSM3 together with that public key, giving the 32-byte
            // digest the device then signs with the container's private key; the signature struct
            // is serialized and Base64-encoded, and any failure returns an empty string.
            if (StringSM3(Handle, SignMsg, ExportPublicKeyBytes, out HashData, out HashDataLength))
            {
                SKF_ECCSIGNATUREBLOB ECCSIGNATUREBLOB = new SKF_ECCSIGNATUREBLOB();

                RTN = ECCSignDataAPI(Handle.ContainerHandle, HashData, HashDataLength, out ECCSIGNATUREBLOB);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_ECCSignData Fail! ErrorCode:0x" + RTN.ToString("X8"));
                    return "";
                }

                return Convert.ToBase64String(StructToBytes(ECCSIGNATUREBLOB));
            }
            else return "";
        }

        /// <summary>
        /// Mirrors Signature: the same signing public key export and the same digest, so a value
        /// produced by Signature over the same message on the same key verifies.
        /// </summary>
        public virtual bool Verify(SKF_HANDLE Handle, string SignMsg, string SignVal)
        {
            UInt32 RTN = 0;

            SKF_ECCPUBLICKEYBLOB ExportPublicKey = new SKF_ECCPUBLICKEYBLOB();
            byte[] ExportPublicKeyBytes = SKFAPI.StructToBytes(ExportPublicKey);
            UInt32 ExportPublicKeyBytesLEN = (UInt32)ExportPublicKeyBytes.Length;

            RTN = ExportPublicKeyAPI(Handle.ContainerHandle, true, ExportPublicKeyBytes, out ExportPublicKeyBytesLEN);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_ExportSignPublicKey Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return false;
            }

            byte[] HashData;
            UInt32 HashDataLength;
            if (StringSM3(Handle, SignMsg, ExportPublicKeyBytes, out HashData, out HashDataLength))
            {
                // SignVal must be Base64 of a serialized SKF_ECCSIGNATUREBLOB as Signature
                // produces it; malformed Base64 makes Convert.FromBase64String throw
                // FormatException rather than return false.
                byte[] ECCSIGNATUREBLOB = Convert.FromBase64String(SignVal);

                // Verification uses the device handle and the exported public key bytes, not the
                // private key, so any non-SAR_OK result, including a signature that does not
                // match, returns false.
                RTN = ECCVerifyAPI(Handle.DeviceHandle, ExportPublicKeyBytes, HashData, HashDataLength, ECCSIGNATUREBLOB);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_ECCVerify Fail! ErrorCode:0x" + RTN.ToString("X8"));
                    return false;
                }
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Same flow as Signature, but the digest comes from FileSM3 streaming the file, so the
        /// signature covers the file's raw bytes rather than UTF-8 text.
        /// </summary>
        public virtual string SignatureFile(SKF_HANDLE Handle, string SignFilePath)
        {
            UInt32 RTN = 0;

            SKF_ECCPUBLICKEYBLOB ExportPublicKey = new SKF_ECCPUBLICKEYBLOB();
            byte[] ExportPublicKeyBytes = SKFAPI.StructToBytes(ExportPublicKey);
            UInt32 ExportPublicKeyBytesLEN = (UInt32)ExportPublicKeyBytes.Length;

            RTN = ExportPublicKeyAPI(Handle.ContainerHandle, true, ExportPublicKeyBytes, out ExportPublicKeyBytesLEN);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_ExportSignPublicKey Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return "";
            }

            byte[] HashData;
            UInt32 HashDataLength;
            if (FileSM3(Handle, SignFilePath, ExportPublicKeyBytes, out HashData, out HashDataLength))
            {
                SKF_ECCSIGNATUREBLOB ECCSIGNATUREBLOB = new SKF_ECCSIGNATUREBLOB();

                RTN = ECCSignDataAPI(Handle.ContainerHandle, HashData, HashDataLength, out ECCSIGNATUREBLOB);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_ECCSignData Fail! ErrorCode:0x" + RTN.ToString("X8"));
                    return "";
                }

                return Convert.ToBase64String(StructToBytes(ECCSIGNATUREBLOB));
            }
            else return "";
        }

        /// <summary>
        /// Counterpart of SignatureFile: the file must be identical byte for byte to the signed one
        /// for the digest, and so the verification, to match.
        /// </summary>
        public virtual bool VerifyFile(SKF_HANDLE Handle, string SignFilePath, string SignVal)
        {
            UInt32 RTN = 0;

            SKF_ECCPUBLICKEYBLOB ExportPublicKey = new SKF_ECCPUBLICKEYBLOB();
            byte[] ExportPublicKeyBytes = SKFAPI.StructToBytes(ExportPublicKey);
            UInt32 ExportPublicKeyBytesLEN = (UInt32)ExportPublicKeyBytes.Length;

            RTN = ExportPublicKeyAPI(Handle.ContainerHandle, true, ExportPublicKeyBytes, out ExportPublicKeyBytesLEN);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_ExportSignPublicKey Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return false;
            }

            byte[] HashData;
            UInt32 HashDataLength;
            if (FileSM3(Handle, SignFilePath, ExportPublicKeyBytes, out HashData, out HashDataLength))
            {
                // As in Verify, bad Base64 throws; FileSM3 also rethrows I/O errors such as a
                // missing file instead of returning false.
                byte[] ECCSIGNATUREBLOB = Convert.FromBase64String(SignVal);

                RTN = ECCVerifyAPI(Handle.DeviceHandle, ExportPublicKeyBytes, HashData, HashDataLength, ECCSIGNATUREBLOB);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_ECCVerify Fail! ErrorCode:0x" + RTN.ToString("X8"));
                    return false;
                }
                return true;
            }
            else return false;
        }

        /// <summary>
        /// 明文SM3处理(该处理用于正确计算以供后续非对称签名)
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <param name="SignData">明文内容</param>
        /// <param name="pubBlob">密钥对公钥</param>
        /// <param name="HashData">处理结果</param>
        /// <param name="HashDataLength">处理结果长度</param>
        /// <returns>明文SM3处理结果(成功返回true,失败返回false)</returns>
        private bool StringSM3(SKF_HANDLE Handle, string SignData, byte[] pubBlob, out byte[] HashData, out UInt32 HashDataLength)
        {
            UInt32 RTN = 0;

            // The output is preset to 32 bytes, the SM3 digest size. DigestInit receives the
            // public key blob plus a 16-character ID with length 16, so the device folds key and
            // ID into the hash the way SM2 signing expects instead of hashing the message alone.
            HashDataLength = 32;
            HashData = new byte[HashDataLength];

            IntPtr HashHandle = IntPtr.Zero;

            RTN = DigestInitAPI(Handle.DeviceHandle, SKFAPI.SGD_SM3, pubBlob, "1234567812345678", 16, out HashHandle);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_DigestInit Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return false;
            }

            // The text is hashed as UTF-8, so verification must receive exactly the same string,
            // including whitespace and line endings, to reproduce the digest.
            byte[] bData = Encoding.UTF8.GetBytes(SignData);
            UInt32 DataLEN = (UInt32)bData.Length;

            RTN = DigestAPI(HashHandle, bData, DataLEN, HashData, out HashDataLength);
            // The hash handle is closed right after the digest call and before its result is
            // checked, so it is released on both outcomes.
            CloseHandleAPI(HashHandle);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_Digest Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// 文件SM3处理(该处理用于正确计算以供后续非对称签名)
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <param name="SignFilePath">文件路径</param>
        /// <param name="pubBlob">密钥对公钥</param>
        /// <param name="HashData">处理结果</param>
        /// <param name="HashDataLength">处理结果长度</param>
        /// <returns>文件SM3处理结果(成功返回true,失败返回false)</returns>
        private bool FileSM3(SKF_HANDLE Handle, string SignFilePath, byte[] pubBlob, out byte[] HashData, out UInt32 HashDataLength)
        {
            UInt32 RTN = 0;

            HashDataLength = 32;
            HashData = new byte[HashDataLength];

            IntPtr HashHandle = IntPtr.Zero;

            // Same initialization as StringSM3; the file is then fed through DigestUpdate in
            // C_INBUFFER_LENGTH chunks and finished with DigestFinal, so files of any size are
            // hashed without loading them whole.
            RTN = DigestInitAPI(Handle.DeviceHandle, SKFAPI.SGD_SM3, pubBlob, "1234567812345678", 16, out HashHandle);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_DigestInit Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return false;
            }

            int RLen = C_INBUFFER_LENGTH;

            byte[] Read = new byte[RLen];

            try
            {
                using (FileStream Reader = new FileStream(SignFilePath, FileMode.Open, FileAccess.Read))
                {
                    // RLen stays 4096 until fewer bytes remain, then drops to the remainder: a
                    // 10000-byte file is fed as 4096, 4096 and 1808 bytes. An empty file skips the
                    // loop, and DigestFinal runs on no data.
                    long RRemain = Reader.Length;

                    while (RRemain != 0)
                    {
                        if (RRemain < C_INBUFFER_LENGTH)
                        {
                            RLen = (int)RRemain;
                        }

                        Reader.Read(Read, 0, RLen);
                        RRemain -= RLen;

                        RTN = DigestUpdateAPI(HashHandle, Read, (UInt32)RLen);
                        if (RTN != SKFAPI.SAR_OK)
                        {
                            Logger.Log("SKF_DigestUpdate Fail! ErrorCode:0x" + RTN.ToString("X8"));
                            // The hash handle is closed on each exit: here on an update failure,
                            // in the catch before rethrowing, and after DigestFinal on the normal
                            // path.
                            CloseHandleAPI(HashHandle);
                            return false;
                        }
                    }
                }
            }
            catch
            {
                // Any exception while opening or reading the file still releases the hash handle,
                // then propagates unchanged to the caller.
                CloseHandleAPI(HashHandle);
                throw;
            }

            RTN = DigestFinalAPI(HashHandle, HashData, out HashDataLength);
            CloseHandleAPI(HashHandle);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_DigestFinal Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// 字符串加密
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <param name="Plaintext">明文数据</param>
        /// <param name="Ciphertext">密文数据</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <returns>处理结果(成功返回true 失败返回false)</returns>
        public virtual bool Encrypt(SKF_HANDLE Handle, string Plaintext, out string Ciphertext, out string Cipher)
        {
            // Produces two Base64 outputs that Decrypt needs together: Ciphertext, the plaintext's
            // UTF-8 bytes encrypted with the SGD_SMS4_ECB algorithm, and Cipher, the session key
            // wrapped under the container's encryption public key.
            Ciphertext = "";
            Cipher = "";
            UInt32 RTN = 0;

            IntPtr KeyHandle = IntPtr.Zero;

            // The wrapped-key buffer is fixed at 512 bytes, and all 512 bytes are Base64-encoded
            // into Cipher whatever the wrapped key's size; Decrypt imports the full decoded array.
            byte[] Cipherbyte = new byte[512];

            SKF_ECCPUBLICKEYBLOB ExportPublicKey = new SKF_ECCPUBLICKEYBLOB();
            byte[] ExportPublicKeyBytes = SKFAPI.StructToBytes(ExportPublicKey);
            UInt32 ExportPublicKeyBytesLEN = (UInt32)ExportPublicKeyBytes.Length;

            // false selects the public key of the encryption key pair, unlike the signing methods,
            // which pass true.
            RTN = ExportPublicKeyAPI(Handle.ContainerHandle, false, ExportPublicKeyBytes, out ExportPublicKeyBytesLEN);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_ExportEncPublicKey Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return false;
            }
            else
            {
                // A new session key is generated on each call, wrapped with that public key into
                // Cipherbyte, and returned as KeyHandle for the local encryption below.
                RTN = ECCExportSessionKeyAPI(Handle.ContainerHandle, SKFAPI.SGD_SMS4_ECB, ExportPublicKeyBytes, Cipherbyte, out KeyHandle);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_ECCExportSessionKey Fail! ErrorCode:0x" + RTN.ToString("X8"));
                }
                else
                {
                    // The cipher parameters are built with true, exactly as Decrypt, DecryptFile
                    // and EncryptFile build them; encryption and decryption must use matching
                    // parameters to round-trip.
                    SKF_BLOCKCIPHERPARAM BCP = new SKF_BLOCKCIPHERPARAM(true);
                    RTN = EncryptInitAPI(KeyHandle, BCP);
                    if (RTN != SKFAPI.SAR_OK)
                    {
                        Logger.Log("SKF_EncryptInit Fail! ErrorCode:0x" + RTN.ToString("X8"));
                    }
                    else
                    {
                        byte[] bPlaintext = Encoding.UTF8.GetBytes(Plaintext);
                        int bPlaintextLEN = bPlaintext.Length;

                        // The output buffer allows the input length plus 32 bytes, two 16-byte
                        // blocks of headroom; a 20-byte plaintext gets a 52-byte buffer.
                        UInt32 OutDataLEN = (UInt32)(bPlaintextLEN + (2 * 16));
                        byte[] OutData = new byte[OutDataLEN];
                        List<byte> bCiphertext = new List<byte>();

                        RTN = EncryptUpdateAPI(KeyHandle, bPlaintext, (UInt32)bPlaintextLEN, OutData, out OutDataLEN);
                        if (RTN != SKFAPI.SAR_OK)
                        {
                            Logger.Log("SKF_EncryptUpdate Fail! ErrorCode:0x" + RTN.ToString("X8"));
                        }
                        else
                        {
                            bCiphertext.AddRange(OutData.Take((int)OutDataLEN));
                            // The length is reset because EncryptUpdate overwrote it with the
                            // bytes it produced. The final call reuses OutData, which is why the
                            // update output was copied into bCiphertext first.
                            OutDataLEN = (UInt32)(bPlaintextLEN + (2 * 16));
                            RTN = EncryptFinalAPI(KeyHandle, OutData, out OutDataLEN);
                            if (RTN != SKFAPI.SAR_OK)
                            {
                                Logger.Log("SKF_EncryptFinal Fail! ErrorCode:0x" + RTN.ToString("X8"));
                            }
                            else
                            {
                                bCiphertext.AddRange(OutData.Take((int)OutDataLEN));
                                Cipher = Convert.ToBase64String(Cipherbyte);
                                Ciphertext = Convert.ToBase64String(bCiphertext.ToArray());
                                // On success the key handle is closed here; each failure after the
                                // export call reaches the close at the end of this branch instead.
                                CloseHandleAPI(KeyHandle);
                                return true;
                            }
                        }
                    }
                }
                RTN = CloseHandleAPI(KeyHandle);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_CloseHandle Fail! ErrorCode:0x" + RTN.ToString("X8"));
                }
                return false;
            }
        }

        /// <summary>
        /// 字符串解密
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <param name="Plaintext">明文数据</param>
        /// <param name="Ciphertext">密文数据</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <returns>处理结果(成功返回true 失败返回false)</returns>
        public virtual bool Decrypt(SKF_HANDLE Handle, out string Plaintext, string Ciphertext, string Cipher)
        {
            Plaintext = "";
            UInt32 RTN = 0;

            IntPtr KeyHandle = IntPtr.Zero;

            // Both inputs are Base64, and Cipher must be the full array Encrypt produced;
            // malformed strings make Convert.FromBase64String throw FormatException, which is not
            // reported as false.
            byte[] Cipherbyte = Convert.FromBase64String(Cipher);
            // The wrapped key is imported into the container, which unwraps it and yields a handle
            // to the session key used for decryption.
            RTN = ImportSessionKeyAPI(Handle.ContainerHandle, SKFAPI.SGD_SMS4_ECB, Cipherbyte, (UInt32)Cipherbyte.Length, out KeyHandle);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_ImportSessionKey Fail! ErrorCode:0x" + RTN.ToString("X8"));
            }
            else
            {
                SKF_BLOCKCIPHERPARAM BCP = new SKF_BLOCKCIPHERPARAM(true);
                RTN = DecryptInitAPI(KeyHandle, BCP);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_DecryptInit Fail! ErrorCode:0x" + RTN.ToString("X8"));
                }
                else
                {
                    byte[] bCiphertext = Convert.FromBase64String(Ciphertext);
                    int bCiphertextLEN = bCiphertext.Length;

                    // Same 32-byte headroom and length reset as Encrypt; the update and final
                    // outputs are joined and decoded as UTF-8, so text from Encrypt comes back
                    // unchanged.
                    UInt32 OutDataLEN = (UInt32)(bCiphertextLEN + (2 * 16));
                    byte[] OutData = new byte[OutDataLEN];

                    List<byte> bPlaintext = new List<byte>();

                    RTN = DecryptUpdateAPI(KeyHandle, bCiphertext, (UInt32)bCiphertextLEN, OutData, out OutDataLEN);
                    if (RTN != SKFAPI.SAR_OK)
                    {
                        Logger.Log("SKF_EncryptUpdate Fail! ErrorCode:0x" + RTN.ToString("X8"));
                    }
                    else
                    {
                        bPlaintext.AddRange(OutData.Take((int)OutDataLEN));
                        OutDataLEN = (UInt32)(bCiphertextLEN + (2 * 16)); 
                        RTN = DecryptFinalAPI(KeyHandle, OutData, out OutDataLEN);
                        if (RTN != SKFAPI.SAR_OK)
                        {
                            Logger.Log("SKF_EncryptFinal Fail! ErrorCode:0x" + RTN.ToString("X8"));
                        }
                        else
                        {
                            bPlaintext.AddRange(OutData.Take((int)OutDataLEN));
                            Plaintext = Encoding.UTF8.GetString(bPlaintext.ToArray());
                            CloseHandleAPI(KeyHandle);
                            return true;
                        }
                    }
                }
            }
            // All failure branches end here and close KeyHandle, which is still IntPtr.Zero if the
            // import failed.
            RTN = CloseHandleAPI(KeyHandle);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_CloseHandle Fail! ErrorCode:0x" + RTN.ToString("X8"));
            }
            return false;
        }

        /// <summary>
        /// 文件加密
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <param name="PlainFilePath">明文文件路径</param>
        /// <param name="CipherFilePath">密文文件路径</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <returns>处理结果(成功返回true 失败返回false)</returns>
        public virtual bool EncryptFile(SKF_HANDLE Handle, string PlainFilePath, string CipherFilePath, out string Cipher)
        {
            // File version of Encrypt: same session key creation and cipher setup, but the
            // plaintext file is streamed in 4096-byte chunks and the ciphertext written to
            // CipherFilePath, which FileMode.Create creates or truncates. Only Cipher is returned,
            // since the ciphertext goes to the file.
            Cipher = "";
            UInt32 RTN = 0;

            IntPtr KeyHandle = IntPtr.Zero;

            byte[] Cipherbyte = new byte[512];

            SKF_ECCPUBLICKEYBLOB ExportPublicKey = new SKF_ECCPUBLICKEYBLOB();
            byte[] ExportPublicKeyBytes = SKFAPI.StructToBytes(ExportPublicKey);
            UInt32 ExportPublicKeyBytesLEN = (UInt32)ExportPublicKeyBytes.Length;

            RTN = ExportPublicKeyAPI(Handle.ContainerHandle, false, ExportPublicKeyBytes, out ExportPublicKeyBytesLEN);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_ExportEncPublicKey Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return false;
            }
            else
            {
                RTN = ECCExportSessionKeyAPI(Handle.ContainerHandle, SKFAPI.SGD_SMS4_ECB, ExportPublicKeyBytes, Cipherbyte, out KeyHandle);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_ECCExportSessionKey Fail! ErrorCode:0x" + RTN.ToString("X8"));
                }
                else
                {
                    SKF_BLOCKCIPHERPARAM BCP = new SKF_BLOCKCIPHERPARAM(true);
                    RTN = EncryptInitAPI(KeyHandle, BCP);
                    if (RTN != SKFAPI.SAR_OK)
                    {
                        Logger.Log("EncryptInitAPI Fail! ErrorCode:0x" + RTN.ToString("X8"));
                    }
                    else
                    {
                        bool Success = true;
                        try
                        {
                            using (FileStream RFile = new FileStream(PlainFilePath, FileMode.Open, FileAccess.Read))
                            {
                                using (FileStream WFile = new FileStream(CipherFilePath, FileMode.Create))
                                {
                                    byte[] Read = new byte[C_INBUFFER_LENGTH];
                                    byte[] Out = new byte[C_OUTBUFFER_LENGTH];

                                    // Chunk sizes follow FileSM3: full 4096-byte reads until the
                                    // remainder is smaller. Each update may write up to 4128 bytes
                                    // into Out, and WLen is reset before each call because the
                                    // library overwrites it.
                                    int RLen = C_INBUFFER_LENGTH;
                                    UInt32 WLen = C_OUTBUFFER_LENGTH;
                                    long RRemain = RFile.Length;

                                    while (RRemain != 0)
                                    {
                                        if (RRemain < C_INBUFFER_LENGTH)
                                        {
                                            RLen = (int)RRemain;
                                        }
                                        RRemain -= RLen;

                                        RFile.Read(Read, 0, RLen);

                                        WLen = C_OUTBUFFER_LENGTH;
                                        RTN = EncryptUpdateAPI(KeyHandle, Read, (UInt32)RLen, Out, out WLen);
                                        if (RTN != SKFAPI.SAR_OK)
                                        {
                                            Logger.Log("SKF_EncryptUpdate Fail! ErrorCode:0x" + RTN.ToString("X8"));
                                            Success = false;
                                            break;
                                        }
                                        WFile.Write(Out, 0, (int)WLen);

                                        // EncryptFinal runs in the same iteration as the last
                                        // chunk, once RRemain reaches zero, so its output is
                                        // written after the last update's. An empty input file
                                        // never enters the loop: there is no final call, the
                                        // output file is empty, and the method still returns true
                                        // with Cipher set.
                                        if (RRemain == 0)
                                        {
                                            WLen = C_OUTBUFFER_LENGTH;
                                            RTN = EncryptFinalAPI(KeyHandle, Out, out WLen);
                                            if (RTN != SKFAPI.SAR_OK)
                                            {
                                                Logger.Log("SKF_EncryptFinal Fail! ErrorCode:0x" + RTN.ToString("X8"));
                                                Success = false;
                                                break;
                                            }
                                            WFile.Write(Out, 0, (int)WLen);
                                        }
                                        // Flushed after each chunk so ciphertext reaches the file
                                        // as the loop proceeds.
                                        WFile.Flush();
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // I/O exceptions, such as a missing input file, close the session key
                            // handle and propagate; an output file already created may be left
                            // with the content written so far.
                            CloseHandleAPI(KeyHandle);
                            throw;
                        }
                        // Success is false only when an update or final call failed and the loop
                        // broke out; that case, like the earlier failures, closes the handle below
                        // and returns false.
                        if (Success)
                        {
                            Cipher = Convert.ToBase64String(Cipherbyte);
                            CloseHandleAPI(KeyHandle);
                            return true;
                        }
                    }
                }
                RTN = CloseHandleAPI(KeyHandle);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_CloseHandle Fail! ErrorCode:0x" + RTN.ToString("X8"));
                }
                return false;
            }
        }

        /// <summary>
        /// 文件解密
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <param name="PlainFilePath">明文文件路径</param>
        /// <param name="CipherFilePath">密文文件路径</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <returns>处理结果(成功返回true 失败返回false)</returns>
        public virtual bool DecryptFile(SKF_HANDLE Handle, string PlainFilePath, string CipherFilePath, string Cipher)
        {
            // Reverses EncryptFile: Cipher is imported as in Decrypt, then CipherFilePath is
            // streamed through decryption into PlainFilePath, which is created or truncated. The
            // plain path comes first in the parameters even though it is the output.
            UInt32 RTN = 0;

            IntPtr KeyHandle = IntPtr.Zero;

            byte[] Cipherbyte = Convert.FromBase64String(Cipher);
            RTN = ImportSessionKeyAPI(Handle.ContainerHandle, SKFAPI.SGD_SMS4_ECB, Cipherbyte, (UInt32)Cipherbyte.Length, out KeyHandle);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_ImportSessionKey Fail! ErrorCode:0x" + RTN.ToString("X8"));
            }
            else
            {
                SKF_BLOCKCIPHERPARAM BCP = new SKF_BLOCKCIPHERPARAM(true);
                RTN = DecryptInitAPI(KeyHandle, BCP);
                if (RTN != SKFAPI.SAR_OK)
                {
                    Logger.Log("SKF_DecryptInit Fail! ErrorCode:0x" + RTN.ToString("X8"));
                }
                else
                {
                    bool Success = true;
                    try
                    {
                        using (FileStream RFile = new FileStream(CipherFilePath, FileMode.Open, FileAccess.Read))
                        {
                            using (FileStream WFile = new FileStream(PlainFilePath, FileMode.Create))
                            {
                                byte[] Read = new byte[C_INBUFFER_LENGTH];
                                byte[] Out = new byte[C_OUTBUFFER_LENGTH];

                                // Same chunking, buffer sizes and final-call placement as
                                // EncryptFile; a 5000-byte ciphertext file is fed as 4096 and then
                                // 904 bytes, with DecryptFinal right after the second.
                                int RLen = C_INBUFFER_LENGTH;
                                UInt32 WLen = C_OUTBUFFER_LENGTH;
                                long RRemain = RFile.Length;

                                while (RRemain != 0)
                                {
                                    if (RRemain < C_INBUFFER_LENGTH)
                                    {
                                        RLen = (int)RRemain;
                                    }
                                    RRemain -= RLen;

                                    RFile.Read(Read, 0, RLen);

                                    WLen = C_OUTBUFFER_LENGTH;
                                    RTN = DecryptUpdateAPI(KeyHandle, Read, (UInt32)RLen, Out, out WLen);
                                    if (RTN != SKFAPI.SAR_OK)
                                    {
                                        Logger.Log("SKF_EncryptUpdate Fail! ErrorCode:0x" + RTN.ToString("X8"));
                                        Success = false;
                                        break;
                                    }
                                    WFile.Write(Out, 0, (int)WLen);

                                    if (RRemain == 0)
                                    {
                                        WLen = C_OUTBUFFER_LENGTH;
                                        RTN = DecryptFinalAPI(KeyHandle, Out, out WLen);
                                        if (RTN != SKFAPI.SAR_OK)
                                        {
                                            Logger.Log("SKF_EncryptFinal Fail! ErrorCode:0x" + RTN.ToString("X8"));
                                            Success = false;
                                            break;
                                        }
                                        WFile.Write(Out, 0, (int)WLen);
                                    }
                                    WFile.Flush();
                                }
                            }
                        }
                    }
                    catch
                    {
                        // As in EncryptFile, exceptions close the key handle and rethrow.
                        CloseHandleAPI(KeyHandle);
                        throw;
                    }
                    if (Success)
                    {
                        CloseHandleAPI(KeyHandle);
                        return true;
                    }
                }
            }
            // Reached on import, init, update or final failure; the key handle is closed and false
            // returned.
            RTN = CloseHandleAPI(KeyHandle);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_CloseHandle Fail! ErrorCode:0x" + RTN.ToString("X8"));
            }
            return false;
        }

        /// <summary>
        /// 获得随机数
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <returns>随机数Base64编码(当返回空时为获取随机数异常)</returns>
        public virtual string GenRandom(SKF_HANDLE Handle)
        {
            // 36 random bytes are requested from the device and returned as Base64, which is 48
            // characters because 36 is a multiple of 3.
            byte[] Random = new byte[36];

            UInt32 RTN = GenRandomAPI(Handle.DeviceHandle, Random, 36);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_GenRandom Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return "";
            }
            return Convert.ToBase64String(Random);
        }

        /// <summary>
        /// 获取签章列表
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <returns>签章列表Base64编码(当返回空时为获取签章列表异常)</returns>
        public virtual string[] EnumFiles(SKF_HANDLE Handle)
        {
            // Lists the files stored in the opened application and returns each file's content,
            // not its name, as Base64; the name list uses the same zero-separated format and
            // 260-byte buffer as the other enumerations.
            UInt32 FilesListLEN = 260;
            byte[] FilesListBytes = new byte[FilesListLEN];

            UInt32 RTN = EnumFilesAPI(Handle.ApplicationHandle, FilesListBytes, out FilesListLEN);
            if (RTN != SKFAPI.SAR_OK)
            {
                Logger.Log("SKF_EnumFiles Fail! ErrorCode:0x" + RTN.ToString("X8"));
                return new string[0];
            }
            else if (FilesListLEN != 0)
            {
                string[] FilesList = Encoding.UTF8.GetString(FilesListBytes.Take((int)FilesListLEN - 2).ToArray())
                    .Split('\0');

                SKF_FILEATTRIBUTE FileInfo = new SKF_FILEATTRIBUTE();

                // Each name in the array is replaced in place by that file's content, and a file
                // whose info or read call fails becomes an empty string, so the result keeps one
                // entry per listed file in list order.
                for (int i = 0; i < FilesList.Length; i++)
                {
                    RTN = GetFileInfoAPI(Handle.ApplicationHandle, FilesList[i], out FileInfo);
                    if (RTN != SKFAPI.SAR_OK)
                    {
                        Logger.Log("SKF_GetFileInfo Fail! ErrorCode:0x" + RTN.ToString("X8"));
                        FilesList[i] = "";
                        continue;
                    }

                    // The list buffer and length variables are reused for each file's content,
                    // sized to the FileSize reported by GetFileInfo, and the whole file is read
                    // from offset 0 in one call.
                    FilesListLEN = FileInfo.FileSize;
                    FilesListBytes = new byte[FilesListLEN];

                    RTN = ReadFileAPI(Handle.ApplicationHandle, FilesList[i], 0, FileInfo.FileSize, FilesListBytes, out FilesListLEN);
                    if (RTN != SKFAPI.SAR_OK)
                    {
                        Logger.Log("SKF_ReadFile Fail! ErrorCode:0x" + RTN.ToString("X8"));
                        FilesList[i] = "";
                    }
                    else
                    {
                        FilesList[i] = Convert.ToBase64String(FilesListBytes);
                    }
                }
                return FilesList;
            }
            else return new string[0];
        }

        /// <summary>
        /// 读取印章
        /// </summary>
        /// <param name="Handle">设备句柄</param>
        /// <param name="IssuerCN">印章颁发者CN</param>
        /// <returns>印章Base64编码转译(当返回空时为获取印章异常)</returns>
        public string ReadStamp(SKF_HANDLE Handle, string IssuerCN)
        {
            // The stamp reader map is filled once by the constructor from InitIReadStampList,
            // which runs inside the base constructor before any subclass constructor body. A null
            // map or an unknown issuer CN returns an empty string; otherwise the matching reader's
            // GetSeal produces the result from the same handle.
            if (IReadStampList == null || !IReadStampList.ContainsKey(IssuerCN)) return "";

            return IReadStampList[IssuerCN].GetSeal(Handle);
        }
    }
}
