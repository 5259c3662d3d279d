/*
 * Verifies a signature online by picking a verification service from the issuer common name of the
 * signer's certificate, then posting the certificate, the signature and the Base64 of the UTF-8
 * original text to that service over HTTP. The public entry method compares the issuer name with
 * six table strings in turn and passes the same three inputs to one private method per issuer.
 * Each private method builds a body, writes it, reads the whole reply as UTF-8 and turns it into a
 * bool plus a message in OutMsg. Calls are synchronous and share no state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RendaTia.MulTiCACore;
using System.Net;
using System.IO;

namespace RendaTia.MulTiCATools
{
    /// <summary>
    /// Has only static methods and no fields, so concurrent calls share nothing held by this class.
    /// </summary>
    internal sealed class OnlineSignatureVerifyServer
    {
        /// <summary>
        ///     线上验签
        /// </summary>
        /// <param name="SignCert">签名证书的BASE64编码数据</param>
        /// <param name="SignMsg">原文数据</param>
        /// <param name="SignVal">签名数据</param>
        /// <param name="OutMsg">返回消息</param>
        /// <returns>true:验证成功 false:验证失败</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool OnlineSignatureVerify(string SignCert, string SignMsg, string SignVal, out string OutMsg)
        {
            // The certificate is parsed only to read its issuer common name. The services receive
            // the raw Base64 text, not the parsed object.
            CertInfo ci = new CertInfo(SignCert);
            // The comparisons run in order and the first exact, case-sensitive match wins. An
            // issuer that matches none of the six strings never reaches the network.
            if (ci.Issuer.CN == StringTable.Get(1820))
            {
                return OnlineSignatureVerifyOfCWCA(SignCert.ToString(), SignMsg, SignVal, out OutMsg);
            }
            else if (ci.Issuer.CN == StringTable.Get(1832))
            {
                return OnlineSignatureVerifyOfSXCA(SignCert.ToString(), SignMsg, SignVal, out OutMsg);
            }
            else if (ci.Issuer.CN == StringTable.Get(1854))
            {
                //天威诚信
                return OnlineSignatureVerifyOfTWCX(SignCert.ToString(), SignMsg, SignVal, out OutMsg);
            }
            else if (ci.Issuer.CN == StringTable.Get(1882))
            {
                //北京CA
                return OnlineSignatureVerifyOfBJCA(SignCert.ToString(), SignMsg, SignVal, out OutMsg);
            }
            else if (ci.Issuer.CN == StringTable.Get(1914))
            {
                //浙江CA
                return OnlineSignatureVerifyOfZJCA_OCA1(SignCert.ToString(), SignMsg, SignVal, out OutMsg);
            }
            else if (ci.Issuer.CN == StringTable.Get(1936))
            {
                //深圳CA
                return OnlineSignatureVerifyOfSZCA(SignCert.ToString(), SignMsg, SignVal, out OutMsg);
            }
            else
            {
                // For an unknown issuer, the message puts the issuer common name between two table
                // strings, so the caller can see which name was rejected.
                OutMsg = StringTable.Get(1962) + ci.Issuer.CN + StringTable.Get(1988);
                return false;
            }
        }

        /// <summary>
        ///     CWCA证书验签核心方法
        /// </summary>
        /// <param name="SignCert">签名证书的BASE64编码数据</param>
        /// <param name="SignMsg">原文数据</param>
        /// <param name="SignVal">签名数据</param>
        /// <param name="OutMsg">返回消息</param>
        /// <returns>true:验证成功 false:验证失败</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool OnlineSignatureVerifyOfCWCA(string SignCert, string SignMsg, string SignVal, out string OutMsg)
        {
            // The body below joins three table-string field prefixes, each followed by a value
            // passed through EscapeDataString. That call percent-encodes the '+', '/' and '='
            // found in Base64, so "a+b/" is sent as "a%2Bb%2F". The original text goes as Base64
            // of its UTF-8 bytes, so "abc" becomes "YWJj".
            OutMsg = "";

            // 参数数据转换为UTF8信息
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(StringTable.Get(1996)
                + System.Uri.EscapeDataString(SignCert)
                + StringTable.Get(2010)
                + System.Uri.EscapeDataString(SignVal)
                + StringTable.Get(2036)
                + System.Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SignMsg))));

            // The ZJCA branch uses the same field layout and content type. It differs only in its
            // endpoint and in how it reads the reply.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StringTable.Get(2052));
            request.Method = StringTable.Get(2124);
            request.ContentType = StringTable.Get(2136);
            try
            {
                // Opening the request stream is where the connection is made. Connection failures
                // and write errors both land in this catch and give the fixed message from string
                // 2206.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                OutMsg = StringTable.Get(2206);
                return false;
            }

            HttpWebResponse response;
            try
            {
                // A non-success HTTP status makes GetResponse throw WebException, which is handled
                // below with its message. Other exception types are not caught here and reach the
                // caller.
                response = (HttpWebResponse)request.GetResponse();
                Stream returnStream = response.GetResponseStream();
                using (StreamReader sr = new StreamReader(returnStream, Encoding.UTF8))
                {
                    OutMsg = sr.ReadToEnd();
                }
                // The body just read is replaced by the name of the status code's enum value.
                // Success is then decided by that name matching string 2226, and the reply body is
                // not examined.
                OutMsg = response.StatusCode.ToString();
                return response.StatusCode.ToString() == StringTable.Get(2226);
            }
            catch (WebException ex)
            {
                OutMsg = ex.Message;
                return false;
            }
        }


        /// <summary>
        ///     SXCA证书验签核心方法
        /// </summary>
        /// <param name="SignCert">签名证书的BASE64编码数据</param>
        /// <param name="SignMsg">原文数据</param>
        /// <param name="SignVal">签名数据</param>
        /// <param name="OutMsg">返回消息</param>
        /// <returns>true:验证成功 false:验证失败</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool OnlineSignatureVerifyOfSXCA(string SignCert, string SignMsg, string SignVal, out string OutMsg)
        {
            // The access id, timestamp and nonce are fixed table strings, so every call sends the
            // same three values.
            OutMsg = "";
            string accessId = StringTable.Get(2234);
            string timestamp = StringTable.Get(2310);
            string nonce = StringTable.Get(2342);

            // 字符数据转换成字节数组
            // 如果有乱码问题请切换编码方式
            string msg = StringTable.Get(2474)
                + string.Format(StringTable.Get(2628), accessId, timestamp, nonce)
                + StringTable.Get(2746)
                + string.Format(StringTable.Get(2782), SignCert, SignVal, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SignMsg)))
                + StringTable.Get(2912);
            // Unlike the escaped branches, string.Format inserts the certificate, signature and
            // Base64 text with no escaping, so the templates alone set their framing.
            byte[] bytes = Encoding.UTF8.GetBytes(msg);

            // 发送POST数据
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StringTable.Get(2918));
            request.Method = StringTable.Get(2124);
            // The BJCA branch uses the same content type, 3024.
            request.ContentType = StringTable.Get(3024);
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                OutMsg = StringTable.Get(2206);
                return false;
            }

            // 获取RESPONSE返回结果
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                Stream returnStream = response.GetResponseStream();
                using (StreamReader sr = new StreamReader(returnStream, Encoding.UTF8))
                {
                    OutMsg = sr.ReadToEnd();
                }
                // The inner handler catches any parse, cast or missing-key failure in this block
                // and returns false with string 3100 prefixed to the raw reply. A malformed body
                // therefore never reaches the caller as an exception.
                try
                {
                    // 反序列化 返回Dictionary对象
                    Dictionary<string, object> data = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(OutMsg);
                    // The result fields sit in a nested object under key 3060. Success needs the
                    // code under 3072 to be exactly 10. JavaScriptSerializer yields int for small
                    // integers, so the unboxing cast works, but a code sent as a string throws
                    // into the inner catch.
                    data = (Dictionary<string, object>)data[StringTable.Get(3060)];
                    if ((int)data[StringTable.Get(3072)] == 10)
                    {
                        OutMsg = data[StringTable.Get(3084)].ToString();
                        return true;
                    }
                    // A failure is reported as code, separator string 3094 and message. For
                    // example, code 3 with message m gives "3" + separator + "m".
                    OutMsg = data[StringTable.Get(3072)].ToString() + StringTable.Get(3094) + data[StringTable.Get(3084)].ToString();
                    return false;
                }
                catch (Exception ex)
                {
                    OutMsg = StringTable.Get(3100) + OutMsg;
                    return false;
                }
            }
            catch (WebException ex)
            {
                OutMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Posts a formatted body with three extra headers, one of them an HMAC-SHA1 of the body.
        /// The signature is accepted only when the reply status field is 200 and the nested flag is
        /// true.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool OnlineSignatureVerifyOfTWCX(string SignCert, string SignMsg, string SignVal, out string OutMsg)
        {
            OutMsg = "";
            // The argument order here is certificate, Base64 text, signature, and it must match
            // the placeholder positions in template 3124.
            string str = string.Format(StringTable.Get(3124), SignCert, System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SignMsg)), SignVal);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StringTable.Get(3260));
            request.Method = StringTable.Get(2124);
            request.ContentType = StringTable.Get(3432);
            // The headers must be added before GetRequestStream, because HttpWebRequest rejects
            // header changes once the request has started.
            request.Headers.Add(StringTable.Get(3496), StringTable.Get(3510));
            request.Headers.Add(StringTable.Get(3542), StringTable.Get(3568));
            // The HMAC key is table string 3664 encoded with Encoding.Default, which is the
            // machine's ANSI code page on .NET Framework. The hash covers exactly the bytes
            // written below, so the body must not change after this line.
            request.Headers.Add(StringTable.Get(3602), StringTable.Get(3640) + System.Convert.ToBase64String(new System.Security.Cryptography.HMACSHA1(System.Text.Encoding.Default.GetBytes(StringTable.Get(3664))).ComputeHash(bytes)));
            HttpWebResponse response;
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                OutMsg = StringTable.Get(2206);
                return false;
            }
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                Stream returnStream = response.GetResponseStream();
                using (StreamReader sr = new StreamReader(returnStream, Encoding.UTF8))
                {
                    OutMsg = sr.ReadToEnd();
                }
                try
                {
                    Dictionary<string, object> data = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(OutMsg);
                    // Status 200 is checked first. Only then is the nested object under 3778 read,
                    // and its bool under 3790 decides the result, with the message under 3808.
                    if ((int)data[StringTable.Get(3762)] == 200)
                    {
                        data = (Dictionary<string, object>)data[StringTable.Get(3778)];
                        if ((bool)data[StringTable.Get(3790)])
                        {
                            OutMsg = data[StringTable.Get(3808)].ToString();
                            return true;
                        }
                        // A false flag is reported from the nested fields 3826 and 3808. A non-200
                        // status is reported from the top-level fields 3762 and 3808 instead.
                        OutMsg = data[StringTable.Get(3826)].ToString() + StringTable.Get(3094) + data[StringTable.Get(3808)].ToString();
                        return false;
                    }
                    OutMsg = data[StringTable.Get(3762)].ToString() + StringTable.Get(3094) + data[StringTable.Get(3808)].ToString();
                    return false;
                }
                catch (Exception ex)
                {
                    OutMsg = StringTable.Get(3100) + OutMsg;
                    return false;
                }
            }
            catch (WebException ex)
            {
                OutMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Posts a body built from template 3848 and accepts the signature when the reply code
        /// under 4292 is 0.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool OnlineSignatureVerifyOfBJCA(string SignCert, string SignMsg, string SignVal, out string OutMsg)
        {
            OutMsg = "";
            // This template takes the signature first, then the Base64 text, then the certificate,
            // an order unlike the TWCX branch.
            string str = string.Format(StringTable.Get(3848), SignVal, System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SignMsg)), SignCert);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StringTable.Get(4212));
            request.Method = StringTable.Get(2124);
            request.ContentType = StringTable.Get(3024);
            HttpWebResponse response;
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                OutMsg = StringTable.Get(2206);
                return false;
            }
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                Stream returnStream = response.GetResponseStream();
                using (StreamReader sr = new StreamReader(returnStream, Encoding.UTF8))
                {
                    OutMsg = sr.ReadToEnd();
                }
                try
                {
                    Dictionary<string, object> data = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(OutMsg);
                    // The code is unboxed as int, so a reply whose code is missing, a string or a
                    // fraction throws and goes to the inner catch.
                    if ((int)data[StringTable.Get(4292)] == 0)
                    {
                        OutMsg = data[StringTable.Get(3808)].ToString();
                        return true;
                    }
                    OutMsg = data[StringTable.Get(4292)].ToString() + StringTable.Get(3094) + data[StringTable.Get(3808)].ToString();
                    return false;
                }
                catch (Exception ex)
                {
                    OutMsg = StringTable.Get(3100) + OutMsg;
                    return false;
                }
            }
            catch (WebException ex)
            {
                OutMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Uses the CWCA body style and content type 2136, but with its own field prefixes, its own
        /// endpoint and success code 1.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool OnlineSignatureVerifyOfSZCA(string SignCert, string SignMsg, string SignVal, out string OutMsg)
        {
            OutMsg = "";

            string param_json = StringTable.Get(4310)
                                + System.Uri.EscapeDataString(SignCert)
                                + StringTable.Get(4348)
                                + System.Uri.EscapeDataString(SignVal)
                                + StringTable.Get(4378)
                                + System.Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SignMsg)));

            byte[] body_bytes = Encoding.UTF8.GetBytes(param_json);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StringTable.Get(4414));
            request.Method = StringTable.Get(2124);
            request.ContentType = StringTable.Get(2136);
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body_bytes, 0, body_bytes.Length);
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                OutMsg = StringTable.Get(2206);
                return false;
            }

            // 获取RESPONSE返回结果
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                Stream returnStream = response.GetResponseStream();
                using (StreamReader sr = new StreamReader(returnStream, Encoding.UTF8))
                {
                    OutMsg = sr.ReadToEnd();
                }

                try
                {
                    Dictionary<string, object> dict = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(OutMsg);
                    // Code key 3072 is shared with SXCA, but success here is 1 and the message
                    // comes from key 4540.
                    if ((int)dict[StringTable.Get(3072)] == 1)
                    {
                        OutMsg = dict[StringTable.Get(4540)].ToString();
                        return true;
                    }
                    OutMsg = dict[StringTable.Get(3072)].ToString() + StringTable.Get(3094) + dict[StringTable.Get(4540)].ToString();
                    return false;
                }
                catch (Exception ex)
                {
                    OutMsg = StringTable.Get(3100) + OutMsg;
                    return false;
                }
            }
            catch (WebException ex)
            {
                OutMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends the CWCA body layout to endpoint 4552 and decides success from the bool under 3790
        /// rather than from the HTTP status.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool OnlineSignatureVerifyOfZJCA_OCA1(string SignCert, string SignMsg, string SignVal, out string OutMsg)
        {
            OutMsg = "";

            // 参数数据转换为UTF8信息
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(StringTable.Get(1996)
                + System.Uri.EscapeDataString(SignCert)
                + StringTable.Get(2010)
                + System.Uri.EscapeDataString(SignVal)
                + StringTable.Get(2036)
                + System.Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SignMsg)))
            );

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StringTable.Get(4552));
            request.Method = StringTable.Get(2124);
            request.ContentType = StringTable.Get(2136);
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                OutMsg = StringTable.Get(2206);
                return false;
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                Stream returnStream = response.GetResponseStream();
                using (StreamReader sr = new StreamReader(returnStream, Encoding.UTF8))
                {
                    OutMsg = sr.ReadToEnd();
                }

                try
                {
                    Dictionary<string, object> dict_generateToken = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(OutMsg);
                    if((bool)dict_generateToken[StringTable.Get(3790)])
                    {
                        // The null-conditional turns a null message into a null OutMsg on success.
                        // The failure line has no such guard, so a null message there throws and
                        // is reported through the inner catch.
                        OutMsg = dict_generateToken[StringTable.Get(3084)]?.ToString();
                        return true;
                    }
                    OutMsg = dict_generateToken[StringTable.Get(4656)].ToString() + StringTable.Get(3094) + dict_generateToken[StringTable.Get(3084)].ToString();
                    return false;
                    
                }
                catch (Exception ex)
                {
                    OutMsg = StringTable.Get(3100) + OutMsg;
                    return false;
                }
            }
            catch (WebException webEx)
            {
                // webEx.Response is null when no reply arrived, such as after a timeout or a
                // failed connection, hence the null-conditional. For an HTTP error status it holds
                // the error reply, which is closed here to release the connection.
                response = (HttpWebResponse)webEx.Response;
                response?.Close();
                OutMsg = webEx.Message;
                return false;
            }
        }
    }
}
