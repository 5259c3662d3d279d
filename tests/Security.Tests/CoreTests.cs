/*
 * Tests the core parsers and helpers directly, without the COM server. These are certificate
 * subject lines, the '|'-separated key info form read by MulTiCAInfo, and random string
 * generation. The constructor still runs KeyFolders.Init because the key info test reads real
 * certificate files from the key folders.
 */
using System;
using System.Linq;
using RendaTia.MulTiCACore;
using Xunit;

namespace Security.Tests
{
    public class CoreTests
    {
        public CoreTests() { KeyFolders.Init(); }

        [Fact]
        public void CertDetailsInfoReadsEachFieldOfASubjectLine()
        {
            // A subject line of comma-separated NAME=value pairs. Each of the six names maps to
            // the property of the same name.
            CertDetailsInfo Info = new CertDetailsInfo("CN=张三, OU=研发部, O=筑通, L=西安, S=陕西, C=CN");
            Assert.Equal(new[] { "张三", "研发部", "筑通", "西安", "陕西", "CN" }, new[] { Info.CN, Info.OU, Info.O, Info.L, Info.S, Info.C });
            // A subject with no CN gives an empty string, not null.
            Assert.Equal("", new CertDetailsInfo("E=a@b.c").CN);
        }

        [Fact]
        public void MulTiCAInfoParsesTheKeyInfoForm()
        {
            string Sign = KeyFolders.Cert("FT3000GM", "KEYA", "sign.crt"), Enc = KeyFolders.Cert("FT3000GM", "KEYA", "enc.crt");
            // The four '|' fields are manufacturer, serial, signing certificate and encryption
            // certificate, the last two as base64.
            MulTiCAInfo Info = new MulTiCAInfo("IDX", "FT3000GM|" + KeyFolders.FeiTian + "|" + Sign + "|" + Enc);
            Assert.Equal("FT3000GM", Info.Manufacturer);
            Assert.Equal("张三", Info.SigningCertificate.Subject.CN);
            Assert.Equal(KeyFolders.Issuer, Info.EncryptionCertificate.Issuer.CN);
            Assert.Equal(Sign, Info.SigningCertificate.ToString());
            Assert.True(Info.SigningCertificate.NotAfter > DateTime.Now);
            // ToString uses the serial from the form, not the index passed first, followed by the
            // signing certificate's CN.
            Assert.Equal("[" + KeyFolders.FeiTian + "] 张三", Info.ToString());
        }

        [Fact]
        public void MulTiCAInfoRefusesShortOrNonBase64Forms()
        {
            // Two fields are too few and fail with IndexOutOfRangeException; a bad base64 field
            // fails with FormatException.
            Assert.Throws<IndexOutOfRangeException>(() => new MulTiCAInfo("IDX", "M|SN"));
            Assert.Throws<FormatException>(() => new MulTiCAInfo("IDX", "M|SN|not base64!|x"));
        }

        [Fact]
        public void GetRandomStringGivesPrintableCharactersOfTheLength()
        {
            string Text = Utils.GetRandomString(200);
            Assert.Equal(200, Text.Length);
            // Every character must lie between '!' and '~', the printable ASCII range without
            // space.
            Assert.All(Text, Char => Assert.InRange(Char, '!', '~'));
            // More than 20 distinct characters out of 200 is a loose check that the output is not
            // constant or narrow.
            Assert.True(Text.Distinct().Count() > 20);
            Assert.Equal("", Utils.GetRandomString(0));
        }
    }
}
