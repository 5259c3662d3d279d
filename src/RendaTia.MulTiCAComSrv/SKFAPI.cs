/*
 * Loads one SKF library from a file path and binds each delegate field to the export whose name
 * equals the field's delegate type name, so derived classes can call SKF functions through these
 * fields. Loading succeeds or fails as a whole: a library that will not load, or any export that
 * cannot be bound, throws from the constructor. The library is freed only when the finalizer runs.
 */
using System;
using System.Runtime.InteropServices;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>表示SKF接口(GM/T 0016)的常用方法</summary>
    internal class SKFAPI
    {
        #region Const
        /// <summary>
        /// Every delegate below returns a UInt32 status code, and this value marks success.
        /// </summary>
        public const UInt32 SAR_OK = 0x00000000;
        /// <summary>
        /// Algorithm identifiers that are passed as ulAlgID to calls such as DigestInit and
        /// ImportSessionKey.
        /// </summary>
        public const UInt32 SGD_SM3 = 0x00000001;
        public const UInt32 SGD_SMS4_ECB = 0x00000401;
        #endregion

        #region Private Properties
        /// <summary>函数句柄</summary>
        private IntPtr hLib = IntPtr.Zero;
        #endregion

        #region Protected Properties
        /// <summary>
        /// The constructor finds each export by the field's delegate type name; for example,
        /// EnumDevAPI is bound to "SKF_EnumDev". A new field needs a delegate type whose name
        /// matches the export exactly.
        /// </summary>
        protected SKF_EnumDev EnumDevAPI;
        protected SKF_ConnectDev ConnectDevAPI;
        protected SKF_DisConnectDev DisConnectDevAPI;
        protected SKF_GetDevInfo GetDevInfoAPI;
        protected SKF_WaitForDevEvent WaitForDevEventAPI;
        protected SKF_CancelWaitForDevEvent CancelWaitForDevEventAPI;
        protected SKF_EnumApplication EnumApplicationAPI;
        protected SKF_OpenApplication OpenApplicationAPI;
        protected SKF_CloseApplication CloseApplicationAPI;
        protected SKF_EnumContainer EnumContainerAPI;
        protected SKF_OpenContainer OpenContainerAPI;
        protected SKF_CloseContainer CloseContainerAPI;
        protected SKF_GetContainerType GetContainerTypeAPI;
        protected SKF_VerifyPIN VerifyPINAPI;
        protected SKF_ChangePIN ChangePINAPI;
        protected SKF_ExportCertificate ExportCertificateAPI;
        protected SKF_ExportPublicKey ExportPublicKeyAPI;
        protected SKF_DigestInit DigestInitAPI;
        protected SKF_Digest DigestAPI;
        protected SKF_DigestUpdate DigestUpdateAPI;
        protected SKF_DigestFinal DigestFinalAPI;
        protected SKF_ECCSignData ECCSignDataAPI;
        protected SKF_ECCVerify ECCVerifyAPI;
        protected SKF_ECCExportSessionKey ECCExportSessionKeyAPI;
        protected SKF_ImportSessionKey ImportSessionKeyAPI;
        protected SKF_EncryptInit EncryptInitAPI;
        protected SKF_EncryptUpdate EncryptUpdateAPI;
        protected SKF_EncryptFinal EncryptFinalAPI;
        protected SKF_DecryptInit DecryptInitAPI;
        protected SKF_DecryptUpdate DecryptUpdateAPI;
        protected SKF_DecryptFinal DecryptFinalAPI;
        protected SKF_CloseHandle CloseHandleAPI;
        protected SKF_GenRandom GenRandomAPI;
        protected SKF_EnumFiles EnumFilesAPI;
        protected SKF_GetFileInfo GetFileInfoAPI;
        protected SKF_ReadFile ReadFileAPI;
        #endregion

        #region ConstructorMethod

        /// <summary>
        /// These kernel32 imports tie the class to Windows.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx")]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr hFile, UInt32 dwFlags);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        private static extern IntPtr GetProcAddress(IntPtr lib, string funcName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        private static extern bool FreeLibrary(IntPtr lib);

        /// <summary>初始化并加载SKF动态链接库</summary>
        public SKFAPI(String FilePath)
        {
            // The flag 0x00000008 is LOAD_WITH_ALTERED_SEARCH_PATH. When a full path is given,
            // Windows searches the DLL's own folder for the DLL's dependencies.
            hLib = LoadLibraryEx(FilePath, IntPtr.Zero, 0x00000008);
            if (hLib == IntPtr.Zero)
            {
                Logger.Log("LoadLibrary Fail! ErrorInfo:" + FilePath);
                throw new Exception("加载[" + FilePath + "]出错.");
            }
            // 每个字段按其委托类型加载同名的SKF_函数
            foreach (var Field in typeof(SKFAPI).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                // GetFields on typeof(SKFAPI) with Instance and NonPublic returns these protected
                // fields, but not fields declared in derived classes. It also returns hLib, which
                // this check skips because it is not a delegate.
                if (typeof(Delegate).IsAssignableFrom(Field.FieldType))
                {
                    Field.SetValue(this, Invoke(Field.FieldType.Name, Field.FieldType));
                }
            }
        }

        /// <summary>卸载方法动态链接库以释放资源</summary>
        ~SKFAPI()
        {
            // Runs only when the garbage collector finalizes the object. Delegates taken from this
            // object must not be called after that point, because they point into the unloaded
            // library.
            FreeLibrary(hLib);
        }

        #endregion

        #region Methods

        /// <summary>加载函数指针并转换为可执行程序</summary>
        private Delegate Invoke(String APIName, Type t)
        {
            try
            {
                // GetProcAddress returns IntPtr.Zero for a missing export, and
                // GetDelegateForFunctionPointer then throws ArgumentNullException. The catch block
                // logs the export name and rethrows, so the constructor fails.
                IntPtr api = GetProcAddress(hLib, APIName);
                return Marshal.GetDelegateForFunctionPointer(api, t);
            }
            catch
            {
                Logger.Log("InvokeSKFAPI Fail! ErrorInfo:" + APIName);
                throw;
            }
        }

        /// <summary>结构体转数组</summary>
        public static Byte[] StructToBytes(Object structObj)
        {
            return ReadStampAPI.StructToBytes(structObj);
        }

        #endregion

        #region Delegate Methods

        /// <summary>
        /// These delegates carry no UnmanagedFunctionPointer attribute, so they use the platform
        /// default calling convention (stdcall on 32-bit Windows) and marshal String parameters as
        /// ANSI. The library fills the Byte[] buffers, and the out UInt32 parameters report their
        /// lengths.
        /// </summary>
        protected delegate UInt32 SKF_EnumDev(bool bPresent, Byte[] szNameList, out UInt32 pulSize);
        protected delegate UInt32 SKF_ConnectDev(String szName, out IntPtr phDev);
        protected delegate UInt32 SKF_DisConnectDev(IntPtr hDev);
        protected delegate UInt32 SKF_GetDevInfo(IntPtr hDev, out SKF_DEVINFO pDevInfo);
        /// <summary>
        /// szDevName receives the name of the device involved in the event, and pulEvent reports
        /// what kind of event occurred.
        /// </summary>
        protected delegate UInt32 SKF_WaitForDevEvent(Byte[] szDevName, out UInt32 pulDevNameLen, out UInt32 pulEvent);
        protected delegate UInt32 SKF_CancelWaitForDevEvent();
        protected delegate UInt32 SKF_EnumApplication(IntPtr hDev, Byte[] szAppName, out UInt32 pulSize);
        protected delegate UInt32 SKF_OpenApplication(IntPtr hDev, String szAppName, out IntPtr phApplication);
        protected delegate UInt32 SKF_CloseApplication(IntPtr hApplication);
        protected delegate UInt32 SKF_EnumContainer(IntPtr hApplication, Byte[] szContainerName, out UInt32 pulSize);
        protected delegate UInt32 SKF_OpenContainer(IntPtr hApplication, String szContainerName, out IntPtr phContainer);
        protected delegate UInt32 SKF_CloseContainer(IntPtr hContainer);
        protected delegate UInt32 SKF_GetContainerType(IntPtr hContainer, out UInt32 pulContainerType);
        /// <summary>
        /// ulPINType selects which PIN is checked, and pulRetryCount returns the number of attempts
        /// remaining.
        /// </summary>
        protected delegate UInt32 SKF_VerifyPIN(IntPtr hApplication, UInt32 ulPINType, String szPIN, out UInt32 pulRetryCount);
        protected delegate UInt32 SKF_ChangePIN(IntPtr hApplication, UInt32 ulPINType, String szOldPin, String szNewPin, out UInt32 pulRetryCount);
        /// <summary>
        /// A bSignFlag of true selects the signing certificate and false selects the encryption
        /// certificate, matching IKey.GetCertificate's CertType parameter.
        /// </summary>
        protected delegate UInt32 SKF_ExportCertificate(IntPtr hContainer, bool bSignFlag, Byte[] pbCert, out UInt32 pulCertLen);
        protected delegate UInt32 SKF_ExportPublicKey(IntPtr hContainer, bool bSignFlag, Byte[] pbBlob, out UInt32 pulBlobLen);
        protected delegate UInt32 SKF_DigestInit(IntPtr hDev, UInt32 ulAlgID, Byte[] pPubKey, String pucID, UInt32 ulIDLen, out IntPtr phHash);
        protected delegate UInt32 SKF_Digest(IntPtr hHash, Byte[] pbData, UInt32 ulDataLen, Byte[] pbHashData, out UInt32 pulHashLen);
        protected delegate UInt32 SKF_DigestUpdate(IntPtr hHash, Byte[] pbData, UInt32 ulDataLen);
        protected delegate UInt32 SKF_DigestFinal(IntPtr hHash, Byte[] pHashData, out UInt32 pulHashLen);
        protected delegate UInt32 SKF_ECCSignData(IntPtr hContainer, Byte[] pbData, UInt32 ulDataLen, out SKF_ECCSIGNATUREBLOB pSignature);
        protected delegate UInt32 SKF_ECCVerify(IntPtr hDev, Byte[] pECCPubKeyBlob, Byte[] pbData, UInt32 ulDataLen, Byte[] pSignature);
        protected delegate UInt32 SKF_ECCExportSessionKey(IntPtr hContainer, UInt32 ulAlgId, Byte[] pPubKey, Byte[] pData, out IntPtr phSessionKey);
        protected delegate UInt32 SKF_ImportSessionKey(IntPtr hContainer, UInt32 ulAlgId, Byte[] pbWrapedData, UInt32 ulWrapedLen, out IntPtr phKey);
        /// <summary>
        /// SKF_BLOCKCIPHERPARAM is passed by value, so its layout must match the native parameter
        /// structure.
        /// </summary>
        protected delegate UInt32 SKF_EncryptInit(IntPtr hKey, SKF_BLOCKCIPHERPARAM EncryptParam);
        protected delegate UInt32 SKF_EncryptUpdate(IntPtr hKey, Byte[] pbData, UInt32 ulDataLen, Byte[] pbEncryptedData, out UInt32 pulEncryptedLen);
        protected delegate UInt32 SKF_EncryptFinal(IntPtr hKey, Byte[] pbEncryptedData, out UInt32 pulEncryptedDataLen);
        protected delegate UInt32 SKF_DecryptInit(IntPtr hKey, SKF_BLOCKCIPHERPARAM DecryptParam);
        protected delegate UInt32 SKF_DecryptUpdate(IntPtr hKey, Byte[] pbEncryptedData, UInt32 ulEncryptedLen, Byte[] pbData, out UInt32 pulDataLen);
        protected delegate UInt32 SKF_DecryptFinal(IntPtr hKey, Byte[] pbDecryptedData, out UInt32 pulDecryptedDataLen);
        protected delegate UInt32 SKF_CloseHandle(IntPtr hHandle);
        protected delegate UInt32 SKF_GenRandom(IntPtr hDev, Byte[] pbRandom, UInt32 ulRandomLen);
        protected delegate UInt32 SKF_EnumFiles(IntPtr hApplication, Byte[] szFileList, out UInt32 pulSize);
        protected delegate UInt32 SKF_GetFileInfo(IntPtr hApplication, String szFileName, out SKF_FILEATTRIBUTE pFileInfo);
        /// <summary>
        /// Reads up to ulSize bytes starting at ulOffset in a file within the application.
        /// pulOutLen reports how many bytes were actually returned.
        /// </summary>
        protected delegate UInt32 SKF_ReadFile(IntPtr hApplication, String szFileName, UInt32 ulOffset, UInt32 ulSize, Byte[] pbOutData, out UInt32 pulOutLen);

        #endregion
    }
}
