using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using RendaTia.MulTiCACore;


namespace RendaTia.MulTiCAVerify
{
    /// <summary>
    /// COM-visible facade: every key operation is forwarded to the provider held in _CA, which
    /// AssignClient chooses. The constructor selects client code "6101_01", so an instance is never
    /// used with an unassigned provider unless that lookup and the default lookup both give null.
    /// </summary>
    [Guid("547029A8-8985-463E-99EA-6D42795934D9")]
    [ComVisible(true)]
    public class OBSAVIK : IZTCA
    {
        #region Members

        /// <summary>
        /// CA对象
        /// </summary>
        private IMulTiCA _CA;

        #endregion

        #region Constructor

        /// <summary>
        /// 构造函数
        /// </summary>
        public OBSAVIK()
        {
            //缺省
            AssignClient("6101_01");
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~OBSAVIK()
        {
        }

        #endregion

        #region IMulTiCA Members

        /// <summary>
        /// 取组件版本号
        /// </summary>
        /// <returns>组件版本号</returns>
        public string GetVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
        }

        /// <summary>
        /// 取容器总数
        /// </summary>
        /// <returns>容器总数</returns>
        public int GetKeyCount()
        {
            // This call and the pass-through calls below add no checks of their own. Results,
            // exceptions and the meaning of an empty Index all come from the selected provider.
            return _CA.GetKeyCount();
        }

        /// <summary>
        /// 取容器信息（基于容器索引）
        /// </summary>
        /// <returns>容器信息</returns>
        public string EnumKeyInfo()
        {
            return _CA.EnumKeyToXML();
        }

        /// <summary>
        /// 取序列号
        /// </summary>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <returns>序列号</returns>
        public string GetSerialNumber(string Index = "")
        {
            return _CA.GetSerialNumber(Index);
        }

        /// <summary>
        /// 取用户证书
        /// </summary>
        /// <param name="IsSignCert">是否为签名证书</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <returns>用户证书</returns>
        public string GetCert(bool IsSignCert, string Index = "")
        {
            return _CA.GetCert(IsSignCert, Index);
        }

        /// <summary>
        /// 签名
        /// </summary>
        /// <param name="SignMsg">待签名字符串</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <param name="PIN">用户口令</param>
        /// <returns>签名值（Base64编码）</returns>
        public string Signature(string SignMsg, string Index = "", string PIN = "")
        {
            return _CA.Signature(SignMsg, Index, PIN);
        }

        /// <summary>
        /// 验证签名
        /// </summary>
        /// <param name="SignMsg">待验证签名字符串（源文）</param>
        /// <param name="SignVal">签名值（Base64编码）</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <returns>成功（true）或失败（false）</returns>
        public bool Verify(string SignMsg, string SignVal, string Index = "")
        {
            return _CA.Verify(SignMsg, SignVal, Index);
        }

        /// <summary>
        /// 文件签名
        /// </summary>
        /// <param name="SignFilePath">待签名文件路径</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <param name="PIN">用户口令</param>
        /// <returns>签名值（Base64编码）</returns>
        public string SignatureFile(string SignFilePath, string Index = "", string PIN = "")
        {
            return _CA.SignatureFile(SignFilePath, Index, PIN);
        }

        /// <summary>
        /// 验证文件签名
        /// </summary>
        /// <param name="SignFilePath">待验证签名文件路径</param>
        /// <param name="SignVal">签名值（Base64编码）</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <returns>成功（true）或失败（false）</returns>
        public bool VerifyFile(string SignFilePath, string SignVal, string Index = "")
        {
            return _CA.VerifyFile(SignFilePath, SignVal, Index);
        }

        /// <summary>
        /// 字符串SM2加密
        /// </summary>
        /// <param name="Plaintext">明文</param>
        /// <param name="Ciphertext">密文</param>
        /// <param name="Cipher">安全信封</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <param name="PIN">用户口令</param>
        /// <returns>处理状态（成功返回true，否则false）</returns>
        public bool Encrypt(string Plaintext, out string Ciphertext, out string Cipher, string Index = "", string PIN = "")
        {
            // The initial empty values are overwritten by the provider call, which must assign
            // both out parameters.
            Ciphertext = "";
            Cipher = "";
            return _CA.Encrypt(Plaintext, out Ciphertext, out Cipher, Index, PIN);
        }

        /// <summary>
        /// 字符串SM2解密
        /// </summary>
        /// <param name="Plaintext">明文</param>
        /// <param name="Ciphertext">密文</param>
        /// <param name="Cipher">安全信封</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <param name="PIN">用户口令</param>
        /// <returns>处理状态（成功返回true，否则false）</returns>
        public bool Decrypt(out string Plaintext, string Ciphertext, string Cipher, string Index = "", string PIN = "")
        {
            Plaintext = "";
            return _CA.Decrypt(out Plaintext, Ciphertext, Cipher, Index, PIN);
        }

        /// <summary>
        /// 文件SM2加密
        /// </summary>
        /// <param name="PlainFilePath">明文文件路径</param>
        /// <param name="CipherFilePath">密文文件路径</param>
        /// <param name="Cipher">安全信封</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <param name="PIN">用户口令</param>
        /// <returns>处理状态（成功返回true，否则false）</returns>
        public bool EncryptFile(string PlainFilePath, string CipherFilePath, out string Cipher, string Index = "", string PIN = "")
        {
            Cipher = "";
            return _CA.EncryptFile(PlainFilePath, CipherFilePath, out Cipher, Index, PIN);
        }

        /// <summary>
        /// 文件SM2解密
        /// </summary>
        /// <param name="PlainFilePath">明文文件路径</param>
        /// <param name="CipherFilePath">密文文件路径</param>
        /// <param name="Cipher">安全信封</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <param name="PIN">用户口令</param>
        /// <returns>处理状态（成功返回true，否则false）</returns>
        public bool DecryptFile(string PlainFilePath, string CipherFilePath, string Cipher, string Index = "", string PIN = "")
        {
            return _CA.DecryptFile(PlainFilePath, CipherFilePath, Cipher, Index, PIN);
        }

        /// <summary>
        /// 在线证书验证
        /// </summary>
        /// <param name="OutMsg">验证失败返回消息</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <param name="PIN">用户口令</param>
        /// <returns>证书有效（true），否则无效（false）</returns>
        public bool OnlineVerify(out string OutMsg, string Index = "", string PIN = "")
        {
            OutMsg = "";
            return _CA.OnlineVerify(out OutMsg, Index, PIN);
        }

        /// <summary>
        /// 校验用户口令
        /// </summary>
        /// <param name="UserPIN">用户口令</param>
        /// <param name="RetryCount">重试次数</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <returns>口令正确（true），否则有误（false）</returns>
        public bool VerifyUserPIN(string UserPIN, out int RetryCount, string Index = "")
        {
            RetryCount = 0;
            return _CA.VerifyUserPIN(UserPIN, out RetryCount, Index);
        }

        /// <summary>
        /// 取印章数据
        /// </summary>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <returns>印章数据</returns>
        public string GetSeal(string Index = "")
        {
            return _CA.GetSeal(Index);
        }

        /// <summary>
        /// 客户端对象初始化
        /// </summary>
        /// <param name="ClientCode">客户端代码</param>
        /// <returns>处理状态（成功返回true，否则false）</returns>
        public bool AssignClient(string ClientCode)
        {
            //分配
            _CA = ProvideMulTiCA.GetClientMulTiCA(ClientCode);
            // A non-null provider means the client code was recognised. Only then does the method
            // report success.
            if (_CA != null)
            {
                //完成
                return true;
            }

            //缺省
            _CA = ProvideMulTiCA.GetDefaultMulTiCA();
            // An unrecognised code still replaces the current provider with the default one, yet
            // returns false. A false result therefore does not leave the earlier provider in
            // place.
            return false;
        }

        #endregion

        #region IZTCA Members

        /// <summary>
        /// 取指定容器证书扩展信息
        /// </summary>
        /// <param name="OID">扩展对象标识（OID）</param>
        /// <param name="IsSignCert">是否签名证书（否则为加密证书）</param>
        /// <param name="MultiLine">是否多行格式化输出</param>
        /// <param name="Index">容器标识（可指定容器存储索引，缺省为当前容器）</param>
        /// <returns>证书扩展信息</returns>
        public string GetCertExtension(string OID, bool IsSignCert, bool MultiLine, string Index = "")
        {
            // The certificate text is decoded as Base64 DER below. An empty or null value skips
            // parsing and yields "".
            string _xValue = GetCert(IsSignCert, Index);
            if (!string.IsNullOrEmpty(_xValue))
            {
                //解析
                X509Certificate2 _xCert = new X509Certificate2(Convert.FromBase64String(_xValue));
                // The collection indexer gives null when the certificate carries no extension
                // matching OID, so that case falls through to "".
                X509Extension _xObj = _xCert.Extensions[OID];
                if (_xObj != null)
                {
                    //取值
                    return _xObj.Format(MultiLine);
                }
            }
            // Callers receive the same empty string whether the certificate is missing or the
            // extension is absent.
            return "";
        }

        #endregion
    }
}
