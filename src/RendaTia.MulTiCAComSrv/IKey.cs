/*
 * Declares the per-device operations that each key type provides to KeyManger, plus an interface
 * for reading seals. It also defines the structures that carry device, seal and key data; two of
 * these are laid out to match native memory.
 */
using System;
using System.Runtime.InteropServices;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>
    /// 钥匙操作接口(KeyManger调用)
    /// </summary>
    interface IKey
    {
        string GetKeyType();
        string[] GetKeyNameList();
        /// <summary>
        /// KeyManger treats a handle whose Empty is true as a failed open. It then skips the
        /// device, or returns its failure value for the requested operation.
        /// </summary>
        SKF_HANDLE Open(string KeyName);
        void Close(SKF_HANDLE Handle);
        /// <summary>
        /// A null result means the device information could not be read, and KeyManger then does
        /// not register the key.
        /// </summary>
        SKF_DEVINFO? GetDevInfo(SKF_HANDLE Handle);
        /// <summary>
        /// KeyManger passes true to get the signing certificate and false to get the encryption
        /// certificate. A null result from either call stops the key from being registered.
        /// </summary>
        byte[] GetCertificate(SKF_HANDLE Handle, bool CertType);
        /// <summary>
        /// Blocks until a device event arrives. KeyManger treats a null result or an empty KeyName
        /// as a failed wait and retries one second later.
        /// </summary>
        WaitForDevEventArg WaitForDevEvent();
        void CancelWaitForDevEvent();
        bool VerifyUserPIN(SKF_HANDLE Handle, string UserPIN, out int RetryCount);
        bool ChangeUserPIN(SKF_HANDLE Handle, string OldUserPIN, string NewUserPIN, out int RetryCount);
        string Signature(SKF_HANDLE Handle, string SignMsg);
        bool Verify(SKF_HANDLE Handle, string SignMsg, string SignVal);
        string SignatureFile(SKF_HANDLE Handle, string SignFilePath);
        bool VerifyFile(SKF_HANDLE Handle, string SignFilePath, string SignVal);
        bool Encrypt(SKF_HANDLE Handle, string Plaintext, out string Ciphertext, out string Cipher);
        /// <summary>
        /// Unlike KeyManger.Decrypt, this signature puts the plaintext out parameter before the
        /// ciphertext and the symmetric-key ciphertext.
        /// </summary>
        bool Decrypt(SKF_HANDLE Handle, out string Plaintext, string Ciphertext, string Cipher);
        bool EncryptFile(SKF_HANDLE Handle, string PlainFilePath, string CipherFilePath, out string Cipher);
        bool DecryptFile(SKF_HANDLE Handle, string PlainFilePath, string CipherFilePath, string Cipher);
        string ReadStamp(SKF_HANDLE Handle, string IssuerCN);
    }

    /// <summary>
    /// 读章接口
    /// </summary>
    interface IReadStamp
    {
        String GetSeal(SKF_HANDLE Handle);
    }

    /// <summary>
    /// 印章数据(KG_GetSealInfo)，印章名称和所有者为UTF-16的定长字符数组
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct KGStampData
    {
        /// <summary>
        /// Each 128-byte buffer holds 64 UTF-16 characters. The byte arrays stay private and are
        /// read through the char[] properties below.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        private byte[] StampName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        private byte[] OwnerName;
        public UInt32 dwStampType;
        public UInt32 dwPicWidth;
        public UInt32 dwPicHeight;
        public UInt32 dwPicSize;

        /// <summary>
        /// Decodes the whole 128-byte buffer, so a shorter name comes back followed by '\0'
        /// characters that callers have to cut off.
        /// </summary>
        public char[] szStampName { get { return System.Text.Encoding.Unicode.GetChars(StampName); } }
        public char[] szOwnerName { get { return System.Text.Encoding.Unicode.GetChars(OwnerName); } }
    }

    /// <summary>
    /// 设备信息
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct SKF_DEVINFO
    {
        /// <summary>
        /// The field order and fixed sizes must match the native device-info structure, because
        /// SKF_GetDevInfo fills the whole struct through an out parameter.
        /// </summary>
        public SKF_Version Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Manufacturer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Issuer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Label;
        /// <summary>
        /// KeyManger uses this value as the key's Index, so two devices that report the same serial
        /// number count as a single key.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string SerialNumber;
        public SKF_Version HWVersion;
        public SKF_Version FirmwareVersion;
        public UInt32 AlgSymCap;
        public UInt32 AlgAsymCap;
        public UInt32 AlgHashCap;
        public UInt32 DevAuthAlgId;
        public UInt32 TotalSpace;
        public UInt32 FreeSpace;
        public UInt32 MaxECCBufferSize;
        public UInt32 MaxBufferSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Reserved;
    }

    /// <summary>
    /// 钥匙信息
    /// </summary>
    struct KeyInfo
    {
        public readonly string Manufacturer;
        public readonly string SerialNumber;
        public readonly string SignCert;
        public readonly string EncCert;

        public KeyInfo(string Manufacturer, string SerialNumber, byte[] SignCert, byte[] EncCert)
        {
            this.Manufacturer = Manufacturer;
            this.SerialNumber = SerialNumber;
            this.SignCert = Convert.ToBase64String(SignCert);
            this.EncCert = Convert.ToBase64String(EncCert);
        }

        /// <summary>
        /// 厂商|序列号|签名证书|加密证书(证书为Base64)，即MulTiCAInfo解析的格式
        /// </summary>
        public override string ToString()
        {
            // The Base64 alphabet contains no '|', so the two certificate fields split cleanly.
            // For example, the result looks like "M|123|MIIB...|MIIC...".
            return String.Join("|", Manufacturer, SerialNumber, SignCert, EncCert);
        }
    }
}
