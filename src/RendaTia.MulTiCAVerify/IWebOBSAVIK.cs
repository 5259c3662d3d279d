/*
 * Declares the method set that WebOBSAVIK implements. Results that the provider returns through
 * out parameters come back here as plain strings, JSON text or a bare boolean. Index and PIN
 * default to empty strings.
 */
using System;

namespace RendaTia.MulTiCAVerify
{
    interface IWebOBSAVIK
    {
        string GetVersion();
        Int32 GetKeyCount();
        String EnumKeyInfo();
        String GetSerialNumber(String Index = "");
        String GetCert(Boolean IsSignCert, String Index = "");
        String Signature(String SignMsg, String Index = "", String PIN = "");
        Boolean Verify(String SignMsg, String SignVal, String Index = "");
        String SignatureFile(String SignFilePath, String Index = "", String PIN = "");
        Boolean VerifyFile(String SignFilePath, String SignVal, String Index = "");
        /// <summary>
        /// Returns text holding Cipher and Ciphertext on success and an empty string on failure, as
        /// WebOBSAVIK builds it.
        /// </summary>
        String Encrypt(String Plaintext, String Index = "", String PIN = "");

        String Decrypt(String Ciphertext, String Cipher, String Index = "", String PIN = "");

        String EncryptFile(String PlainFilePath, String CipherFilePath, String Index = "", String PIN = "");

        Boolean DecryptFile(String PlainFilePath, String CipherFilePath, String Cipher, String Index = "", String PIN = "");
        /// <summary>
        /// Returns JSON with keys Statue and OutMsg rather than a boolean.
        /// </summary>
        String OnlineVerify(String Index = "", String PIN = "");


        /// <summary>
        /// Returns JSON with keys Statue and RetryCount; the retry count is not an out parameter
        /// here.
        /// </summary>
        String VerifyUserPIN(String UserPIN, String Index = "");

        Boolean AssignClient(String ClientCode);

        String GetCertExtension(String OID, Boolean IsSignCert, Boolean MultiLine, String Index = "");

        String GetSeal(String Index = "");

        String GetCertBasic(Boolean IsSignCert, String Index = "");

    }
}
