/*
 * Wraps a certificate manager COM object to read the serial of a single inserted device, look up
 * seal data for a serial, and re-sign the signature values inside a SignedList XML document. The
 * constructor sets the licence on the manager and caches its utility object, which both the seal
 * lookup and the signing path use. getDeviceSn stores the device it finds in pDevice. An exception
 * inside any method's try block is logged and turned into an empty-string result.
 */
using System;
using HebcaP11XLib;
using System.Windows.Forms;
using MultiPdfWebsocket.Common;
using System.Xml;

namespace MultiPdfWebsocket.Helper
{
    class P11Helper
    {
        public CertMgrClass obj;
        private Device pDevice;
        private Util pUtil;
        string strLicence = "YOUR_LICENCE_KEY";
        public string UserCertName = string.Empty;
        public P11Helper()
        {
            // The licence is set before Util is read, and every later call on the manager goes
            // through this instance.
            this.obj = new CertMgrClass();
            this.obj.Licence = strLicence;
            this.pUtil = obj.Util;
            
        }
        /// <summary>
        /// 获得设备sn
        /// </summary>
        public string getDeviceSn()
        {
            string _sn = "";
            try
            {
                // The device list is reloaded before counting, so devices inserted or removed
                // since the last call are seen.
                this.obj.ReloadDevice();

                int deviceCounts = this.obj.GetDeviceCount();
                // Exactly one device is required: with none the result stays empty, and with more
                // than one a warning is shown and the result is also empty.
                if (deviceCounts == 1)
                {
                    this.pDevice = this.obj.GetDevice(0);
                    if (pDevice != null)
                    {
                        _sn = this.pDevice.SN;
                    };
                }
                else if (deviceCounts > 1)
                {
                    MessageBox.Show("请勿插入多个设备", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                };
            }
            catch (Exception ex)
            {
                LogUtil.WriteLog("getDeviceSn:Exception:" + ex.Message);
                return _sn;
            }
            return _sn;
        }
        /// <summary>
        /// 根据sn从p11中获得印章信息
        /// </summary>
        public string getSealInfoBySN(string sn)
        {
            string _signature = "";
            try
            {
                // The seal data from the utility object is returned unchanged; no length or format
                // check is done here.
                _signature = pUtil.GetMultiCaSealinfo(sn);
            }
            catch (Exception ex)
            {
                LogUtil.WriteLog("getSealInfoBySN:Exception:" + ex.Message);
                return _signature;
            }
            return _signature;
        }
        /// <summary>
        /// 返回签名值
        /// </summary>
        public string getSignatureInfoByHash(string hash, string signinfo)
        {
            // Walks every child of the SignedList root, and for each SignValueb64 element it
            // derives the data to sign from the hash and the current value, signs it with the
            // single signing certificate, and writes the encoded result back into that element. It
            // returns the whole updated document.
            string returnvalue = "";
            string sourcesignvalue = "";
            string encodesignvalue = "";
            // The first Replace removes the four-character escaped sequence
            // backslash-r-backslash-n, and the second removes real CR LF pairs, so both forms of
            // line break are gone before parsing.
            string sourxmlstr = signinfo.Replace("\\r\\n", "");//去掉换行
                string returnxmlstr = sourxmlstr.Replace("\r\n", "");
                try
                {
                    XmlDocument SourSignedlistXML = new XmlDocument();
                    // With no resolver, parsing does not fetch external DTDs or entities.
                    SourSignedlistXML.XmlResolver = null;
                    SourSignedlistXML.LoadXml(returnxmlstr);
                    // The root element must be named SignedList; otherwise SelectSingleNode
                    // returns null, the next access throws, and the catch returns an empty string.
                    XmlNodeList vNodeList = SourSignedlistXML.SelectSingleNode("SignedList").ChildNodes;
                    foreach (XmlNode vNode in vNodeList)
                    {
                        XmlElement vXe = (XmlElement)vNode;
                        XmlNodeList vXnl = vXe.ChildNodes;
                        foreach (XmlNode xn in vXnl)
                        {
                            // Each child of each entry must be an element, because the cast throws
                            // on any other node type and the method then returns an empty string.
                            XmlElement xe = (XmlElement)xn;
                            if (xe.Name == "SignValueb64")
                            {
                                string vSignValueb64 = xe.InnerText;
                                // An element whose value matches sourcesignvalue is overwritten
                                // with encodesignvalue and is not signed.
                                if (vSignValueb64.CompareTo(sourcesignvalue) == 0)
                                {
                                    xe.InnerText = encodesignvalue;//2.2更新签名第二部分
                                }
                                else
                                {
                                    string vTosign = this.pUtil.GetToSignbyHash(hash, vSignValueb64);
                                    // An empty to-sign result leaves the element as it was.
                                    if (vTosign.Length > 0)
                                    {
                                        int signCertCount = obj.GetSignCertCount();//获取签名证书个数
                                        // Signing needs exactly one signing certificate. Otherwise
                                        // a warning is shown and the element is left unchanged,
                                        // and because the loop goes on, the warning can appear
                                        // once for each SignValueb64 element.
                                        if (signCertCount == 1)
                                        {
                                            Cert pCert = obj.GetSignCert(0);//默认使用第一张证书进行签名,可根据用户选择结果，选定证书
                                            if (pCert != null)
                                            {
                                                string vCertB64 = pCert.GetCertB64();
                                                string vSignatureb64 = "";
                                                if (pCert.Logined == false)
                                                {
                                                    // The login prompt appears only when the certificate
                                                    // is not already logged in.
                                                    pCert.UILogin();//证书登陆
                                                }
                                                // Only SM2 certificates are used, signed with SM3
                                                // with SM2; for any other certificate type the
                                                // element keeps its old value.
                                                if (pCert.IsSM2Cert == true)
                                                {
                                                    vSignatureb64 = pCert.SignB64(vTosign, SignAlg.SGD_SM3_SM2);
                                                    returnvalue = this.pUtil.EncodeSignaturebyToSign(vTosign, vCertB64, vSignatureb64);
                                                    xe.InnerText = returnvalue;//2.2更新签名第二部分
                                                }

                                            }
                                        }
                                        else
                                        {
                                            MessageBox.Show("请确认是否插入证书设备且仅插入一个证书设备！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                                        };
                                    }
                                }
                            }
                        }
                    }
                    // This overwrites the encoded value stored in returnvalue above, so the method
                    // returns the full updated XML, not the last signature.
                    returnvalue = SourSignedlistXML.InnerXml;
                }
                catch (Exception ex)
                {
                    LogUtil.WriteLog("getSignatureInfoByHash:Exception:" + ex.Message);
                    return "";
                }
            return returnvalue;
        }
    }
}
