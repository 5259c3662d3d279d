/*
 * Exposes a COM-visible object whose public methods forward to the IMulTiCA held in _CA and turn
 * out-parameter results into strings. Those strings are JSON from JavaScriptSerializer, hand-built
 * quoted text for Encrypt, or plain values. The constructor sets _CA through AssignClient before
 * any other call can run, and a later AssignClient replaces it. GetCertExtension and GetCertBasic
 * parse the Base64 certificate from GetCert, and GetSeal reshapes the provider's seal XML into a
 * JSON array. The IObjectSafety methods report both the untrusted-caller and untrusted-data
 * options as supported and enabled.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Xml;

using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAVerify
{
    [Guid("1943F89F-61EB-4D82-8AE4-D7B36BCD0D68")]
    [ComVisible(true)]
    public class WebOBSAVIK : IWebOBSAVIK, IObjectSafety
    {
        /// <summary>
        /// Not null after construction, because AssignClient falls back to the default provider
        /// when the registry lookup fails.
        /// </summary>
        private IMulTiCA _CA;
        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA   = 0x00000002;
        private const int S_OK = 0x00000000;

        public WebOBSAVIK()
        {
            // The boolean result is ignored, since _CA is assigned either way.
            AssignClient("6101_01");
        }

        public String GetVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
        }

        public Int32 GetKeyCount()
        {
            // Calls go straight to _CA, so with the default provider this returns 0 without a
            // prompt.
            return _CA.GetKeyCount();
        }

        public String EnumKeyInfo()
        {
            return _CA.EnumKeyToJSON();
        }

        public String GetSerialNumber(String Index = "")
        {
            return _CA.GetSerialNumber(Index);
        }

        public String GetCert(Boolean IsSignCert, String Index = "")
        {
            return _CA.GetCert(IsSignCert, Index);
        }

        public String Signature(String SignMsg, String Index = "", String PIN = "")
        {
            return _CA.Signature(SignMsg, Index, PIN);
        }

        public Boolean Verify(String SignMsg, String SignVal, String Index = "")
        {
            return _CA.Verify(SignMsg, SignVal, Index);
        }

        public String SignatureFile(String SignFilePath, String Index = "", String PIN = "")
        {
            return _CA.SignatureFile(SignFilePath, Index, PIN);
        }

        public Boolean VerifyFile(String SignFilePath, String SignVal, String Index = "")
        {
            return _CA.VerifyFile(SignFilePath, SignVal, Index);
        }

        public String Encrypt(String Plaintext, String Index = "", String PIN = "")
        {
            String ResultCipherText = "";
            String ResultCipher = "";
            if (_CA.Encrypt(Plaintext, out ResultCipherText, out ResultCipher, Index, PIN))
            {
                // Built by concatenation with single quotes: Cipher k and Ciphertext c give
                // {'Cipher':'k','Ciphertext':'c'}.
                return "{'Cipher':'" + ResultCipher + "','Ciphertext':'" + ResultCipherText + "'}";
            }

            // Failure yields an empty string and no error detail.
            return "";
        }

        public String Decrypt(String Ciphertext, String Cipher, String Index = "", String PIN = "")
        {
            String ResultPlaintext = "";
            // Plaintext is passed on only when the provider reports success; otherwise the result
            // is empty.
            if (_CA.Decrypt(out ResultPlaintext, Ciphertext, Cipher, Index, PIN))
            {
                return ResultPlaintext;
            }

            return "";
        }

        public String EncryptFile(String PlainFilePath, String CipherFilePath, String Index = "", String PIN = "")
        {
            String ResultCipher = "";
            if (_CA.EncryptFile(PlainFilePath, CipherFilePath, out ResultCipher, Index, PIN))
            {
                return ResultCipher;
            }

            return "";
        }

        public Boolean DecryptFile(String PlainFilePath, String CipherFilePath, String Cipher, String Index = "", String PIN = "")
        {
            return _CA.DecryptFile(PlainFilePath, CipherFilePath, Cipher, Index, PIN);
        }

        public String OnlineVerify(String Index = "", String PIN = "")
        {
            String ResultOutMsg = "";
            String ResultVerify = "";
            // The status is "1" or "0" under the key Statue, giving for example
            // {"Statue":"0","OutMsg":""} with the default provider.
            ResultVerify = _CA.OnlineVerify(out ResultOutMsg, Index, PIN) ? "1" : "0";
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "Statue", ResultVerify }, { "OutMsg", ResultOutMsg } });
        }

        public String VerifyUserPIN(String UserPIN, String Index)
        {
            Int32 ResultRetryCount = 0;
            String ResultVerify = "";
            ResultVerify = _CA.VerifyUserPIN(UserPIN, out ResultRetryCount, Index) ? "1" : "0";
            // The retry count is serialized as a string, so a rejected PIN with the default
            // provider gives {"Statue":"0","RetryCount":"32767"}.
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "Statue", ResultVerify }, { "RetryCount", ResultRetryCount.ToString() } });
        }

        public Boolean AssignClient(String ClientCode)
        {
            // The previous provider is overwritten before the lookup result is known.
            _CA = ProvideMulTiCA.GetClientMulTiCA(ClientCode);
            if (_CA != null)
            {
                return true;
            }


            // On false, _CA already holds a fresh default provider, so a failed switch also drops
            // any provider assigned earlier.
            _CA = ProvideMulTiCA.GetDefaultMulTiCA();

            return false;
        }

        public String GetCertExtension(String OID, Boolean IsSignCert, Boolean MultiLine, String Index = "")
        {
            // Goes through this class's GetCert, so with the default provider the user sees the
            // prompt and an empty string comes back.
            String certB64 = GetCert(IsSignCert, Index);

            if (!String.IsNullOrEmpty(certB64))
            {
                // FromBase64String throws on malformed text, and the constructor throws on bad
                // certificate data; neither is caught here.
                var cert = new X509Certificate2(Convert.FromBase64String(certB64));
                var _OID = cert.Extensions[OID];
                if (_OID != null)
                {
                    // Format(true) puts each part of the decoded extension on its own line, and
                    // false keeps it on one line.
                    return _OID.Format(MultiLine);
                }
            }
            return "";
        }

        /// <summary>
        /// 获取印章信息
        /// </summary>
        /// <param name="Index"></param>
        /// <returns></returns>
        public String GetSeal(String Index = "")
        {
            List<Dictionary<string, object>> retJson = new List<Dictionary<string, object>>();
            // The provider's seal result is parsed as XML: a root whose child elements each
            // contain Name, OwnerName, Type, Width, Heigth and Data.
            String PicSealJson = _CA.GetSeal(Index);
            // An empty result skips parsing, and the method serializes an empty list as "[]".
            if (PicSealJson != "")
            {
                var PicXml = new XmlDocument();
                PicXml.LoadXml(PicSealJson);

                // Every child of the root must be an element holding all six named elements;
                // otherwise the cast or the InnerText access throws.
                foreach (XmlElement n in PicXml.DocumentElement.ChildNodes)
                {
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    dict["Name"]      = n.SelectSingleNode("Name").InnerText; 
                    dict["OwnerName"] = n.SelectSingleNode("OwnerName").InnerText; 
                    dict["Type"]      = n.SelectSingleNode("Type").InnerText; 
                    dict["Width"]     = n.SelectSingleNode("Width").InnerText; 
                    // Heigth is spelled this way both in the element looked up and in the JSON key
                    // written.
                    dict["Heigth"]    = n.SelectSingleNode("Heigth").InnerText; 
                    dict["Data"]      = n.SelectSingleNode("Data").InnerText;
                    retJson.Add(dict);    
                }
            }
            var serializer = new JavaScriptSerializer();

            return serializer.Serialize(retJson);
        }

        /// <summary>
        /// 得到证书基本信息（版本,序列号,签名算法,颁发者,有效期起,有效期止,主体,公钥）
        /// </summary>
        /// <param name="IsSignCert"></param>
        /// <param name="Index"></param>
        /// <returns></returns>
        public String GetCertBasic(Boolean IsSignCert, String Index = "")
        {
            // With no certificate, the dictionary stays empty and the result is "{}".
            Dictionary<string, object> dict = new Dictionary<string, object>();
            String certB64 = GetCert(IsSignCert, Index);
            if (!String.IsNullOrEmpty(certB64))
            {

                var cert = new X509Certificate2(Convert.FromBase64String(certB64));
                dict["Version"] = cert.Version;
                dict["SerialNumber"] = cert.SerialNumber;
                // SignatureAlgorithm and PublicKey.EncodedKeyValue are objects, so the serializer
                // writes their public properties rather than a single string.
                dict["SignatureAlgorithm"] = cert.SignatureAlgorithm;
                dict["Issuer"] = cert.Issuer;
                // The "f" pattern gives long date and short time in the current culture, so the
                // text varies with the machine's locale.
                dict["NotBefore"] = cert.NotBefore.ToString("f");
                dict["NotAfter"] = cert.NotAfter.ToString("f");
                dict["Subject"] = cert.Subject;
                dict["PublicKey"] = cert.PublicKey.EncodedKeyValue;

            }
            return new JavaScriptSerializer().Serialize(dict);

        }

        int IObjectSafety.GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // Both flags are reported for whatever riid is asked: 0x1 | 0x2 gives 0x3 for
            // supported and enabled alike.
            pdwSupportedOptions = (INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA);
            pdwEnabledOptions = (INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA);
            return S_OK;
        }

        int IObjectSafety.SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
        {
            // Accepts any mask without storing it and returns S_OK, so GetInterfaceSafetyOptions
            // keeps reporting 0x3.
            return S_OK;
        }
    }
}
