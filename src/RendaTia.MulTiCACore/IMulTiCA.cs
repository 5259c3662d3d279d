/*
 * Declares the operations a key-access component offers: counting and listing keys as XML or JSON,
 * reading a serial number, certificate or seal, signing and verifying text or files, encrypting
 * and decrypting text or files, and checking a PIN. Each of these is selected by an Index string.
 * A second interface only hands out an implementation.
 */
namespace RendaTia.MulTiCACore
{
    public interface IMulTiCA
    {
        int GetKeyCount();

        string EnumKeyToXML();

        string EnumKeyToJSON();

        string GetSerialNumber(string Index);

        string GetCert(bool IsSignCert, string Index);

        string Signature(string SignMsg, string Index, string PIN);

        bool Verify(string SignMsg, string SignVal, string Index);

        string SignatureFile(string SignFilePath, string Index, string PIN);

        bool VerifyFile(string SignFilePath, string SignVal, string Index);

        /// <summary>
        /// Success is the bool result, and the produced strings come back through out parameters,
        /// so callers should check the result before using them.
        /// </summary>
        bool Encrypt(string Plaintext, out string Ciphertext, out string Cipher, string Index, string PIN);

        bool Decrypt(out string Plaintext, string Ciphertext, string Cipher, string Index, string PIN);

        bool EncryptFile(string PlainFilePath, string CipherFilePath, out string Cipher, string Index, string PIN);

        bool DecryptFile(string PlainFilePath, string CipherFilePath, string Cipher, string Index, string PIN);

        bool OnlineVerify(out string OutMsg, string Index, string PIN);

        bool VerifyUserPIN(string UserPIN, out int RetryCount, string Index);

        string GetSeal(string Index);
    }

    public interface IProvideMulTiCA
    {
        IMulTiCA GetMulTiCA();
    }
}
