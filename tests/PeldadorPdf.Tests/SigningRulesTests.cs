/*
 * These tests check signing rules that need no card: which certificates count for signing, how
 * serials and names are normalized, the raw-signature helpers in CmsBuilder, the built-in
 * self-test, the argument checks of SignDigestAsync, and the card lock. Certificates here are
 * self-signed with one 1024-bit RSA pair made once for the class, because only their extensions
 * matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Peldador.Pdf.Signing;
using Xunit;

namespace Peldador.Pdf.Tests
{
    public class SigningRulesTests
    {
        private static readonly AsymmetricCipherKeyPair Keys = TestCertificates.RsaKeys(1024);

        private static byte[] Certificate(bool ca, int keyUsage, params KeyPurposeID[] purposes)
        {
            return TestCertificates.Make("CN=Kural", "CN=Kural", Keys.Public, Keys.Private, ca, keyUsage, purposes);
        }

        [Fact]
        public void IsSigningCertificateAcceptsOnlyEndEntitiesMeantForDocuments()
        {
            // A certificate with no KeyUsage, or with nonRepudiation, passes. digitalSignature
            // with serverAuth and emailProtection passes, but serverAuth with timeStamping fails.
            // A CA flag, key encipherment alone, or bytes that do not parse as a certificate also
            // fail.
            Assert.True(CardCertificate.IsSigningCertificate(Certificate(false, 0)));
            Assert.True(CardCertificate.IsSigningCertificate(Certificate(false, KeyUsage.NonRepudiation)));
            Assert.True(CardCertificate.IsSigningCertificate(Certificate(false, KeyUsage.DigitalSignature, KeyPurposeID.id_kp_serverAuth, KeyPurposeID.id_kp_emailProtection)));
            Assert.False(CardCertificate.IsSigningCertificate(Certificate(true, KeyUsage.DigitalSignature)));
            Assert.False(CardCertificate.IsSigningCertificate(Certificate(false, KeyUsage.KeyEncipherment)));
            Assert.False(CardCertificate.IsSigningCertificate(Certificate(false, KeyUsage.DigitalSignature, KeyPurposeID.id_kp_serverAuth, KeyPurposeID.id_kp_timeStamping)));
            Assert.False(CardCertificate.IsSigningCertificate(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void SerialsAndCommonNamesAreNormalized()
        {
            // Spaces and colons are removed, hex is upper-cased and leading zeros are dropped, but
            // an all-zero serial keeps one 0; a blank serial gives null.
            Assert.Equal("A1B", CardCertificate.NormalizeSerial("00 0a:1b"));
            Assert.Equal("0", CardCertificate.NormalizeSerial("000"));
            Assert.Null(CardCertificate.NormalizeSerial(" "));
            // With a CN component, its trimmed value is returned. Text without CN= comes back
            // whole and trimmed, even when it looks like a DN.
            Assert.Equal("Ornek", CardCertificate.CommonNameOf("C=TR, CN= Ornek "));
            Assert.Equal("Yalın ad", CardCertificate.CommonNameOf(" Yalın ad "));
            Assert.Equal("C=TR, O=Kurum", CardCertificate.CommonNameOf(" C=TR, O=Kurum"));
        }

        [Fact]
        public void RawSignatureHelpersCheckTheirInput()
        {
            // The 64 bytes are r and s, 32 bytes each. Read as unsigned DER integers, all-0xFF r
            // must come out positive (SignValue 1), and s must equal the unsigned value of the
            // second half.
            var raw = Enumerable.Repeat((byte)0xFF, 64).ToArray();
            var sequence = (Asn1Sequence)Asn1Object.FromByteArray(CmsBuilder.EcdsaRawToDer(raw));
            Assert.Equal(1, DerInteger.GetInstance(sequence[0]).Value.SignValue);
            Assert.Equal(new BigInteger(1, raw, 32, 32), DerInteger.GetInstance(sequence[1]).Value);
            // A 63-byte input is refused with BridgeException.
            Assert.Throws<BridgeException>(() => CmsBuilder.EcdsaRawToDer(new byte[63]));

            var hash = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            // The DigestInfo is the fixed SHA-256 prefix followed by the 32-byte hash. A 20-byte
            // hash throws ArgumentException.
            var info = CmsBuilder.RsaPkcs1DigestInfo(hash);
            Assert.Equal(CmsBuilder.Sha256DigestInfoPrefix.Concat(hash), info);
            Assert.Throws<ArgumentException>(() => CmsBuilder.RsaPkcs1DigestInfo(new byte[20]));
        }

        [Fact]
        public void SelfTestSignsWithBothKeysAndTheInspectorRefusesAnotherDigest()
        {
            // Run signs with both an RSA and an EC key and returns a result for each; the RSA
            // result also carries its CMS in base64.
            var result = SigningSelfTest.Run();
            var rsa = (Dictionary<string, object>)result["rsaPkcs1Raw"];
            Assert.Equal(true, rsa["ok"]);
            Assert.Equal(true, ((Dictionary<string, object>)result["ecdsaRaw"])["ok"]);

            // Checked against a digest other than the one signed, both the digest match and the
            // signature check fail, and Problem gives the reason.
            var report = CmsInspector.Inspect(Convert.FromBase64String((string)rsa["cmsB64"]), new byte[32]);
            Assert.False(report.DigestMatches || report.SignatureValid);
            Assert.StartsWith("İmza doğrulanamadı: ", report.Problem);
        }

        /// <summary>
        /// Each case breaks one rule: an unknown yontem, an id prefix other than windows:, a digest
        /// of the wrong length, an algorithm other than SHA-256, and a windows: id used with the
        /// kart method.
        /// </summary>
        [Theory]
        [InlineData("{\"certId\":\"windows:AB\",\"yontem\":\"baska\"}", "Geçersiz imza yöntemi: baska")]
        [InlineData("{\"certId\":\"usb:1\"}", "Geçersiz sertifika kimliği.")]
        [InlineData("{\"certId\":\"windows:AB\",\"digestB64\":\"AAAA\"}", "SHA-256 özeti 32 bayt olmalı.")]
        [InlineData("{\"certId\":\"windows:AB\",\"digestAlg\":\"SHA-1\"}", "Yalnız SHA-256 özeti imzalanabilir.")]
        [InlineData("{\"certId\":\"windows:AB\",\"yontem\":\"kart\"}", "Seçilen sertifika bu imza yöntemine ait değil.")]
        public async Task SignDigestRefusesRequestsItCannotSign(string args, string error)
        {
            var service = new SigningService(null);
            var refused = await Assert.ThrowsAsync<BridgeException>(() => service.SignDigestAsync(Json.ParseObject(args)));
            Assert.Equal(error, refused.Message);
        }

        [Fact]
        public async Task CardLockIsBusyWhileHeldAndFreeAfter()
        {
            // SelfTestAsync runs its own check on the lock, and the test asks only that it reports
            // ok.
            var result = await CardLock.SelfTestAsync();
            Assert.Equal(true, result["ok"]);
        }
    }
}
