/*
 * This xUnit class fixture builds a throwaway SoftHSM2 token with command-line tools. The config
 * file puts the token directory in a fresh folder, and both environment variables are set in this
 * process so the code under test loads the same module and config. A test CA key stays in memory
 * and signs certificates for two keys generated on the card. All certificates are then written to
 * the card by id.
 */
using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;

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
        private const string Issuer = "CN=PELDADOR TEST KOK";

        public readonly byte[] CaDer;

        public SoftHsmToken()
        {
            var dir = TestFolder.New();
            Directory.CreateDirectory(Path.Combine(dir, "belirtecler"));
            var conf = Path.Combine(dir, "softhsm2.conf");
            File.WriteAllText(conf, "directories.tokendir = " + Path.Combine(dir, "belirtecler") + "\nobjectstore.backend = file\nlog.level = ERROR\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
            Environment.SetEnvironmentVariable("PELDADOR_PDF_PKCS11", Module);
            // --free takes the first free slot. The SO PIN is required by the tool, but nothing
            // here uses it again.
            TestProgram.Tool("softhsm2-util", "--init-token --free --label PELDADOR-TEST --so-pin 654321 --pin " + Pin);

            var ca = TestCertificates.RsaKeys(2048);
            CaDer = TestCertificates.Make(Issuer, Issuer, ca.Public, ca.Private, true, KeyUsage.KeyCertSign);
            // The CA certificate is stored under id 99, apart from the key ids 01 and 02.
            Write(dir, CaDer, "99");

            // Each entry holds the object id, the pkcs11-tool key type and the certificate's
            // common name.
            foreach (var key in new[] { new[] { "01", "rsa:2048", RsaName }, new[] { "02", "EC:prime256v1", EcName } })
            {
                TestProgram.Tool("pkcs11-tool", "--module " + Module + " --login --pin " + Pin + " --keypairgen --key-type " + key[1] + " --id " + key[0]);
                var publicKey = Path.Combine(dir, key[0] + ".pub");
                // Only the public key is read off the card, so that the certificate can carry it.
                TestProgram.Tool("pkcs11-tool", "--module " + Module + " --read-object --type pubkey --id " + key[0] + " -o " + publicKey);
                // The certificate gets the same id as its key pair, which is how the two match on
                // the token.
                Write(dir, TestCertificates.Make("CN=" + key[2], Issuer, PublicKeyFactory.CreateKey(File.ReadAllBytes(publicKey)), ca.Private,
                    false, KeyUsage.DigitalSignature | KeyUsage.NonRepudiation), key[0]);
            }
        }

        /// <summary>
        /// This writes the DER into the fixture folder, then stores it on the card as a certificate
        /// object under the given id, logging in with the user PIN.
        /// </summary>
        private static void Write(string dir, byte[] der, string id)
        {
            var file = Path.Combine(dir, id + ".der");
            File.WriteAllBytes(file, der);
            TestProgram.Tool("pkcs11-tool", "--module " + Module + " --login --pin " + Pin + " --write-object " + file + " --type cert --id " + id);
        }
    }
}
