/*
 * Picks the IMulTiCA implementation a caller works through. GetClientMulTiCA looks up a client
 * code under a key in the 32-bit view of HKLM, loads the assembly at the stored path and asks a
 * provider type in it for an instance. When that fails it returns null, and callers fall back to
 * GetDefaultMulTiCA. The MulTiCA it returns answers as if no key is present: key operations show
 * an insert-the-CA-key message box and return empty or false results, while enumeration and the
 * count return empty results without prompting.
 */
using Microsoft.Win32;
using System.Windows.Forms;
using System;
using System.Xml;

namespace RendaTia.MulTiCAVerify
{
    static class ProvideMulTiCA
    {
        /// <summary>
        /// Returns null when the registry key or the value named by ClientCode is missing. It also
        /// returns null when loading, type lookup, construction or the cast throws; the exception
        /// is logged and not rethrown.
        /// </summary>
        public static MulTiCACore.IMulTiCA GetClientMulTiCA(String ClientCode)
        {
            // Registry32 forces the 32-bit registry view, so on 64-bit Windows the value is read
            // from the WOW6432Node side whatever the bitness of the process.
            using (var BaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var RegKey = BaseKey.OpenSubKey("SOFTWARE\\西安筑通软件科技有限公司\\"))
            {
                // The value's string form must be a path to an assembly file; it is read again
                // inside the try.
                if (RegKey != null && RegKey.GetValue(ClientCode) != null)
                {
                    try
                    {
                        // The loaded assembly must contain RendaTia.MulTiCATools.ProvideMulTiCA
                        // with a public parameterless constructor implementing IProvideMulTiCA. If
                        // the type is absent, CreateInstance receives null and throws, which is
                        // caught below.
                        return ((MulTiCACore.IProvideMulTiCA)System.Activator.CreateInstance(System.Reflection.Assembly.LoadFrom(RegKey.GetValue(ClientCode).ToString()).GetType("RendaTia.MulTiCATools.ProvideMulTiCA"))).GetMulTiCA();
                    }
                    catch (System.Exception ex)
                    {
                        MulTiCACore.Logger.Log(String.Format("GetClientMulTiCA({0}) Failed.", ClientCode), ex);
                    }
                }
            }
            return null;
        }

        public static MulTiCACore.IMulTiCA GetDefaultMulTiCA()
        {
            // A new instance is created on each call, and nothing is cached.
            return new MulTiCA();
        }
    }

    /// <summary>
    /// Each signing, encryption, certificate, seal and PIN member shows a modal message box on the
    /// calling thread, so the call blocks until the user dismisses it.
    /// </summary>
    sealed class MulTiCA : MulTiCACore.IMulTiCA
    {
        public Boolean Decrypt(out String Plaintext, String Ciphertext, String Cipher, String Index, String PIN)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Out parameters are set to empty strings so callers never read null after a false
            // result.
            Plaintext = "";
            return false;
        }

        public Boolean DecryptFile(String PlainFilePath, String CipherFilePath, String Cipher, String Index, String PIN)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        public Boolean Encrypt(String Plaintext, out String Ciphertext, out String Cipher, String Index, String PIN)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Ciphertext = "";
            Cipher = "";
            return false;
        }

        public Boolean EncryptFile(String PlainFilePath, String CipherFilePath, out String Cipher, String Index, String PIN)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Cipher = "";
            return false;
        }

        public String EnumKeyToJSON()
        {
            // Returns an empty JSON array with no prompt, consistent with GetKeyCount returning 0.
            return "[]";
        }

        public String EnumKeyToXML()
        {
            // Builds a document holding only the declaration and an empty KeyList root, so
            // InnerXml yields the declaration followed by an empty KeyList element.
            XmlDocument XmlDoc = new XmlDocument();
            var Declaration = XmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlDoc.AppendChild(Declaration);
            var ElementRoot = XmlDoc.CreateElement("KeyList");
            XmlDoc.AppendChild(ElementRoot);
            return XmlDoc.InnerXml;
        }

        public String GetCert(Boolean IsSignCert, String Index)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return "";
        }

        public Int32 GetKeyCount()
        {
            return 0;
        }

        public String GetSeal(String Index)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return "";
        }

        public String GetSerialNumber(String Index)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return "";
        }

        public Boolean OnlineVerify(out String OutMsg, String Index, String PIN)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            OutMsg = "";
            return false;
        }

        public String Signature(String SignMsg, String Index, String PIN)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return "";
        }

        public String SignatureFile(String SignFilePath, String Index, String PIN)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return "";
        }

        public Boolean Verify(String SignMsg, String SignVal, String Index)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        public Boolean VerifyFile(String SignFilePath, String SignVal, String Index)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        public Boolean VerifyUserPIN(String UserPIN, out Int32 RetryCount, String Index)
        {
            MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reports a RetryCount of 32767 with the false result rather than 0.
            RetryCount = 32767;
            return false;
        }
    }
}
