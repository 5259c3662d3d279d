/*
 * Defines the COM surface of the service. It has a dual interface through which clients run key
 * operations by key index, and a dispatch-only event interface that reports key insertion and
 * removal. It also imports the standard COM IClassFactory interface. All three interface IDs come
 * from ComHelperClass constants.
 */
using System;
using System.Runtime.InteropServices;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>
    /// MulTiCA的COM服务接口
    /// </summary>
    [ComVisible(true)]
    [Guid(ComHelperClass.s_IID_IMulTiCA)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMulTiCA
    {
        /// <summary>
        /// Because the interface is dual, early-bound clients depend on the order of these members,
        /// and reordering them changes the vtable. The example client calls this first, passing
        /// "RendaTia.MulTiCATools".
        /// </summary>
        void ConnectComSrv(String SecurityCode);
        void DisConnectComSrv();
        /// <summary>
        /// The example client splits this result on '|' and passes each part to GetKeyInfo.
        /// </summary>
        string GetInsertKeyIndexs();
        string GetKeyInfo(String Index);
        bool ChangeUserPIN(string Index, string OldUserPIN, string NewUserPIN, out int RetryCount);
        bool VerifyUserPIN(string Index, string UserPIN, out int RetryCount);
        string Signature(String Index, String UserPIN, String SignMsg);
        bool Verify(String Index, String SignMsg, String SignVal);
        string SignatureFile(string Index, String UserPIN, string SignFilePath);
        bool VerifyFile(string Index, string SignFilePath, string SignVal);
        bool Encrypt(string Index, string UserPIN, string Plaintext, out string Ciphertext, out string Cipher);
        bool Decrypt(string Index, string UserPIN, string Ciphertext, string Cipher, out string Plaintext);
        bool EncryptFile(string Index, string UserPIN, string PlainFilePath, string CipherFilePath, out string Cipher);
        bool DecryptFile(string Index, string UserPIN, string PlainFilePath, string CipherFilePath, string Cipher);
        string GetSeal(string Index);
    }

    /// <summary>
    /// MulTiCA的COM事件接口
    /// </summary>
    [ComVisible(true)]
    [Guid(ComHelperClass.s_IID_IMulTiCAEvent)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IMulTiCAEvent
    {
        /// <summary>
        /// Event sinks are matched by these DispIds, so the values 1 and 2 must stay fixed for
        /// existing handlers to keep working.
        /// </summary>
        [DispId(1)]
        void InsertEvent(string KeyIndex);
        [DispId(2)]
        void RemoveEvent(string KeyIndex);
    }

    /// <summary>
    /// COM类工厂接口
    /// </summary>
    [ComImport]
    [Guid(ComHelperClass.s_IID_IClassFactory)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IClassFactory
    {
        /// <summary>
        /// With PreserveSig, the HRESULT comes back as an int instead of being turned into an
        /// exception.
        /// </summary>
        [PreserveSig]
        int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
        [PreserveSig]
        int LockServer(bool fLock);
    }
}
