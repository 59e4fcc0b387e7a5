using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Peldador.Pdf.Tests
{
    /// <summary>
    /// Geçici bir SOFTHSM2_CONF içinde SoftHSM2 belirteci: kartta üretilmiş bir RSA ve bir EC P-256 anahtarı,
    /// bir test kökünün verdiği imza sertifikalarıyla; kök sertifika da kartta. PELDADOR_PDF_PKCS11 modülü gösterir.
    /// </summary>
    public sealed class SoftHsmToken
    {
        public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
        public const string Pin = "123456";
        public const string RsaName = "PELDADOR TEST RSA";
        public const string EcName = "PELDADOR TEST EC";

        public readonly byte[] CaDer;

        public SoftHsmToken()
        {
            var dir = TestFolder.New();
            Directory.CreateDirectory(Path.Combine(dir, "belirtecler"));
            var conf = Path.Combine(dir, "softhsm2.conf");
            File.WriteAllText(conf, "directories.tokendir = " + Path.Combine(dir, "belirtecler") + "\nobjectstore.backend = file\nlog.level = ERROR\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
            Environment.SetEnvironmentVariable("PELDADOR_PDF_PKCS11", Module);
            TestProgram.Tool("softhsm2-util", "--init-token --free --label PELDADOR-TEST --so-pin 654321 --pin " + Pin);

            var random = new SecureRandom();
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            var ca = generator.GenerateKeyPair();
            CaDer = Certificate("CN=PELDADOR TEST KOK", ca.Public, ca.Private, true, random);
            Write(dir, CaDer, "99");

            foreach (var key in new[] { new[] { "01", "rsa:2048", RsaName }, new[] { "02", "EC:prime256v1", EcName } })
            {
                TestProgram.Tool("pkcs11-tool", "--module " + Module + " --login --pin " + Pin + " --keypairgen --key-type " + key[1] + " --id " + key[0]);
                var publicKey = Path.Combine(dir, key[0] + ".pub");
                TestProgram.Tool("pkcs11-tool", "--module " + Module + " --read-object --type pubkey --id " + key[0] + " -o " + publicKey);
                Write(dir, Certificate("CN=" + key[2], PublicKeyFactory.CreateKey(File.ReadAllBytes(publicKey)), ca.Private, false, random), key[0]);
            }
        }

        private static void Write(string dir, byte[] der, string id)
        {
            var file = Path.Combine(dir, id + ".der");
            File.WriteAllBytes(file, der);
            TestProgram.Tool("pkcs11-tool", "--module " + Module + " --login --pin " + Pin + " --write-object " + file + " --type cert --id " + id);
        }

        private static byte[] Certificate(string subject, AsymmetricKeyParameter publicKey, AsymmetricKeyParameter issuerKey, bool ca, SecureRandom random)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(random.NextInt() & int.MaxValue).Add(BigInteger.One));
            generator.SetIssuerDN(new X509Name("CN=PELDADOR TEST KOK"));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(publicKey);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(ca ? KeyUsage.KeyCertSign : KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey, random)).GetEncoded();
        }
    }
}
