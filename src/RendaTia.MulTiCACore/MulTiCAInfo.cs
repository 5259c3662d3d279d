/*
 * Describes one key by its index, holding its manufacturer, serial number and two certificates,
 * all parsed from a pipe-separated string. The delegate type passes a key index to event handlers.
 */
using System;

namespace RendaTia.MulTiCACore {
    public struct MulTiCAInfo {
        public readonly string Index;
        public readonly string Manufacturer;
        public readonly string SerialNumber;
        public readonly CertInfo SigningCertificate;
        public readonly CertInfo EncryptionCertificate;
        public MulTiCAInfo(string KeyIndex, string KeyInfoData) {
            Index = KeyIndex;
            // KeyInfoData needs at least four '|' parts: manufacturer, serial number, signing
            // certificate and encryption certificate, the last two in base64. Fewer parts throw
            // IndexOutOfRangeException.
            string[] KeyInfo = KeyInfoData.Split('|');
            Manufacturer = KeyInfo[0];
            SerialNumber = KeyInfo[1];
            SigningCertificate = new CertInfo(KeyInfo[2]);
            EncryptionCertificate = new CertInfo(KeyInfo[3]);
        }
        /// <summary>
        /// Gives the serial number in brackets followed by the signing certificate's subject CN, so
        /// serial 0A1 and CN Test give "[0A1] Test".
        /// </summary>
        public override string ToString() {
            return "[" + SerialNumber + "] " + SigningCertificate.Subject.CN;
        }
    }
    public delegate void MulTiCAEventHandler(string KeyIndex);
}
