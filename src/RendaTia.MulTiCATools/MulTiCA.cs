/*
 * Tracks the USB keys that a COM component reports, and exposes certificate, signing,
 * verification, encryption, PIN and seal operations for them. A single instance is created when
 * the class is first used. It connects to the COM object, registers the keys already present, and
 * starts a background task. That task polls the '|'-joined list of key indexes every 500 ms and
 * turns each difference into insert or remove handling. An inserted key is kept only if its issuer
 * CN is in the allowed list. Accepted keys are stored in MulTiCAInfoList and given a PIN slot in
 * DicPIN. The polling task writes both, and the interface methods read them. Most key operations
 * first pass the index through BoxKeyList.Run, and through BoxInputPIN.Run when a PIN is needed,
 * before calling the COM object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Xml;//调用XML类添加DLL源
using RendaTia.MulTiCACore;
using System.Windows.Forms;

namespace RendaTia.MulTiCATools
{
    internal class MulTiCA : IMulTiCA
    {
        #region 事件

        /// <summary>
        /// Public delegate field. OnInsertEvent invokes it with the key index, after the key has
        /// passed the issuer filter and been added to the list. Any exception it throws is caught
        /// and logged, so a faulty subscriber cannot stop the polling loop.
        /// </summary>
        public MulTiCAEventHandler InsertEvent;

        /// <summary>
        /// Invoked by OnRemoveEvent with the index of a key that was tracked and has just been
        /// dropped. Exceptions from subscribers are caught and logged.
        /// </summary>
        public MulTiCAEventHandler RemoveEvent;

        /// <summary>
        /// Called for each newly reported index, both from the constructor and from MonitorKeys. It
        /// reads the key details from the COM object and keeps the key only if its issuer CN passes
        /// the filter.
        /// </summary>
        private void OnInsertEvent(String KeyIndex)
        {
            // An index already held is skipped, so a poll retried after an error adds no duplicate.
            if (DicPIN.ContainsKey(KeyIndex)) return;
            // GetKeyInfo is asked for the key details, and the filter reads the issuer CN from the
            // signing certificate. This happens before filtering, so a COM failure here throws
            // back into the caller's try block.
            MulTiCAInfo info = new MulTiCAInfo(KeyIndex, MulTiCACom.GetKeyInfo(KeyIndex));
            //判断是否是指定颁发者发的key
            if (IssuerCN.Contains(info.SigningCertificate.Issuer.CN.Trim()))
            {
                MulTiCAInfoList.Add(info);
                // An empty string means no PIN is cached for this key.
                DicPIN.Add(KeyIndex, "");
                try
                {
                    InsertEvent?.Invoke(KeyIndex);
                }
                catch (Exception ex)
                {
                    Logger.Log("拔出事件处理回调有误，错误信息：", ex);
                }
            }
            else
            {
                Logger.Log("该key不是要使用的key" + info.SigningCertificate.Issuer.CN);
            }

        }

        /// <summary>
        /// Drops the first list entry whose Index matches, together with its DicPIN slot, then
        /// notifies subscribers. An index that is not tracked, such as a key rejected by the issuer
        /// filter, does nothing.
        /// </summary>
        private void OnRemoveEvent(String KeyIndex)
        {
            foreach (MulTiCAInfo info in MulTiCAInfoList)
            {
                if (info.Index.Equals(KeyIndex))
                {
                    // Removing from the list inside the foreach is allowed only because the loop
                    // breaks right after. Without the break, the next enumerator step would throw
                    // InvalidOperationException.
                    MulTiCAInfoList.Remove(info);
                    DicPIN.Remove(KeyIndex);
                    try
                    {
                        RemoveEvent?.Invoke(KeyIndex);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("拔出事件处理回调有误，错误信息：", ex);
                    }
                    break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Entries come from splitting on ','. A key is kept only if its trimmed issuer CN equals
        /// one whole entry exactly.
        /// </summary>
        private List<string> IssuerCN = new List<string>("国政通人民政务信息公示服务平台系统,国政通密码应用支撑系统,河南省人民政府服务平台,海南省人民政府服务平台,广东省人民政府服务平台,齐鲁e+登录认证服务数字证书认证系统,天津市人民政府数字证书认证中心,广西政务公开服务平台数字证书认证中心,云南省人民政府微信公开平台,内蒙古自治区政府服务平台数字证书认证管理中心,四川省人民政府门户网站数字证书认证管理中心,广西政务服务一体化平台数字证书认证管理中心,吉林省人民政府门户网站数字证书认证管理中心,国政通数字证书服务平台系统,甘肃省人民政府门户网站数字证书认证中心".Split(','));

        /// <summary>
        /// The keys that passed the issuer filter, in the order they were inserted.
        /// GetFirstMulTiCAInfo, the indexer, the count and both enumeration methods read it, while
        /// the polling task adds and removes entries.
        /// </summary>
        private List<MulTiCAInfo> MulTiCAInfoList = new List<MulTiCAInfo>();

        /// <summary>
        /// Late-bound COM object. Every call on it is resolved at run time, so a misspelled member
        /// or a wrong argument shape fails only when that line runs.
        /// </summary>
        private dynamic MulTiCACom = null;

        /// <summary>
        /// 已经被合法插入的USBKey的Index(这里的Index都指的是USBKey的SN)的字符串连接，用于解决重复事件的处理
        /// </summary>
        private string ProcessedInsertKeyIndexs = "";

        /// <summary>
        /// Maps each tracked key index to its cached PIN. An empty string means no PIN is cached.
        /// Every index in MulTiCAInfoList has an entry, and the indexer lookups DicPIN[Index] throw
        /// KeyNotFoundException for an index without one.
        /// </summary>
        private Dictionary<string, string> DicPIN = new Dictionary<string, string>();

        private static MulTiCAServer _WebServer;

        /// <summary>
        /// Built by the static initializer the first time the type is used. If the constructor
        /// throws, that use fails with a TypeInitializationException, and later uses of the type
        /// fail as well.
        /// </summary>
        private static MulTiCA _MulTiCA = new MulTiCA();

        /// <summary>
        /// The order matters. The COM connection must succeed before the current key list is read.
        /// That list is stored as the baseline before polling starts, so keys already present are
        /// handled once here and are not treated as new by MonitorKeys.
        /// </summary>
        private MulTiCA()
        {
            Logger.Log("开始初始化MulTiCA组件");
            try
            {
                MulTiCACom = Activator.CreateInstance(Type.GetTypeFromProgID("MulTiCA.MulTiCACom"));
                MulTiCACom.ConnectComSrv("RendaTia.MulTiCATools");
                Logger.Log("MulTiCA组件初始化成功");
            }
            catch (Exception ex)
            {
                Logger.Log("MulTiCA组件初始化失败", ex);
                // Rethrowing stops construction, so no instance exists without a working COM
                // connection.
                throw;
            }
            ProcessedInsertKeyIndexs = MulTiCACom.GetInsertKeyIndexs();
            if (!String.IsNullOrWhiteSpace(ProcessedInsertKeyIndexs))
            {
                // Example: "A|B" calls OnInsertEvent for A and then for B, and each is kept only
                // if its issuer matches.
                foreach (string keyIndex in ProcessedInsertKeyIndexs.Split('|'))
                {
                    OnInsertEvent(keyIndex);
                }
            }
            // LongRunning asks the scheduler for a dedicated thread. MonitorKeys never returns, so
            // a pooled thread would otherwise stay occupied forever.
            Task.Factory.StartNew(new Action(MonitorKeys), TaskCreationOptions.LongRunning);
            Logger.Log("MulTiCA初始化完成");
        }

        public static MulTiCA CreateInstance()
        {
            return _MulTiCA;
        }

        /// <summary>
        /// Linear search by Index. It returns the type's default value when no tracked key matches,
        /// so callers must not assume a hit.
        /// </summary>
        public MulTiCAInfo this[String Index]
        {
            get
            {
                foreach (MulTiCAInfo info in MulTiCAInfoList)
                {
                    if (info.Index.Equals(Index))
                        return info;
                }
                return default(MulTiCAInfo);
            }
        }

        internal MulTiCAInfo GetFirstMulTiCAInfo()
        {
            // Throws ArgumentOutOfRangeException when no key is tracked.
            return MulTiCAInfoList[0];
        }
        public MulTiCAInfo[] GetAllMulTiCAInfo()
        {
            return MulTiCAInfoList.ToArray();
        }
    
        /// <summary>
        /// 是否含有KeyIndex索引键的MulTiCAInfo
        /// </summary>
        /// <param name="KeyIndex">索引集合中的一部分，指的SN</param>
        /// <returns></returns>
        internal bool ContainsKeyIndex(String KeyIndex)
        {
            /* 这里的Index都指的是USBKey的SN */
            foreach (MulTiCAInfo info in MulTiCAInfoList)
            {
                if (info.Index.Equals(KeyIndex))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// key是否已经输入密码
        /// </summary>
        /// <param name="KeyIndex"></param>
        /// <returns></returns>
        internal bool CachedPassword(String KeyIndex)
        {
            // True only when a non-empty PIN is stored for the key. The index must be tracked, or
            // the dictionary lookup throws.
            return !String.IsNullOrEmpty(DicPIN[KeyIndex]);
        }

        public void StartWebServer()
        {
            if (_WebServer == null)
            {
                _WebServer = new MulTiCAServer("ws://127.0.0.1:8080");
            }
        }

        #region 三合一接口实现

        /// <summary>
        /// 密钥改变口令
        /// </summary>
        /// <param name="Index">序列号</param>
        /// <param name="OldUserPIN">旧密码</param>
        /// <param name="NewUserPIN">新密码</param>
        /// <param name="RetryCount">重试次数(返回值)</param>
        public bool ChangeUserPIN(String Index, String OldUserPIN, String NewUserPIN, out int RetryCount)
        {
            /* 
             * 参数的有效性由控件代理进行判断，本类将可以省略这个判断
             */
            /* 注意：如果Index表示的USBKey已存储用户PIN，修改登录状态字典DicPIN的中Index项为NewUserPIN */
            bool isSuccess = MulTiCACom.ChangeUserPIN(Index, OldUserPIN, NewUserPIN, out RetryCount);
            // Because of the && short-circuit, DicPIN is read only after a successful change. The
            // cached PIN is replaced only if one was cached, so a key without a cached PIN stays
            // without one.
            if (isSuccess && !String.IsNullOrEmpty(DicPIN[Index]))
            {
                DicPIN[Index] = NewUserPIN;
            }
            return isSuccess;
        }

        /// <summary>
        /// 验证USBKey的PIN码
        /// </summary>
        /// <param name="Index"></param>
        /// <param name="UserPIN"></param>
        /// <param name="RetryCount"></param>
        /// <returns></returns>
        internal bool VerifyUserPIN(String Index, String UserPIN, out int RetryCount)
        {
            // The COM call overwrites RetryCount. This overload skips the key-selection and
            // PIN-entry steps that the public VerifyUserPIN goes through.
            RetryCount = 0;
            bool isSuccess = MulTiCACom.VerifyUserPIN(Index, UserPIN, out RetryCount);
            return isSuccess;
        }
        /// <summary>
        /// 获取USBKey的数量
        /// </summary>
        /// <returns></returns>
        public int GetKeyCount()
        {
            // Counts only keys that passed the issuer filter, not every key the COM object
            // reports.
            return MulTiCAInfoList.Count;
        }

        /// <summary>
        /// 枚举USBKey设备信息到XML文档(String)
        /// </summary>
        /// <returns></returns>
        public String EnumKeyToXML()
        {
            XmlDocument doc = new XmlDocument();

            // The declaration names GB2312, but InnerXml returns a .NET string, so callers that
            // write it out must choose that encoding themselves.
            XmlDeclaration declare = doc.CreateXmlDeclaration("1.0", "GB2312", null);//创建xml声明部分
            doc.AppendChild(declare);//把刚创建的声明部分添加到Xml中 

            XmlElement rootE = doc.CreateElement("USB"); //创建根节点
            doc.AppendChild(rootE); //将根节点添加进文件

            // With no tracked keys, the result is just the declaration and an empty USB root
            // element.
            foreach (MulTiCAInfo info in MulTiCAInfoList)
            {
                XmlElement EItem = doc.CreateElement("USBKey");
                XmlElement EUSBKeyIndex = doc.CreateElement("Index");
                EUSBKeyIndex.InnerText = info.Index;
                EItem.AppendChild(EUSBKeyIndex);

                XmlElement EUSBKeySN = doc.CreateElement("SerialNumber");
                EUSBKeySN.InnerText = info.SerialNumber;
                EItem.AppendChild(EUSBKeySN);

                XmlElement ESubjectCN = doc.CreateElement("SubjectCN");
                ESubjectCN.InnerText = info.SigningCertificate.Subject.CN;
                EItem.AppendChild(ESubjectCN);

                XmlElement EIssuerCN = doc.CreateElement("IssuerCN");
                EIssuerCN.InnerText = info.SigningCertificate.Issuer.CN;
                EItem.AppendChild(EIssuerCN);

                XmlElement ENotBefore = doc.CreateElement("NotBefore");
                // Both dates use a 24-hour format with no time-zone marker.
                ENotBefore.InnerText = info.SigningCertificate.NotBefore.ToString("yyyy-MM-dd HH:mm:ss");
                EItem.AppendChild(ENotBefore);

                XmlElement ENotAfter = doc.CreateElement("NotAfter");
                ENotAfter.InnerText = info.SigningCertificate.NotAfter.ToString("yyyy-MM-dd HH:mm:ss");
                EItem.AppendChild(ENotAfter);

                //追加到根节点
                rootE.AppendChild(EItem);
            }
            return doc.InnerXml;
        }

        /// <summary>
        /// 枚举USBKey设备信息到JSON字符串(String)
        /// </summary>
        /// <returns></returns>
        public String EnumKeyToJSON()
        {
            string MulTiCAJsonInfo = "";
            // Only the two CN values pass through the serializer, which adds the quotes and
            // escapes them. Index, SerialNumber and the dates are concatenated between literal
            // quotes without escaping.
            var Json = new System.Web.Script.Serialization.JavaScriptSerializer();
            foreach (MulTiCAInfo info in MulTiCAInfoList)
            {
                MulTiCAJsonInfo += @",{""Index"":""" + info.Index + @""",""SerialNumber"": """ + info.SerialNumber + @""",""SubjectCN"":" + Json.Serialize(info.SigningCertificate.Subject.CN) + @",""IssuerCN"":" + Json.Serialize(info.SigningCertificate.Issuer.CN) + @",""NotBefore"":""" + info.SigningCertificate.NotBefore.ToString("yyyy-MM-dd HH:mm:ss") + @""",""NotAfter"":""" + info.SigningCertificate.NotAfter.ToString("yyyy-MM-dd HH:mm:ss") + @"""}";
            }
            // Each item is prefixed with a comma. For two keys, ",{…},{…}" becomes "[{…},{…}]"
            // once the first comma is dropped. With no keys, the result is the empty string, not
            // "[]".
            if (MulTiCAJsonInfo != "")
            {
                MulTiCAJsonInfo = @"[" + MulTiCAJsonInfo.Substring(1) + @"]";
            }
            return MulTiCAJsonInfo;
        }

        /// <summary>
        /// 获取USBKey的SN
        /// </summary>
        /// <param name="Index"></param>
        /// <returns></returns>
        public String GetSerialNumber(String Index)
        {
            // BoxKeyList.Run may change Index through ref, and the possibly updated value is what
            // the indexer receives. When it returns false, the empty string is returned.
            if (BoxKeyList.Run(ref Index))
            {
                return this[Index].SerialNumber;
            }
            return "";
        }


        /// <summary>
        /// 获取证书(Base64)
        /// </summary>
        /// <param name="IsSignCert"></param>
        /// <param name="Index"></param>
        /// <returns></returns>
        public String GetCert(bool IsSignCert, String Index)
        {
            if (BoxKeyList.Run(ref Index))
            {
                // The flag picks the signing or the encryption certificate of the chosen key. Its
                // ToString result is returned.
                var cert = (IsSignCert) ? this[Index].SigningCertificate : this[Index].EncryptionCertificate;
                return cert.ToString();
            }
            return "";
        }

        /// <summary>
        /// 签名(Base64)
        /// </summary>
        /// <param name="SignMsg"></param>
        /// <param name="Index"></param>
        /// <param name="PIN"></param>
        /// <returns></returns>
        public String Signature(String SignMsg, String Index, String PIN)
        {
            String SignVal = "";
            if (BoxKeyList.Run(ref Index))
            {
                PIN = String.IsNullOrEmpty(PIN) ? DicPIN[Index] : PIN;   // 优先使用参数PIN，否则使用内存中的PIN
                // The third argument is true when no PIN is cached for the key. BoxInputPIN.Run
                // may replace PIN through ref, and the COM call runs only when it returns true.
                // Otherwise SignVal stays empty.
                if (BoxInputPIN.Run(Index, ref PIN, !CachedPassword(Index)))
                {
                    SignVal = MulTiCACom.Signature(Index, PIN, SignMsg);
                }
            }
            return SignVal;
        }

        /// <summary>
        /// 验签(SignMsg：Base64)
        /// </summary>
        /// <param name="SignMsg"></param>
        /// <param name="SignVal"></param>
        /// <param name="Index"></param>
        /// <returns></returns>
        public bool Verify(string SignMsg, string SignVal, String Index)
        {
            bool isSuccess = false;
            if (BoxKeyList.Run(ref Index))
            {
                // No PIN step is needed here. The key only identifies which certificate the COM
                // object verifies against.
                isSuccess = MulTiCACom.Verify(Index, SignMsg, SignVal);
            }
            return isSuccess;
        }

        /// <summary>
        /// 签名文件
        /// </summary>
        /// <param name="SignFilePath"></param>
        /// <param name="Index"></param>
        /// <param name="PIN"></param>
        /// <returns></returns>
        public String SignatureFile(String SignFilePath, String Index, String PIN)
        {
            String SignVal = "";
            if (BoxKeyList.Run(ref Index))
            {
                PIN = String.IsNullOrEmpty(PIN) ? DicPIN[Index] : PIN;   // 优先使用参数PIN，否则使用内存中的PIN
                if (BoxInputPIN.Run(Index, ref PIN, !CachedPassword(Index)))
                {
                    SignVal = MulTiCACom.SignatureFile(Index, PIN, SignFilePath);
                }
            }
            return SignVal;
        }

        /// <summary>
        /// 验签文件
        /// </summary>
        /// <param name="SignFilePath"></param>
        /// <param name="SignVal"></param>
        /// <param name="Index"></param>
        /// <returns></returns>
        public bool VerifyFile(string SignFilePath, string SignVal, String Index)
        {
            bool isSuccess = false;
            if (BoxKeyList.Run(ref Index))
            {
                isSuccess = MulTiCACom.VerifyFile(Index, SignFilePath, SignVal);
            }
            return isSuccess;
        }

        /// <summary>
        /// 加密(Plaintext：Base64、Plain：Base64 Cipher：Base64)
        /// </summary>
        /// <param name="Plaintext">明文</param>
        /// <param name="Ciphertext">密文</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <param name="Index"></param>
        /// <param name="PIN"></param>
        /// <returns></returns>
        public bool Encrypt(string Plaintext, out string Ciphertext, out string Cipher, String Index, String PIN)
        {
            bool isSuccess = false;
            // Both outputs are preset, so callers receive empty strings when key selection or the
            // PIN step fails before the COM call assigns them.
            Ciphertext = "";
            Cipher = "";
            if (BoxKeyList.Run(ref Index))
            {
                PIN = String.IsNullOrEmpty(PIN) ? DicPIN[Index] : PIN;   // 优先使用参数PIN，否则使用内存中的PIN
                if (BoxInputPIN.Run(Index, ref PIN, !CachedPassword(Index)))
                {
                    isSuccess = MulTiCACom.Encrypt(Index, PIN, Plaintext, out Ciphertext, out Cipher);
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// 解密(Plaintext：Base64、Plain：Base64 Cipher：Base64)
        /// </summary>
        /// <param name="Plaintext">明文</param>
        /// <param name="Ciphertext">密文</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <param name="Index"></param>
        /// <param name="PIN"></param>
        /// <returns></returns>
        public bool Decrypt(out string Plaintext, string Ciphertext, string Cipher, String Index, String PIN)
        {
            bool isSuccess = false;
            // Preset so Plaintext holds an empty string when the COM call is never reached.
            Plaintext = "";
            if (BoxKeyList.Run(ref Index))
            {
                PIN = String.IsNullOrEmpty(PIN) ? DicPIN[Index] : PIN;   // 优先使用参数PIN，否则使用内存中的PIN
                if (BoxInputPIN.Run(Index, ref PIN, !CachedPassword(Index)))
                {
                    isSuccess = MulTiCACom.Decrypt(Index, PIN, Ciphertext, Cipher, out Plaintext);
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// 加密文件
        /// </summary>
        /// <param name="PlainFilePath">未加密的文件完整名</param>
        /// <param name="CipherFilePath">加密之后产生的文件完整名</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <param name="Index"></param>
        /// <param name="PIN"></param>
        /// <returns></returns>
        public bool EncryptFile(string PlainFilePath, string CipherFilePath, out string Cipher, String Index, String PIN)
        {
            bool isSuccess = false;
            // Preset for the same reason as in Encrypt. When the COM call is skipped, Cipher stays
            // empty.
            Cipher = "";
            if (BoxKeyList.Run(ref Index))
            {
                PIN = String.IsNullOrEmpty(PIN) ? DicPIN[Index] : PIN;   // 优先使用参数PIN，否则使用内存中的PIN
                if (BoxInputPIN.Run(Index, ref PIN, !CachedPassword(Index)))
                {
                    isSuccess = MulTiCACom.EncryptFile(Index, PIN, PlainFilePath, CipherFilePath, out Cipher);
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// 解密文件
        /// </summary>
        /// <param name="PlainFilePath">解密之后产生的文件完整名</param>
        /// <param name="CipherFilePath">加密之后的文件完整名</param>
        /// <param name="Cipher">对称密钥密文</param>
        /// <param name="Index"></param>
        /// <param name="PIN"></param>
        /// <returns></returns>
        public bool DecryptFile(string PlainFilePath, string CipherFilePath, string Cipher, String Index, String PIN)
        {
            bool isSuccess = false;
            if (BoxKeyList.Run(ref Index))
            {
                PIN = String.IsNullOrEmpty(PIN) ? DicPIN[Index] : PIN;   // 优先使用参数PIN，否则使用内存中的PIN
                if (BoxInputPIN.Run(Index, ref PIN, !CachedPassword(Index)))
                {
                    isSuccess = MulTiCACom.DecryptFile(Index, PIN, PlainFilePath, CipherFilePath, Cipher);
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// 在线验签
        /// </summary>
        /// <param name="Index"></param>
        /// <param name="PIN"></param>
        /// <param name="OutMsg"></param>
        /// <returns></returns>
        public bool OnlineVerify(out String OutMsg, String Index, String PIN)
        {
            OutMsg = "";
            // A fresh 20-character random challenge is made for each call. It is signed with the
            // key and sent to the online service together with the signing certificate.
            String inMsg = Utils.GetRandomString(20);
            String SignVal = "";
            if (BoxKeyList.Run(ref Index))
            {
                PIN = String.IsNullOrEmpty(PIN) ? DicPIN[Index] : PIN;   // 优先使用参数PIN，否则使用内存中的PIN
                if (BoxInputPIN.Run(Index, ref PIN, !CachedPassword(Index)))
                {
                    SignVal = MulTiCACom.Signature(Index, PIN, inMsg);
                }
            }

            // An empty SignVal covers a declined key selection, a declined PIN prompt and an empty
            // result from the COM call. All three return false with the same message.
            if (inMsg == "" || SignVal == "")
            {
                OutMsg = "请选择密钥盘";
                return false;
            }

            // This is reached only after a signature was produced, so Index is the value chosen
            // through BoxKeyList.Run and is expected to name a tracked key.
            CertInfo CertBase = this[Index].SigningCertificate;
            return OnlineSignatureVerifyServer.OnlineSignatureVerify(CertBase.ToString(), inMsg, SignVal, out OutMsg);
        }

        /// <summary>
        /// 验证口令
        /// </summary>
        /// <param name="UserPIN">密码明文</param>
        /// <param name="RetryCount">剩余重试次数</param>
        /// <param name="Index">USBKey序列号</param>
        /// <returns></returns>
        public bool VerifyUserPIN(String UserPIN, out int RetryCount, String Index)
        {
            // RetryCount stays -1 when key selection or PIN entry stops the call before the COM
            // object is reached. Callers can tell that apart from a real retry count.
            RetryCount = -1;
            bool isSuccess = false;
            if (BoxKeyList.Run(ref Index))
            {
                // False is passed as the third argument here, unlike the crypto methods. This call
                // depends on the PIN supplied or entered, not on the cache.
                if (BoxInputPIN.Run(Index, ref UserPIN, false))
                {
                    isSuccess = MulTiCACom.VerifyUserPIN(Index, UserPIN, out RetryCount);
                }
            }
            return isSuccess;
        }
        /// <summary>
        /// 获取印章base64
        /// </summary>
        /// <param name="Index"></param>
        /// <returns></returns>
        public String GetSeal(String Index)
        {
            String SealVal = "";
            if (BoxKeyList.Run(ref Index))
            {
                // The seal needs no PIN step. Only the key choice is made before the COM call.
                SealVal = MulTiCACom.GetSeal(Index);
            }
            return SealVal;
        }

        #endregion

        /// <summary>
        /// 轮询USBKey的插入与拔出
        /// </summary>
        private void MonitorKeys()
        {
            // The loop has no exit, and the task runs for the life of the process. The comparison
            // at the next step uses ProcessedInsertKeyIndexs, the snapshot from the last handled
            // poll.
            while (true)
            {
                try
                {
                    string keyIndexs = MulTiCACom.GetInsertKeyIndexs();
                    if (ProcessedInsertKeyIndexs != keyIndexs)
                    {
                        // The change check compares the whole '|'-joined strings, and each index
                        // is then looked up among the split entries of the other string.
                        foreach (string keyIndex in keyIndexs.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Example: the old string is "A|B" and the new one is "B|C". C is not
                            // in the old split, so OnInsertEvent(C) runs. The removal pass then
                            // finds A missing from "B|C" and calls OnRemoveEvent(A).
                            if (Array.IndexOf(ProcessedInsertKeyIndexs.Split('|'), keyIndex) < 0)
                            {
                                OnInsertEvent(keyIndex);
                            }
                        }
                        foreach (string keyIndex in ProcessedInsertKeyIndexs.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (Array.IndexOf(keyIndexs.Split('|'), keyIndex) < 0)
                            {
                                OnRemoveEvent(keyIndex);
                            }
                        }
                        // The snapshot is updated only after both passes finish. If one throws,
                        // the next poll compares against the old snapshot and retries. Re-inserts
                        // are skipped by the ContainsKey check, and a second remove of an index no
                        // longer in the list does nothing.
                        ProcessedInsertKeyIndexs = keyIndexs;
                    }
                    // Polling every 500 ms. An exception in the body is logged and the loop waits the
                    // same 500 ms before it polls again.
                    Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    Logger.Log("轮询钥匙插拔失败", ex);
                    Thread.Sleep(500);
                }
            }
        }
    }
}
