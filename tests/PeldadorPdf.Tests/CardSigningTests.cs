/*
 * These tests run card signing against a SoftHSM2 token that the SoftHsmToken fixture builds once
 * for the class. Its constructor sets the environment variables that the PKCS#11 code reads, so
 * the tests themselves configure nothing. Listing goes through SigningService, while lookup and
 * signing call Pkcs11Card directly, and every signature is checked with CmsInspector. Certificate
 * ids always come from a fresh card scan through IdOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Net.Pkcs11Interop.Common;
using Peldador.Pdf.Signing;
using Xunit;

namespace Peldador.Pdf.Tests
{
    public class CardSigningTests : IClassFixture<SoftHsmToken>
    {
        /// <summary>
        /// This is kept only to compare the returned chain against the fixture's CA certificate
        /// bytes.
        /// </summary>
        private readonly SoftHsmToken token;

        public CardSigningTests(SoftHsmToken token)
        {
            this.token = token;
        }

        /// <summary>
        /// Single throws if the scan finds no certificate, or more than one, with this common name,
        /// so a duplicate name on the token fails here.
        /// </summary>
        private static string IdOf(string commonName)
        {
            return Pkcs11Card.Scan().Certificates.Single(c => c.CommonName == commonName).Id;
        }

        [Fact]
        public async Task ListsTheTokensSigningCertificatesWithTheCaAsTheirChain()
        {
            var service = new SigningService(null);
            var list = (Dictionary<string, object>)await service.ListAsync(new Dictionary<string, object> { { "yontem", "pkcs11" } });

            var names = ((List<object>)list["certs"]).Cast<Dictionary<string, object>>().Select(c => (string)c["commonName"]);
            // The names are sorted because the test does not rely on scan order; "PELDADOR TEST
            // EC" sorts before "PELDADOR TEST RSA". The CA certificate stored on the card under id
            // 99 is not in the list, so only the two signing certificates count.
            Assert.Equal(new[] { SoftHsmToken.EcName, SoftHsmToken.RsaName }, names.OrderBy(n => n));
            var pkcs11 = Json.Obj(Json.Obj(list, "kaynaklar"), "pkcs11");
            Assert.True(Json.Bool(pkcs11, "ok"));
            var module = ((List<Dictionary<string, object>>)pkcs11["moduller"]).Single();
            Assert.True(Json.Bool(module, "ok"), Json.Serialize(module));
            // Exactly one token is expected in the single module that PELDADOR_PDF_PKCS11 names.
            Assert.Equal(1, module["tokens"]);

            var info = (Dictionary<string, object>)await service.SignerInfoAsync(new Dictionary<string, object> { { "certId", IdOf(SoftHsmToken.RsaName) } });
            var chain = ((List<object>)info["chainB64"]).Cast<string>().Select(Convert.FromBase64String).ToList();
            Assert.Contains(chain, c => c.SequenceEqual(token.CaDer));
            var certificate = Convert.FromBase64String((string)info["certB64"]);
            // The estimate is the certificate size, plus every chain certificate, plus 2048. For
            // example, a 900-byte certificate whose chain is one 800-byte CA gives 3748.
            Assert.Equal(certificate.Length + chain.Sum(c => c.Length) + 2048, info["estimatedCmsBytes"]);
        }

        [Theory]
        [InlineData(SoftHsmToken.RsaName)]
        [InlineData(SoftHsmToken.EcName)]
        public void SignsADigestIntoACmsThatVerifies(string commonName)
        {
            // Only the digest is signed, so the CMS is detached and Inspect needs the same digest
            // to check against.
            var digest = CmsBuilder.Sha256(Encoding.UTF8.GetBytes("belge"));
            var target = Pkcs11Card.Locate(IdOf(commonName));

            var cms = Pkcs11Card.SignDetachedCms(target, Encoding.UTF8.GetBytes(SoftHsmToken.Pin), digest, target.Certificate.ChainDer);

            var report = CmsInspector.Inspect(cms, digest);
            Assert.Null(report.Problem);
            Assert.True(report.SignatureValid && report.DigestMatches && report.Detached);
            Assert.Equal(commonName, report.SignerCommonName);
            // The two certificates are the signer's and the test CA passed in as ChainDer.
            Assert.Equal(2, report.CertificateCount);
        }

        [Fact]
        public void RefusesAWrongPinAndACertificateIdOfAnotherForm()
        {
            var target = Pkcs11Card.Locate(IdOf(SoftHsmToken.RsaName));
            var wrongPin = Assert.ThrowsAny<Pkcs11Exception>(() =>
                Pkcs11Card.SignDetachedCms(target, Encoding.UTF8.GetBytes("000000"), new byte[32], null));
            Assert.StartsWith("PIN hatalı", Pkcs11Card.Describe(wrongPin));

            // This module-and-serial shape is refused with the same message that SignDigestAsync
            // gives for an unknown id prefix.
            var otherForm = Assert.Throws<BridgeException>(() => Pkcs11Card.Locate("pkcs11:libsofthsm2.so:" + target.TokenSerial));
            Assert.Equal("Geçersiz sertifika kimliği.", otherForm.Message);
        }
    }
}
