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
            public IKey Key;
            public string KeyName;
            public KeyInfo Info;
        }

        public static readonly KeyManger Instance = new KeyManger();

        public event MulTiCAEventHandler InsertKey;
        public event MulTiCAEventHandler RemoveKey;

        private readonly object LockObj = new object();
        private readonly Dictionary<string, KeyItem> KeyList = new Dictionary<string, KeyItem>();

        private KeyManger()
        {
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
                Refresh(Key);
                new Thread(() => WatchKeys(Key)) { IsBackground = true }.Start();
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => Key.CancelWaitForDevEvent();
            }
        }

        /// <summary>
        /// 监听一种钥匙的插拔
        /// </summary>
        private void WatchKeys(IKey Key)
        {
            while (true)
            {
                // 监听失败时返回空名称，稍候再试，避免空转
                if (String.IsNullOrEmpty(Key.WaitForDevEvent().KeyName))
                {
                    Thread.Sleep(1000);
                    continue;
                }
                Refresh(Key);
            }
        }

        /// <summary>
        /// 重新读取一种钥匙，对新增和移除的Index触发事件
        /// </summary>
        private void Refresh(IKey Key)
        {
            Dictionary<string, KeyItem> Found = new Dictionary<string, KeyItem>();
            foreach (string KeyName in Key.GetKeyNameList())
            {
                SKF_HANDLE Handle = Key.Open(KeyName);
                if (Handle.Empty) continue;
                SKF_DEVINFO? DevInfo = Key.GetDevInfo(Handle);
                byte[] SignCert = Key.GetCertificate(Handle, true);
                byte[] EncCert = Key.GetCertificate(Handle, false);
                Key.Close(Handle);
                if (DevInfo == null || SignCert == null || EncCert == null) continue;
                Found[DevInfo.Value.SerialNumber] = new KeyItem { Key = Key, KeyName = KeyName, Info = new KeyInfo(DevInfo.Value.Manufacturer, DevInfo.Value.SerialNumber, SignCert, EncCert) };
            }
            List<string> Removed, Inserted;
            lock (LockObj)
            {
                Removed = KeyList.Where(Item => Item.Value.Key == Key && !Found.ContainsKey(Item.Key)).Select(Item => Item.Key).ToList();
                Inserted = Found.Keys.Where(Index => !KeyList.ContainsKey(Index)).ToList();
                foreach (string Index in Removed) KeyList.Remove(Index);
                foreach (string Index in Inserted) KeyList[Index] = Found[Index];
            }
            foreach (string Index in Removed) RemoveKey?.Invoke(Index);
            foreach (string Index in Inserted) InsertKey?.Invoke(Index);
        }

        /// <summary>
        /// 打开钥匙，传入口令时先校验口令，执行操作后关闭钥匙；未知的Index返回失败值
        /// </summary>
        private T Run<T>(string Index, string UserPIN, T Failed, Func<KeyItem, SKF_HANDLE, T> Action)
        {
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
                if (UserPIN != null && !Item.Key.VerifyUserPIN(Handle, UserPIN, out RetryCount)) return Failed;
                return Action(Item, Handle);
            }
            finally
            {
                Item.Key.Close(Handle);
            }
        }

        public string[] GetKeyIndexList()
        {
            lock (LockObj)
            {
                return KeyList.Keys.ToArray();
            }
        }

        public KeyInfo? GetKeyInfo(string Index)
        {
            lock (LockObj)
            {
                KeyItem Item;
                return Index != null && KeyList.TryGetValue(Index, out Item) ? Item.Info : (KeyInfo?)null;
            }
        }

        public bool ChangeUserPIN(string Index, string OldUserPIN, string NewUserPIN, out int RetryCount)
        {
            int Count = 0;
            bool Result = Run(Index, null, false, (Item, Handle) => Item.Key.ChangeUserPIN(Handle, OldUserPIN, NewUserPIN, out Count));
            RetryCount = Count;
            return Result;
        }

        public bool VerifyUserPIN(string Index, string UserPIN, out int RetryCount)
        {
            int Count = 0;
            bool Result = Run(Index, null, false, (Item, Handle) => Item.Key.VerifyUserPIN(Handle, UserPIN, out Count));
            RetryCount = Count;
            return Result;
        }

        public string Signature(string Index, string UserPIN, string SignMsg)
        {
            return Run(Index, UserPIN, "", (Item, Handle) => Item.Key.Signature(Handle, SignMsg));
        }

        public bool Verify(string Index, string SignMsg, string SignVal)
        {
            return Run(Index, null, false, (Item, Handle) => Item.Key.Verify(Handle, SignMsg, SignVal));
        }

        public string SignatureFile(string Index, string UserPIN, string SignFilePath)
        {
            return Run(Index, UserPIN, "", (Item, Handle) => Item.Key.SignatureFile(Handle, SignFilePath));
        }

        public bool VerifyFile(string Index, string SignFilePath, string SignVal)
        {
            return Run(Index, null, false, (Item, Handle) => Item.Key.VerifyFile(Handle, SignFilePath, SignVal));
        }

        public bool Encrypt(string Index, string UserPIN, string Plaintext, out string Ciphertext, out string Cipher)
        {
            string Text = "", Envelope = "";
            bool Result = Run(Index, UserPIN, false, (Item, Handle) => Item.Key.Encrypt(Handle, Plaintext, out Text, out Envelope));
            Ciphertext = Text;
            Cipher = Envelope;
            return Result;
        }

        public bool Decrypt(string Index, string UserPIN, string Ciphertext, string Cipher, out string Plaintext)
        {
            string Text = "";
            bool Result = Run(Index, UserPIN, false, (Item, Handle) => Item.Key.Decrypt(Handle, out Text, Ciphertext, Cipher));
            Plaintext = Text;
            return Result;
        }

        public bool EncryptFile(string Index, string UserPIN, string PlainFilePath, string CipherFilePath, out string Cipher)
        {
            string Envelope = "";
            bool Result = Run(Index, UserPIN, false, (Item, Handle) => Item.Key.EncryptFile(Handle, PlainFilePath, CipherFilePath, out Envelope));
            Cipher = Envelope;
            return Result;
        }

        public bool DecryptFile(string Index, string UserPIN, string PlainFilePath, string CipherFilePath, string Cipher)
        {
            return Run(Index, UserPIN, false, (Item, Handle) => Item.Key.DecryptFile(Handle, PlainFilePath, CipherFilePath, Cipher));
        }

        public string GetSeal(string Index)
        {
            return Run(Index, null, "", (Item, Handle) => Item.Key.ReadStamp(Handle, new CertInfo(Item.Info.SignCert).Issuer.CN));
        }
    }
}
