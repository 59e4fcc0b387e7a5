/*
 * Makes RSA key pairs and X.509 v3 certificates with BouncyCastle for the tests, sharing one
 * SecureRandom. Make always signs with SHA-256 with RSA using issuerKey, so the issuer key must be
 * RSA even when the subject key is EC, as it is for the card keys in SoftHsmToken.
 */
using System;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Peldador.Pdf.Tests
{
    // Testlerin sertifikaları: RSA anahtarla imzalanmış X.509; keyUsage 0 uzantıyı dışarıda bırakır.
    internal static class TestCertificates
    {
        public static readonly SecureRandom Random = new SecureRandom();

        public static AsymmetricCipherKeyPair RsaKeys(int bits)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, bits));
            return generator.GenerateKeyPair();
        }

        public static byte[] Make(string subject, string issuer, AsymmetricKeyParameter publicKey, AsymmetricKeyParameter issuerKey,
            bool ca, int keyUsage, params KeyPurposeID[] purposes)
        {
            var generator = new X509V3CertificateGenerator();
            // Masking with int.MaxValue clears the sign bit and adding one keeps the serial at 1
            // or more. For example, a draw of -5 masks to 2147483643 and becomes 2147483644.
            generator.SetSerialNumber(BigInteger.ValueOf(Random.NextInt() & int.MaxValue).Add(BigInteger.One));
            generator.SetIssuerDN(new X509Name(issuer));
            generator.SetSubjectDN(new X509Name(subject));
            // The validity starts a day back so a small clock difference cannot make the
            // certificate not yet valid, and it ends 30 days ahead.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(publicKey);
            // BasicConstraints is always present and critical, so a non-CA certificate states that
            // explicitly.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            if (keyUsage != 0) generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(keyUsage));
            // Extended key usage is added as non-critical, and only when purposes are given.
            if (purposes.Length > 0) generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(purposes));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey, Random)).GetEncoded();
        }
    }
}
