/*
 * Runs the detached-CMS path used for card signing, but with keys generated in memory, and checks
 * the result. Run hashes a fixed text and calls RunOne twice: once with an RSA leaf key and once
 * with an EC P-256 leaf key. Each run creates a throwaway RSA root and a leaf certificate issued
 * by it. The callback given to CmsBuilder returns raw signatures in the same shape SignRaw gets
 * from a card, and CmsInspector then checks the CMS against the digest.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace Peldador.Pdf.Signing
{
    /// <summary>The built-in signer is tested within the application. Test keys, a test certificate and a test chain are generated; the raw signature works the same way as on a card, but the key is in memory. <c>__imzaOzTesti</c> test command.</summary>
    internal static class SigningSelfTest
    {
        public const string TestContent = "PELDADOR PDF imza testi";

        public static Dictionary<string, object> Run()
        {
            // The SHA-256 of the fixed text's UTF-8 bytes is the content digest for both runs.
            byte[] digest = CmsBuilder.Sha256(Encoding.UTF8.GetBytes(TestContent));
            return new Dictionary<string, object>
            {
                { "content", TestContent },
                { "rsaPkcs1Raw", RunOne(digest, false) },
                { "ecdsaRaw", RunOne(digest, true) }
            };
        }

        private static Dictionary<string, object> RunOne(byte[] digest, bool ec)
        {
            var report = new Dictionary<string, object>();
            try
            {
                var random = new SecureRandom();
                AsymmetricCipherKeyPair caKeys = RsaKeys(random);
                // The root is self-signed with its own RSA key, and it is RSA in both runs because
                // Certificate always signs with SHA256WITHRSA.
                X509Certificate ca = Certificate("CN=PELDADOR PDF TEST KOK, C=TR", "CN=PELDADOR PDF TEST KOK, C=TR", caKeys.Public, caKeys.Private, true, random);
                // Only the leaf key differs between the two runs.
                AsymmetricCipherKeyPair keys = ec ? EcKeys(random) : RsaKeys(random);
                X509Certificate certificate = Certificate(
                    "CN=PELDADOR PDF TEST " + (ec ? "EC" : "RSA") + ", SERIALNUMBER=12345678950, C=TR",
                    "CN=PELDADOR PDF TEST KOK, C=TR", keys.Public, caKeys.Private, false, random);

                byte[] cms = CmsBuilder.BuildDetached(certificate.GetEncoded(), new List<byte[]> { ca.GetEncoded() }, digest,
                    delegate (byte[] toBeSigned)
                    {
                        // Hashing inside the callback matches SignRaw, which hashes the
                        // to-be-signed bytes before the card signs the digest.
                        byte[] messageDigest = CmsBuilder.Sha256(toBeSigned);
                        if (!ec)
                        {
                            // PKCS#1 v1.5 padding over a DigestInfo, the same input CKM_RSA_PKCS
                            // receives on a card.
                            var cipher = new Pkcs1Encoding(new RsaBlindedEngine());
                            cipher.Init(true, keys.Private);
                            byte[] block = CmsBuilder.RsaPkcs1DigestInfo(messageDigest);
                            return new RawSignature { Value = cipher.ProcessBlock(block, 0, block.Length), Algorithm = CmsBuilder.RsaAlgorithm };
                        }
                        var signer = new ECDsaSigner();
                        signer.Init(true, keys.Private);
                        BigInteger[] rs = signer.GenerateSignature(messageDigest);
                        // r and s are left-padded to 32 bytes each, the P-256 size, giving the
                        // 64-byte r||s layout that CKM_ECDSA returns.
                        byte[] raw = Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
                        return new RawSignature { Value = CmsBuilder.EcdsaRawToDer(raw), Algorithm = CmsBuilder.EcdsaSha256Algorithm };
                    });

                CmsInspector.Report check = CmsInspector.Inspect(cms, digest);
                // ok requires a detached CMS with no problem, a matching digest and a valid
                // signature. It also needs contentType, messageDigest and signingCertificateV2, no
                // signingTime, and exactly two certificates: the leaf and the root.
                report["ok"] = check.Problem == null && check.Detached && check.DigestMatches && check.SignatureValid
                    && !check.SignedAttributes.Contains("signingTime")
                    && check.MissingOf("contentType", "messageDigest", "signingCertificateV2").Count == 0
                    && check.CertificateCount == 2;
                report["signedAttributes"] = check.SignedAttributes;
                report["certificateCount"] = check.CertificateCount;
                report["detached"] = check.Detached;
                report["digestMatches"] = check.DigestMatches;
                report["signatureValid"] = check.SignatureValid;
                report["problem"] = check.Problem;
                // The whole CMS is also returned, base64-encoded, beside the individual checks.
                report["cmsB64"] = Convert.ToBase64String(cms);
            }
            catch (Exception ex)
            {
                report["ok"] = false;
                // Any exception fails the run, and its full text, including the stack trace,
                // becomes the problem.
                report["problem"] = ex.ToString();
            }
            return report;
        }

        private static AsymmetricCipherKeyPair RsaKeys(SecureRandom random)
        {
            var generator = new RsaKeyPairGenerator();
            // 2048-bit RSA is used for the root and for the RSA leaf.
            generator.Init(new KeyGenerationParameters(random, 2048));
            return generator.GenerateKeyPair();
        }

        private static AsymmetricCipherKeyPair EcKeys(SecureRandom random)
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, random));
            return generator.GenerateKeyPair();
        }

        private static X509Certificate Certificate(string subject, string issuer, AsymmetricKeyParameter publicKey, AsymmetricKeyParameter issuerKey, bool ca, SecureRandom random)
        {
            var generator = new X509V3CertificateGenerator();
            // Random serial number between 1 and long.MaxValue.
            generator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random));
            generator.SetIssuerDN(new X509Name(issuer));
            generator.SetSubjectDN(new X509Name(subject));
            // Valid from one day before to two days after generation, so the certificates are
            // current while the test runs.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(2));
            generator.SetPublicKey(publicKey);
            // Both extensions are critical. The root gets cA=true with keyCertSign and cRLSign;
            // the leaf gets cA=false with digitalSignature and nonRepudiation.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(ca ? KeyUsage.KeyCertSign | KeyUsage.CrlSign : KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            // Signed with the issuer's key, which must be RSA for SHA256WITHRSA.
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey, random));
        }
    }
}
