/*
 * Declares a COM-visible dispatch interface with fixed DispIds 0 to 17. Extra results come back
 * through out parameters next to a boolean success flag, as in Encrypt, Decrypt, OnlineVerify and
 * VerifyUserPIN. These are the same signatures MulTiCA implements for those calls.
 */
using System;
using System.Runtime.InteropServices;

namespace RendaTia.MulTiCAVerify
{
    [Guid("2F98AB06-A940-4E03-ACD3-891969571805")]
    [ComVisible(true)]
    public interface IZTCA
    {
        /// <summary>
        /// Late-bound callers reach each member by its DispId, so changing an id changes the
        /// contract those callers depend on.
        /// </summary>
        [DispId(0)]
        String GetVersion();

        [DispId(1)]
        Int32 GetKeyCount();

        [DispId(2)]
        String EnumKeyInfo();

        [DispId(3)]
        String GetSerialNumber(String Index = "");

        [DispId(4)]
        String GetCert(Boolean IsSignCert, String Index = "");

        [DispId(5)]
        String Signature(String SignMsg, String Index = "", String PIN = "");

        [DispId(6)]
        Boolean Verify(String SignMsg, String SignVal, String Index = "");

        [DispId(7)]
        String SignatureFile(String SignFilePath, String Index = "", String PIN = "");

        [DispId(8)]
        Boolean VerifyFile(String SignFilePath, String SignVal, String Index = "");

        /// <summary>
        /// Ciphertext and Cipher are both outputs, and the boolean reports whether they are valid.
        /// </summary>
        [DispId(9)]
        Boolean Encrypt(String Plaintext, out String Ciphertext, out String Cipher, String Index = "", String PIN = "");

        [DispId(10)]
        Boolean Decrypt(out String Plaintext, String Ciphertext, String Cipher, String Index = "", String PIN = "");

        /// <summary>
        /// The cipher produced for the file comes back through the out parameter, while the
        /// encrypted data goes to CipherFilePath.
        /// </summary>
        [DispId(11)]
        Boolean EncryptFile(String PlainFilePath, String CipherFilePath, out String Cipher, String Index = "", String PIN = "");

        [DispId(12)]
        Boolean DecryptFile(String PlainFilePath, String CipherFilePath, String Cipher, String Index = "", String PIN = "");

        [DispId(13)]
        Boolean OnlineVerify(out String OutMsg, String Index = "", String PIN = "");

        /// <summary>
        /// RetryCount comes back through an out parameter alongside the boolean result.
        /// </summary>
        [DispId(14)]
        Boolean VerifyUserPIN(String UserPIN, out Int32 RetryCount, String Index = "");

        /// <summary>
        /// Unlike the other Index parameters, this one has no default, so callers must always pass
        /// it.
        /// </summary>
        [DispId(15)]
        String GetSeal(String Index);

        [DispId(16)]
        Boolean AssignClient(String ClientCode);

        [DispId(17)]
        String GetCertExtension(String OID, Boolean IsSignCert, Boolean MultiLine, String Index = ""); 
    }
}
