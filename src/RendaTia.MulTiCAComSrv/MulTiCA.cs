/*
 * Exposes the key manager to COM clients as the MulTiCA class, which raises insert and remove
 * events. A client first calls ConnectComSrv with the expected code, which binds the shared
 * KeyManger instance and hooks its key events. Those events are relayed through InsertEvent and
 * RemoveEvent, and the remaining methods call that manager and hand back its results.
 * DisConnectComSrv unhooks the events and drops the manager.
 */
using System;
using System.Runtime.InteropServices;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAComSrv
{
    [ComVisible(true)]
    [Guid(ComHelperClass.s_CLSID_MulTiCA)]
    [ProgId("MulTiCA.MulTiCACom")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IMulTiCA))]
    [ComSourceInterfaces(typeof(IMulTiCAEvent))]    
    public class MulTiCA : IMulTiCA
    {
        /// <summary>
        /// This is null until ConnectComSrv succeeds and again after DisConnectComSrv. The
        /// forwarding methods below dereference it without a check, so they need a connected
        /// instance.
        /// </summary>
        private KeyManger MulTiCAMgr = null;

        public MulTiCA()
        {
            Logger.Log("创建了MulTiCA的COM服务");
        }

        /// <summary>
        /// Logs only when the garbage collector finalizes the object.
        /// </summary>
        ~MulTiCA()
        {
            Logger.Log("释放了MulTiCA的COM服务");
        }

        /// <summary>
        /// The log records whether any client is subscribed before the event is raised. The
        /// null-conditional call makes an unsubscribed event a no-op.
        /// </summary>
        private void OnInsertKey(string KeyIndex)
        {
            Logger.Log("COM服务插入回调：" + KeyIndex + (InsertEvent!=null ? "[成功]" : "[失败]"));
            InsertEvent?.Invoke(KeyIndex);
        }

        /// <summary>
        /// Mirrors OnInsertKey for removals, through RemoveEvent.
        /// </summary>
        private void OnRemoveKey(string KeyIndex)
        {
            Logger.Log("COM服务移除回调：" + KeyIndex + (RemoveEvent != null ? "[成功]" : "[失败]"));
            RemoveEvent?.Invoke(KeyIndex);
        }

        /// <summary>
        /// Any code other than the exact, case-sensitive match leaves the object unconnected, with
        /// no error and no log entry.
        /// </summary>
        public void ConnectComSrv(String SecurityCode)
        {
            if (String.Equals(SecurityCode, "RendaTia.MulTiCATools"))
            {
                MulTiCAMgr = KeyManger.Instance;
                MulTiCAMgr.InsertKey += OnInsertKey;
                MulTiCAMgr.RemoveKey += OnRemoveKey;
                Logger.Log("已连接MulTiCA的COM服务");
            }
        }

        /// <summary>
        /// The shared manager's events hold delegates to this object. Without unsubscribing they
        /// would keep it alive and keep relaying events to it. Calling this while unconnected does
        /// nothing.
        /// </summary>
        public void DisConnectComSrv()
        {
            if (MulTiCAMgr!=null)
            {
                MulTiCAMgr.InsertKey -= OnInsertKey;
                MulTiCAMgr.RemoveKey -= OnRemoveKey;
                MulTiCAMgr = null;
                Logger.Log("已断开MulTiCA的COM服务");
            }
        }
        public event MulTiCAEventHandler InsertEvent;
        public event MulTiCAEventHandler RemoveEvent;

        /// <summary>
        /// Indexes are joined with '|', so ["K1","K2"] gives "K1|K2" and an empty list gives an
        /// empty string.
        /// </summary>
        public string GetInsertKeyIndexs()
        {
            return String.Join("|", MulTiCAMgr.GetKeyIndexList());
        }

        /// <summary>
        /// Returns null when the manager finds no key for Index; otherwise returns the KeyInfo's
        /// ToString text.
        /// </summary>
        public string GetKeyInfo(String Index)
        {
            KeyInfo? key = MulTiCAMgr.GetKeyInfo(Index);
            return key != null ? key.Value.ToString() : null;
        }

        /// <summary>
        /// Like the methods below, this passes arguments and the manager's results, including the
        /// out values, through unchanged.
        /// </summary>
        public bool ChangeUserPIN(string Index, string OldUserPIN, string NewUserPIN, out int RetryCount)
        {
            return MulTiCAMgr.ChangeUserPIN(Index, OldUserPIN, NewUserPIN, out RetryCount);
        }

        public bool VerifyUserPIN(string Index, string UserPIN, out int RetryCount)
        {
            return MulTiCAMgr.VerifyUserPIN(Index, UserPIN, out RetryCount);
        }

        public string Signature(String Index, String UserPIN, String SignMsg)
        {
            return MulTiCAMgr.Signature(Index, UserPIN, SignMsg);
        }

        public bool Verify(String Index, String SignMsg, String SignVal)
        {
            return MulTiCAMgr.Verify(Index, SignMsg, SignVal);
        }

        public string SignatureFile(string Index, String UserPIN, string SignFilePath)
        {
            return MulTiCAMgr.SignatureFile(Index, UserPIN, SignFilePath);
        }

        public bool VerifyFile(string Index, string SignFilePath, string SignVal)
        {
            return MulTiCAMgr.VerifyFile(Index, SignFilePath, SignVal);
        }

        public bool Encrypt(string Index, string UserPIN, string Plaintext, out string Ciphertext, out string Cipher)
        {
            return MulTiCAMgr.Encrypt(Index, UserPIN, Plaintext, out Ciphertext, out Cipher);
        }

        public bool Decrypt(string Index, string UserPIN, string Ciphertext, string Cipher, out string Plaintext)
        {
            return MulTiCAMgr.Decrypt(Index, UserPIN, Ciphertext, Cipher, out Plaintext);
        }

        public bool EncryptFile(string Index, string UserPIN, string PlainFilePath, string CipherFilePath, out string Cipher)
        {
            return MulTiCAMgr.EncryptFile(Index, UserPIN, PlainFilePath, CipherFilePath, out Cipher);
        }

        public bool DecryptFile(string Index, string UserPIN, string PlainFilePath, string CipherFilePath, string Cipher)
        {
            return MulTiCAMgr.DecryptFile(Index, UserPIN, PlainFilePath, CipherFilePath, Cipher);
        }

        public string GetSeal(string Index)
        {
            return MulTiCAMgr.GetSeal(Index);
        }
    }
}
