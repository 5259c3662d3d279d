/*
 * Tests the MulTiCA COM server end to end against two prepared keys: key listing and key info,
 * insert and remove events, PIN checks and changes, signing, encryption, seal reading, and the
 * values returned for an index that names no key. xUnit builds a new instance for each test, so
 * each test gets its own MulTiCA object, connected in the constructor. The key folders are shared
 * by every test and are never reset between them. Tests that change a key's PIN or seal folder put
 * it back in a finally block so later tests still find the original state.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RendaTia.MulTiCACore;
using Xunit;
using ComMulTiCA = RendaTia.MulTiCAComSrv.MulTiCA;

namespace Security.Tests
{
    /// <summary>
    /// The COM server's MulTiCA as a COM client sees it, over KeyManger, the key classes and the SKF key stand-in.
    /// </summary>
    public class ComServerTests
    {
        private const string PIN = KeyFolders.PIN;
        private readonly ComMulTiCA CA = new ComMulTiCA();

        /// <summary>
        /// Runs once per test. Init runs the KeyFolders static constructor, so both key folders
        /// exist before ConnectComSrv looks for keys.
        /// </summary>
        public ComServerTests()
        {
            KeyFolders.Init();
            CA.ConnectComSrv("RendaTia.MulTiCATools");
        }

        [Fact]
        public void KeyListAndKeyInfo()
        {
            // GetInsertKeyIndexs joins the indexes with '|'. Sorting makes the check independent
            // of discovery order, and it expects exactly the two fixed keys; a key made by the
            // event test must already be gone.
            Assert.Equal(new[] { KeyFolders.FeiTian, KeyFolders.HaiKey }, CA.GetInsertKeyIndexs().Split('|').OrderBy(Index => Index));
            // The key info string goes into MulTiCAInfo, whose form CoreTests checks as
            // manufacturer|serial|signing cert|encryption cert. Here the serial is expected to
            // equal the index.
            MulTiCAInfo Info = new MulTiCAInfo(KeyFolders.HaiKey, CA.GetKeyInfo(KeyFolders.HaiKey));
            Assert.Equal(KeyFolders.HaiKey, Info.SerialNumber);
            Assert.Equal("李四", Info.SigningCertificate.Subject.CN);
            Assert.Equal(KeyFolders.Issuer, Info.SigningCertificate.Issuer.CN);
            // Certificate ToString is expected to give the base64 of the .crt file the key folder
            // was built from, which KeyFolders.Cert reads.
            Assert.Equal(KeyFolders.Cert("HK20045", "KEYB", "sign.crt"), Info.SigningCertificate.ToString());
            Assert.Equal(KeyFolders.Cert("HK20045", "KEYB", "enc.crt"), Info.EncryptionCertificate.ToString());
        }

        [Theory]
        [InlineData("eSecuKeyK2", "ESSN0003")]
        [InlineData("LMGM3000", "LMSN0004")]
        public void AKeyMadeWhileRunningComesAndGoesByItsEvents(string Type, string Serial)
        {
            // The events may be raised on another thread. Blocking collections hand each index to
            // the test thread, and TryTake waits for it with a timeout.
            BlockingCollection<string> Inserted = new BlockingCollection<string>(), Removed = new BlockingCollection<string>();
            CA.InsertEvent += Inserted.Add;
            CA.RemoveEvent += Removed.Add;
            try
            {
                // The key is made after both handlers are attached, so its insert event cannot be
                // missed. KEYC is a third device name, distinct from the two fixed keys.
                KeyFolders.Make(Type, "KEYC", Serial, "王五");
                // Waits up to 10 seconds for the server to notice the new folder and report its
                // serial as the index.
                Assert.True(Inserted.TryTake(out string Index, 10000));
                Assert.Equal(Serial, Index);
                Assert.Contains(Serial, CA.GetInsertKeyIndexs());
                // Signs and verifies with the new key, which shows it works like the fixed ones
                // once its insert event has been raised.
                Assert.True(CA.Verify(Serial, "合同正文", CA.Signature(Serial, PIN, "合同正文")));
                // Deleting the whole device folder is what removes the key; the remove event must
                // then carry the same serial.
                Directory.Delete(KeyFolders.Folder(Type, "KEYC"), true);
                Assert.True(Removed.TryTake(out Index, 10000));
                Assert.Equal(Serial, Index);
                Assert.DoesNotContain(Serial, CA.GetInsertKeyIndexs());
            }
            finally
            {
                // Disconnects in finally, so a failed wait still releases this instance's
                // connection.
                CA.DisConnectComSrv();
            }
        }

        [Fact]
        public void VerifyUserPINCountsTheRetriesLeft()
        {
            // A wrong PIN returns false and is expected to report 5 retries left.
            Assert.False(CA.VerifyUserPIN(KeyFolders.FeiTian, "000000", out int RetryCount));
            Assert.Equal(5, RetryCount);
            Assert.True(CA.VerifyUserPIN(KeyFolders.FeiTian, PIN, out RetryCount));
            // After the correct PIN the count is expected back at 6, so success restores the full
            // count.
            Assert.Equal(6, RetryCount);
        }

        [Fact]
        public void ChangeUserPINThenVerifyWithTheNewOne()
        {
            // With the wrong old PIN nothing changes, and the old PIN must still work on the next
            // line.
            Assert.False(CA.ChangeUserPIN(KeyFolders.HaiKey, "000000", "87654321", out int RetryCount));
            Assert.True(CA.ChangeUserPIN(KeyFolders.HaiKey, PIN, "87654321", out RetryCount));
            try
            {
                Assert.True(CA.VerifyUserPIN(KeyFolders.HaiKey, "87654321", out RetryCount));
                Assert.False(CA.VerifyUserPIN(KeyFolders.HaiKey, PIN, out RetryCount));
            }
            finally
            {
                // Puts the shared PIN back even if an assertion above failed, since other tests
                // sign with PIN on this key.
                Assert.True(CA.ChangeUserPIN(KeyFolders.HaiKey, "87654321", PIN, out RetryCount));
            }
        }

        [Fact]
        public void SignThenVerify()
        {
            string SignVal = CA.Signature(KeyFolders.FeiTian, PIN, "合同正文");
            // The base64 signature is expected to decode to exactly 128 bytes.
            Assert.Equal(128, Convert.FromBase64String(SignVal).Length);
            Assert.True(CA.Verify(KeyFolders.FeiTian, "合同正文", SignVal));
            Assert.False(CA.Verify(KeyFolders.FeiTian, "合同正文!", SignVal));
            // The signature made with one key must not verify under the other key's index.
            Assert.False(CA.Verify(KeyFolders.HaiKey, "合同正文", SignVal));
            // A wrong PIN makes Signature return an empty string rather than throw.
            Assert.Equal("", CA.Signature(KeyFolders.FeiTian, "000000", "合同正文"));
        }

        [Fact]
        public void SignAndVerifyAFile()
        {
            string File1 = Path.GetTempFileName();
            // The byte cast wraps, so the 10000-byte file holds 0..255 repeated.
            File.WriteAllBytes(File1, Enumerable.Range(0, 10000).Select(Index => (byte)Index).ToArray());
            string SignVal = CA.SignatureFile(KeyFolders.HaiKey, PIN, File1);
            Assert.True(CA.VerifyFile(KeyFolders.HaiKey, File1, SignVal));
            // Appending one character to the signed file must make the old signature fail.
            File.AppendAllText(File1, "x");
            Assert.False(CA.VerifyFile(KeyFolders.HaiKey, File1, SignVal));
        }

        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            // Encrypt returns both a ciphertext and a second Cipher value, and Decrypt needs both.
            Assert.True(CA.Encrypt(KeyFolders.FeiTian, PIN, "机密文本 secret", out string Ciphertext, out string Cipher));
            Assert.True(CA.Decrypt(KeyFolders.FeiTian, PIN, Ciphertext, Cipher, out string Plaintext));
            Assert.Equal("机密文本 secret", Plaintext);
            // The other key's index must fail to decrypt.
            Assert.False(CA.Decrypt(KeyFolders.HaiKey, PIN, Ciphertext, Cipher, out Plaintext));
        }

        [Fact]
        public void EncryptAndDecryptAFileGivesTheSameBytes()
        {
            string Plain = Path.GetTempFileName(), Encrypted = Path.GetTempFileName(), Decrypted = Path.GetTempFileName();
            byte[] Bytes = new byte[9001];
            // A fixed seed gives the same 9001 pseudo-random bytes on every run.
            new Random(1).NextBytes(Bytes);
            File.WriteAllBytes(Plain, Bytes);
            Assert.True(CA.EncryptFile(KeyFolders.HaiKey, PIN, Plain, Encrypted, out string Cipher));
            // Only the first 9001 bytes of the encrypted file are compared, so the output may be
            // longer than the input.
            Assert.NotEqual(Bytes, File.ReadAllBytes(Encrypted).Take(Bytes.Length));
            // DecryptFile takes the output path before the encrypted input, the reverse of
            // EncryptFile's order.
            Assert.True(CA.DecryptFile(KeyFolders.HaiKey, PIN, Decrypted, Encrypted, Cipher));
            Assert.Equal(Bytes, File.ReadAllBytes(Decrypted));
        }

        [Theory]
        [InlineData(KeyFolders.FeiTian, "FT3000GM", "KEYA", "张三")]
        [InlineData(KeyFolders.HaiKey, "HK20045", "KEYB", "李四")]
        public void SealsThroughReadStampAndReadStampEx(string Index, string Type, string Device, string Owner)
        {
            // GetSeal returns XML whose root holds Seal elements. Single requires exactly one seal
            // on each fixed key.
            XElement Seal = XDocument.Parse(CA.GetSeal(Index)).Root.Elements("Seal").Single();
            Assert.Equal(Owner + "的印章", (string)Seal.Element("Name"));
            Assert.Equal(Owner, (string)Seal.Element("OwnerName"));
            // The element names are read as they stand, including Heigth; type 1 and 160 by 160
            // are the expected values.
            Assert.Equal(new[] { "1", "160", "160" }, new[] { "Type", "Width", "Heigth" }.Select(Name => (string)Seal.Element(Name)));
            // The seal's Data is expected to be the base64 of the key's seals/0.pic.
            Assert.Equal(KeyFolders.Cert(Type, Device, "seals/0.pic"), (string)Seal.Element("Data"));
        }

        [Fact]
        public void ReadStampExReadsEverySealWhenAPictureIsSmallerThanTheSealRecord()
        {
            string Seals = Path.Combine(KeyFolders.Folder("HK20045", "KEYB"), "seals");
            // Moves the real seals folder aside so this test can write its own seals and restore
            // the original afterwards.
            Directory.Move(Seals, Seals + ".saved");
            try
            {
                Directory.CreateDirectory(Seals);
                foreach (string Name in new[] { "0", "1" })
                {
                    // Each seal gets a five-line info file with a 40 by 40 size. Its 100-byte
                    // picture is the smaller-than-record case this test is about.
                    File.WriteAllText(Path.Combine(Seals, Name + ".info"), "印章" + Name + "\n李四\n1\n40\n40\n");
                    File.WriteAllBytes(Path.Combine(Seals, Name + ".pic"), new byte[100]);
                }
                // Both seals must come back, in file order, as 印章0 then 印章1.
                Assert.Equal(new[] { "印章0", "印章1" }, XDocument.Parse(CA.GetSeal(KeyFolders.HaiKey)).Root.Elements("Seal").Select(Seal => (string)Seal.Element("Name")));
            }
            finally
            {
                Directory.Delete(Seals, true);
                // Deletes the test seals and moves the saved folder back, so the seal theory above
                // still finds its picture.
                Directory.Move(Seals + ".saved", Seals);
            }
        }

        [Fact]
        public void AnUnknownIndexGetsTheFailureValues()
        {
            // Each call shape has its own failure value: null key info, false, an empty signature,
            // false, and an empty seal string.
            Assert.Null(CA.GetKeyInfo("NOSUCHKEY"));
            Assert.False(CA.VerifyUserPIN("NOSUCHKEY", PIN, out int RetryCount));
            Assert.Equal("", CA.Signature("NOSUCHKEY", PIN, "x"));
            Assert.False(CA.Encrypt("NOSUCHKEY", PIN, "x", out string Ciphertext, out string Cipher));
            Assert.Equal("", CA.GetSeal("NOSUCHKEY"));
        }
    }
}
