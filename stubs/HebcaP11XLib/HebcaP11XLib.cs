// Stand-in for the CA vendor's certificate COM library (HebcaP11XLib): the classes and
// members P11Helper calls. The vendor's licence cannot be had here and the placeholder
// licence the program sets is never accepted, so every device call throws the COMException
// the library raises for a refused licence. No licence key is made or accepted.
using System;
using System.Runtime.InteropServices;

namespace HebcaP11XLib
{
    public enum SignAlg
    {
        SGD_SM3_SM2 = 0x00020201
    }

    public interface Device
    {
        string SN { get; }
    }

    public interface Cert
    {
        bool Logined { get; }
        bool IsSM2Cert { get; }
        string GetCertB64();
        void UILogin();
        string SignB64(string ToSign, SignAlg Alg);
    }

    public interface Util
    {
        string GetMultiCaSealinfo(string SN);
        string GetToSignbyHash(string Hash, string SignValueb64);
        string EncodeSignaturebyToSign(string ToSign, string CertB64, string Signatureb64);
    }

    public class CertMgrClass : Util
    {
        private const int E_LICENCE = unchecked((int)0x80070005);

        public string Licence { get; set; }

        public Util Util => this;

        private static COMException Refused() => new COMException("许可证未被接受(licence not accepted)", E_LICENCE);

        public void ReloadDevice() => throw Refused();
        public int GetDeviceCount() => throw Refused();
        public Device GetDevice(int Index) => throw Refused();
        public int GetSignCertCount() => throw Refused();
        public Cert GetSignCert(int Index) => throw Refused();
        public string GetMultiCaSealinfo(string SN) => throw Refused();
        public string GetToSignbyHash(string Hash, string SignValueb64) => throw Refused();
        public string EncodeSignaturebyToSign(string ToSign, string CertB64, string Signatureb64) => throw Refused();
    }
}
