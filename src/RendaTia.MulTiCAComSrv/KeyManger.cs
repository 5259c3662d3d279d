/*
 * Keeps the set of inserted keys for the COM service. A single instance creates each vendor key
 * type, registers the devices already present, and starts one background thread per type to follow
 * insert and remove events. KeyList maps each key's serial number (its Index) to the key type that
 * found it, the device name and cached info, and every access to it is made under LockObj. Each
 * device operation looks up the Index, opens a fresh handle, runs the call and closes the handle,
 * returning a fixed failure value when any step fails.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>
    /// 钥匙服务：加载各厂商钥匙类型，按序列号(Index)管理已插入的钥匙
    /// </summary>
    sealed class KeyManger
    {
        /// <summary>
        /// 已插入的钥匙
        /// </summary>
        private sealed class KeyItem
        {
            /// <summary>
            /// The IKey instance that reported the device. All later calls and removals for this
            /// key go through this same instance.
            /// </summary>
            public IKey Key;
            /// <summary>
            /// The device name, used to reopen the key for each operation and to match removal
            /// events.
            /// </summary>
            public string KeyName;
            /// <summary>
            /// Captured once at insertion, so GetKeyInfo can answer without touching the device.
            /// </summary>
            public KeyInfo Info;
        }

        /// <summary>
        /// Created on first use of KeyManger, so that first access also loads every key type and
        /// starts the watcher threads. Keys found during construction raise InsertKey before anyone
        /// can have subscribed, so callers see them through GetKeyIndexList rather than through an
        /// event.
        /// </summary>
        public static readonly KeyManger Instance = new KeyManger();

        /// <summary>
        /// Both events carry the key's serial number (Index) and are raised only after LockObj has
        /// been released.
        /// </summary>
        public event MulTiCAEventHandler InsertKey;
        public event MulTiCAEventHandler RemoveKey;

        private readonly object LockObj = new object();
        private readonly Dictionary<string, KeyItem> KeyList = new Dictionary<string, KeyItem>();

        private KeyManger()
        {
            // Each type is created through a factory, so a type that throws while being created is
            // logged and skipped without stopping the others from loading.
            Func<IKey>[] KeyTypes = { () => new FeiTian3000GM(), () => new HaiKey20044(), () => new HaiKey20045(), () => new HaiKey20066(),
                () => new LongMaiGM3000(), () => new UltraSec218(), () => new eSecuKeyK2() };
            foreach (Func<IKey> KeyType in KeyTypes)
            {
                IKey Key;
                try
                {
                    Key = KeyType();
                }
                catch (Exception ex)
                {
                    Logger.Log("钥匙类型加载失败，已跳过", ex);
                    continue;
                }
                Logger.Log("已加载钥匙类型：" + Key.GetKeyType());
                // Registers the devices that are already connected before this type's watcher
                // thread starts.
                foreach (string KeyName in Key.GetKeyNameList()) Insert(Key, KeyName);
                // Key is declared inside the loop, so each thread captures its own key type.
                // Background threads do not keep the process alive.
                new Thread(() => WatchKeys(Key)) { IsBackground = true }.Start();
                // Releases a watcher that is blocked in WaitForDevEvent when the process exits.
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => Key.CancelWaitForDevEvent();
            }
        }

        /// <summary>
        /// 监听一种钥匙的插拔，按事件中的设备名称加入或移除钥匙
        /// </summary>
        private void WatchKeys(IKey Key)
        {
            // Runs for the life of the process, because nothing breaks out of this loop.
            while (true)
            {
                WaitForDevEventArg Event = Key.WaitForDevEvent();
                // 监听失败时返回null(或空名称)，稍候再试，避免空转
                if (Event == null || String.IsNullOrEmpty(Event.KeyName))
                {
                    Thread.Sleep(1000);
                    continue;
                }
                if (Event.IsInsert) Insert(Key, Event.KeyName);
                else Remove(Key, Event.KeyName);
            }
        }

        /// <summary>
        /// 打开设备并读取钥匙信息，加入尚未持有的钥匙并触发插入事件
        /// </summary>
        private void Insert(IKey Key, string KeyName)
        {
            // An empty handle means the device could not be opened, and the device is then ignored
            // without logging.
            SKF_HANDLE Handle = Key.Open(KeyName);
            if (Handle.Empty) return;
            SKF_DEVINFO? DevInfo = Key.GetDevInfo(Handle);
            byte[] SignCert = Key.GetCertificate(Handle, true);
            byte[] EncCert = Key.GetCertificate(Handle, false);
            // The handle is closed before the null checks, so it is released no matter which read
            // failed.
            Key.Close(Handle);
            if (DevInfo == null || SignCert == null || EncCert == null) return;
            // The serial number becomes the Index that clients use for every later call.
            string Index = DevInfo.Value.SerialNumber;
            lock (LockObj)
            {
                // A duplicate serial number, such as a device listed at startup and then reported
                // again by an insert event, is kept only once and raises no second InsertKey.
                if (KeyList.ContainsKey(Index)) return;
                KeyList[Index] = new KeyItem { Key = Key, KeyName = KeyName, Info = new KeyInfo(DevInfo.Value.Manufacturer, Index, SignCert, EncCert) };
            }
            InsertKey?.Invoke(Index);
        }

        /// <summary>
        /// 移除以该设备名称持有的钥匙并触发移除事件
        /// </summary>
        private void Remove(IKey Key, string KeyName)
        {
            List<string> Removed;
            lock (LockObj)
            {
                // Matches on both the key type and the device name, so a name reported by one
                // vendor's type cannot remove a key held by another type. ToList collects the
                // indexes first, because the dictionary cannot be modified while it is being
                // queried.
                Removed = KeyList.Where(Item => Item.Value.Key == Key && Item.Value.KeyName == KeyName).Select(Item => Item.Key).ToList();
                foreach (string Index in Removed) KeyList.Remove(Index);
            }
            foreach (string Index in Removed) RemoveKey?.Invoke(Index);
        }

        /// <summary>
        /// 打开钥匙，传入口令时先校验口令，执行操作后关闭钥匙；未知的Index返回失败值
        /// </summary>
        private T Run<T>(string Index, string UserPIN, T Failed, Func<KeyItem, SKF_HANDLE, T> Action)
        {
            // Only the lookup happens under LockObj. Device calls run outside the lock, so
            // operations on different keys do not wait for each other, and each call opens its own
            // handle. Failed is also returned for an empty handle or a rejected PIN. Passing a
            // null UserPIN skips verification. An exception thrown by Action still passes through
            // the finally block, which closes the handle.
            KeyItem Item;
            lock (LockObj)
            {
                if (Index == null || !KeyList.TryGetValue(Index, out Item)) return Failed;
            }
            SKF_HANDLE Handle = Item.Key.Open(Item.KeyName);
            if (Handle.Empty) return Failed;
            try
            {
                int RetryCount;
                // The retry count from this check is discarded. Callers that need the count pass a
                // null PIN and verify the PIN inside Action instead.
                if (UserPIN != null && !Item.Key.VerifyUserPIN(Handle, UserPIN, out RetryCount)) return Failed;
                return Action(Item, Handle);
            }
            finally
            {
                Item.Key.Close(Handle);
            }
        }

        /// <summary>
        /// 获取已插入钥匙的序列号列表
        /// </summary>
        /// <returns>序列号列表</returns>
        public string[] GetKeyIndexList()
        {
            lock (LockObj)
            {
                // Returns a copy, so the caller can iterate over it while keys are being added or
                // removed.
                return KeyList.Keys.ToArray();
            }
        }

        /// <summary>
        /// 获取钥匙信息
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <returns>钥匙信息(未知的序列号返回null)</returns>
        public KeyInfo? GetKeyInfo(string Index)
        {
            lock (LockObj)
            {
                KeyItem Item;
                // Returns null both for a null Index and for a serial number that is not in
                // KeyList.
                return Index != null && KeyList.TryGetValue(Index, out Item) ? Item.Info : (KeyInfo?)null;
            }
        }

        /// <summary>
        /// 更新密钥PIN码
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <param name="OldUserPIN">原密钥PIN码</param>
        /// <param name="NewUserPIN">新密钥PIN码</param>
        /// <param name="RetryCount">重试次数</param>
        /// <returns>处理结果(成功返回true 错误返回false)</returns>
        public bool ChangeUserPIN(string Index, string OldUserPIN, string NewUserPIN, out int RetryCount)
        {
            // A lambda cannot capture an out parameter, so the count passes through this local. It
            // stays 0 when Run fails before the device call, for example for an unknown Index.
            int Count = 0;
            // No PIN is passed to Run, because OldUserPIN goes to the device call itself, which
            // also reports the retry count.
            bool Result = Run(Index, null, false, (Item, Handle) => Item.Key.ChangeUserPIN(Handle, OldUserPIN, NewUserPIN, out Count));
            RetryCount = Count;
            return Result;
        }

        /// <summary>
        /// 校验密钥PIN码
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <param name="UserPIN">密钥PIN码</param>
        /// <param name="RetryCount">重试次数</param>
        /// <returns>校验结果(正确返回true 错误返回false)</returns>
        public bool VerifyUserPIN(string Index, string UserPIN, out int RetryCount)
        {
            int Count = 0;
            // Passing a null PIN keeps Run from verifying first, so the PIN is checked only once,
            // by the call whose retry count is returned.
            bool Result = Run(Index, null, false, (Item, Handle) => Item.Key.VerifyUserPIN(Handle, UserPIN, out Count));
            RetryCount = Count;
            return Result;
        }

        /// <summary>
        /// 签名
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <param name="UserPIN">密钥PIN码</param>
        /// <param name="SignMsg">被签名的数据</param>
        /// <returns>签名值(BASE64编码,失败返回空)</returns>
        public string Signature(string Index, string UserPIN, string SignMsg)
        {
            // Returns "" when the PIN is rejected, which is the same result as for an unknown
            // Index.
            return Run(Index, UserPIN, "", (Item, Handle) => Item.Key.Signature(Handle, SignMsg));
        }

        /// <summary>
        /// 验签
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <param name="SignMsg">被签名的数据</param>
        /// <param name="SignVal">签名值</param>
        /// <returns>验签结果(通过返回true 失败返回false)</returns>
        public bool Verify(string Index, string SignMsg, string SignVal)
        {
            return Run(Index, null, false, (Item, Handle) => Item.Key.Verify(Handle, SignMsg, SignVal));
        }

        /// <summary>
        /// 文件签名
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <param name="UserPIN">密钥PIN码</param>
        /// <param name="SignFilePath">被签名的文件路径</param>
        /// <returns>签名值(BASE64编码,失败返回空)</returns>
        public string SignatureFile(string Index, string UserPIN, string SignFilePath)
        {
            return Run(Index, UserPIN, "", (Item, Handle) => Item.Key.SignatureFile(Handle, SignFilePath));
        }

        /// <summary>
        /// 文件验签
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <param name="SignFilePath">被签名的文件路径</param>
        /// <param name="SignVal">签名值</param>
        /// <returns>验签结果(通过返回true 失败返回false)</returns>
        public bool VerifyFile(string Index, string SignFilePath, string SignVal)
        {
            return Run(Index, null, false, (Item, Handle) => Item.Key.VerifyFile(Handle, SignFilePath, SignVal));
        }

        /// <summary>
        /// 字符串加密
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <param name="UserPIN">密钥PIN码</param>
        /// <param name="Plaintext">明文数据</param>
        /// <param name="Ciphertext">密文数据</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <returns>处理结果(成功返回true 失败返回false)</returns>
        public bool Encrypt(string Index, string UserPIN, string Plaintext, out string Ciphertext, out string Cipher)
        {
            // Both locals start as "", so both out values are empty when Run returns before the
            // device call.
            string Text = "", Envelope = "";
            bool Result = Run(Index, UserPIN, false, (Item, Handle) => Item.Key.Encrypt(Handle, Plaintext, out Text, out Envelope));
            Ciphertext = Text;
            Cipher = Envelope;
            return Result;
        }

        /// <summary>
        /// 字符串解密
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <param name="UserPIN">密钥PIN码</param>
        /// <param name="Ciphertext">密文数据</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <param name="Plaintext">明文数据</param>
        /// <returns>处理结果(成功返回true 失败返回false)</returns>
        public bool Decrypt(string Index, string UserPIN, string Ciphertext, string Cipher, out string Plaintext)
        {
            string Text = "";
            bool Result = Run(Index, UserPIN, false, (Item, Handle) => Item.Key.Decrypt(Handle, out Text, Ciphertext, Cipher));
            Plaintext = Text;
            return Result;
        }

        /// <summary>
        /// 文件加密
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <param name="UserPIN">密钥PIN码</param>
        /// <param name="PlainFilePath">明文文件路径</param>
        /// <param name="CipherFilePath">密文文件路径</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <returns>处理结果(成功返回true 失败返回false)</returns>
        public bool EncryptFile(string Index, string UserPIN, string PlainFilePath, string CipherFilePath, out string Cipher)
        {
            string Envelope = "";
            bool Result = Run(Index, UserPIN, false, (Item, Handle) => Item.Key.EncryptFile(Handle, PlainFilePath, CipherFilePath, out Envelope));
            Cipher = Envelope;
            return Result;
        }

        /// <summary>
        /// 文件解密
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <param name="UserPIN">密钥PIN码</param>
        /// <param name="PlainFilePath">明文文件路径</param>
        /// <param name="CipherFilePath">密文文件路径</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <returns>处理结果(成功返回true 失败返回false)</returns>
        public bool DecryptFile(string Index, string UserPIN, string PlainFilePath, string CipherFilePath, string Cipher)
        {
            return Run(Index, UserPIN, false, (Item, Handle) => Item.Key.DecryptFile(Handle, PlainFilePath, CipherFilePath, Cipher));
        }

        /// <summary>
        /// 读取印章
        /// </summary>
        /// <param name="Index">钥匙序列号</param>
        /// <returns>印章信息(失败返回空)</returns>
        public string GetSeal(string Index)
        {
            // The issuer CN comes from the signing certificate cached at insertion and is passed
            // to the key type's ReadStamp. No PIN is verified for this operation.
            return Run(Index, null, "", (Item, Handle) => Item.Key.ReadStamp(Handle, new CertInfo(Item.Info.SignCert).Issuer.CN));
        }
    }
}
