/*
 * Parses a base64-encoded certificate through X509Certificate2 into readonly fields, and splits
 * its subject and issuer distinguished names into their CN, O, OU, L, S and C parts. The CertInfo
 * constructor builds the two CertDetailsInfo values. After that, CertInfo keeps the raw bytes for
 * ToString and SaveFile, and keeps the parsed certificate for extension lookups.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RendaTia.MulTiCACore {
    /// <summary>
    /// Holds a distinguished name string and the parts picked from it. A part that is not present
    /// stays an empty string, and ToString gives back the string exactly as it was passed in.
    /// </summary>
    public struct CertDetailsInfo {
        private string _OwnerInfo;
        public CertDetailsInfo(string OwnerInfo) {
            _OwnerInfo = OwnerInfo;
            CN = "";
            O = "";
            OU = "";
            L = "";
            S = "";
            C = "";
            // Commas inside a quoted value do not split it, and the value's quotes are dropped; a
            // repeated key such as two OU parts keeps only the last one.
            foreach (string key in Regex.Split(_OwnerInfo, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)").Select(Part => Regex.Replace(Part, "=\\s*\"(.*)\"\\s*$", "=$1"))) {
                // Each part is matched by its trimmed prefix, and the prefix length is then cut
                // off, so " CN=Test" gives CN "Test"; parts with any other key are ignored.
                if (key.Trim().StartsWith("CN=")) {
                    CN = key.Trim().Substring(3);
                } else if (key.Trim().StartsWith("OU=")) {
                    OU = key.Trim().Substring(3);
                } else if (key.Trim().StartsWith("O=")) {
                    O = key.Trim().Substring(2);
                } else if (key.Trim().StartsWith("L=")) {
                    L = key.Trim().Substring(2);
                } else if (key.Trim().StartsWith("S=")) {
                    S = key.Trim().Substring(2);
                } else if (key.Trim().StartsWith("C=")) {
                    C = key.Trim().Substring(2);
                }
            }
        }
        public readonly string CN;
        public readonly string O;
        public readonly string OU;
        public readonly string L;
        public readonly string S;
        public readonly string C;
        public override string ToString() {
            return _OwnerInfo;
        }
    }
    public struct CertInfo {
        private byte[] _Cert;
        private X509Certificate2 _X509;
        /// <summary>
        /// Cert must be base64 text of an encoded certificate. Convert throws FormatException on
        /// bad base64, and the X509Certificate2 constructor throws on bytes it cannot read.
        /// </summary>
        public CertInfo(string Cert) {
            _Cert = Convert.FromBase64String(Cert);
            _X509 = new X509Certificate2(_Cert);
            Subject = new CertDetailsInfo(_X509.Subject);
            Issuer = new CertDetailsInfo(_X509.Issuer);
            Version = _X509.Version.ToString();
            NotBefore = _X509.NotBefore;
            NotAfter = _X509.NotAfter;
            SerialNumber = _X509.SerialNumber;
        }
        public readonly CertDetailsInfo Subject;
        public readonly CertDetailsInfo Issuer;
        public readonly string Version;
        public readonly DateTime NotBefore;
        public readonly DateTime NotAfter;
        public readonly string SerialNumber;
        public override string ToString() {
            return Convert.ToBase64String(_Cert);
        }
        /// <summary>
        /// GetTempFileName creates an empty file and returns its path, so OpenOrCreate opens that
        /// file and the raw certificate bytes are written into it. The caller gets the path and is
        /// left to delete the file.
        /// </summary>
        public string SaveFile() {
            string Result = Path.GetTempFileName();
            using (FileStream ms = new FileStream(Result, FileMode.OpenOrCreate)) {
                ms.Write(_Cert, 0, _Cert.Length);
                ms.Flush();
            }
            return Result;
        }
        /// <summary>
        /// Looks up the extension by its OID string and returns an empty string when the
        /// certificate has no such extension; otherwise it returns the extension's multi-line
        /// readable text.
        /// </summary>
        public string GetExtension(string oid) {
            if (_X509.Extensions[oid] == null) {
                return "";
            }
            return _X509.Extensions[oid].Format(true);
        }
    }
}
