/*
 * Runs the program end to end in test mode against a signing certificate placed in a throwaway
 * Mono user store, then checks the JSON report it writes. StoreCertificate builds the key and
 * certificate, turns them into a PFX with openssl and imports both under the given HOME. The test
 * passes that same HOME and the certificate's thumbprint to the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Xunit;

namespace Peldador.Pdf.Tests
{
    public class TestModeTests
    {
        /// <summary>Mono'nun kullanıcı deposunda (HOME altında) özel anahtarıyla bir imza sertifikası; parmak izini verir.</summary>
        private static string StoreCertificate(string home)
        {
            var dir = Path.Combine(home, "sertifika");
            Directory.CreateDirectory(dir);
            // Mono'nun depodan okuduğu anahtar BTLS'e geçerken D, DP, DQ ya da InverseQ tam uzunlukta değilse
            // (baştaki bayt sıfırsa) özel anahtar kaybolur; böyle bir anahtar yeniden üretilir.
            AsymmetricCipherKeyPair keys;
            RsaPrivateCrtKeyParameters key;
            do
            {
                keys = TestCertificates.RsaKeys(2048);
                key = (RsaPrivateCrtKeyParameters)keys.Private;
            }
            // For a 2048-bit key, the private exponent should be 256 bytes and each CRT part 128
            // bytes; a DP whose top byte is zero yields 127 bytes and forces a new key.
            while (key.Exponent.ToByteArrayUnsigned().Length != 256
                || new[] { key.DP, key.DQ, key.QInv }.Any(part => part.ToByteArrayUnsigned().Length != 128));
            File.WriteAllBytes(Path.Combine(dir, "sertifika.cer"), TestCertificates.Make("CN=PELDADOR-DEPO-TESTI", "CN=PELDADOR-DEPO-TESTI",
                keys.Public, keys.Private, false, KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            using (var writer = new StreamWriter(Path.Combine(dir, "anahtar.pem")))
                new PemWriter(writer).WriteObject(key);
            // openssl pkcs12 reads the certificate as PEM, so the DER file is converted first.
            TestProgram.Tool("openssl", "x509 -inform DER -in " + dir + "/sertifika.cer -out " + dir + "/sertifika.pem");
            TestProgram.Tool("openssl", "pkcs12 -export -passout pass:deneme -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1"
                + " -inkey " + dir + "/anahtar.pem -in " + dir + "/sertifika.pem -out " + dir + "/sertifika.pfx");
            // The PFX import brings the private key into the current user's My store under this
            // HOME, and the .cer add places the certificate there too.
            TestProgram.Tool("certmgr", "-importKey -c -p deneme My " + dir + "/sertifika.pfx", home);
            TestProgram.Tool("certmgr", "-add -c My " + dir + "/sertifika.cer", home);
            return new X509Certificate2(Path.Combine(dir, "sertifika.cer")).Thumbprint;
        }

        [Fact]
        public void TestModeRunPassesEveryStepOfThePageAndWritesTheReport()
        {
            var dir = TestFolder.New();
            var pdf = Path.Combine(dir, "deneme.pdf");
            // The input is 4321 zero bytes, so no real PDF content is involved.
            File.WriteAllBytes(pdf, new byte[4321]);
            var report = Path.Combine(dir, "rapor.json");
            var home = Path.Combine(dir, "ev");
            var thumbprint = StoreCertificate(home);

            // The same HOME is passed so the run sees the imported store, and the thumbprint is
            // given in lowercase.
            var exit = TestProgram.Run(TimeSpan.FromMinutes(3), new[]
            {
                "--test", "--veri-kok=" + Path.Combine(dir, "veri"), "--test-cikti=" + report,
                "--test-sertifika=" + thumbprint.ToLowerInvariant(), pdf
            }, home);

            var rapor = Json.ParseObject(File.ReadAllText(report));
            var steps = Json.Items(Json.Get(rapor, "adimlar")).Cast<Dictionary<string, object>>().ToList();
            // Every step must pass; on failure the message shows the step's name and details.
            foreach (var step in steps)
                Assert.True(Json.Bool(step, "ok"), Json.Str(step, "ad") + ": " + Json.Serialize(Json.Get(step, "ayrinti")));
            Assert.Contains(steps, step => Json.Str(step, "ad") == "cardSignDigest windows:" + thumbprint);
            Assert.Contains(steps, step => Json.Str(step, "ad") == "__ikinciOrnek");
            // The exit code is checked only after the steps, so a failing step reports its details
            // first.
            Assert.Equal(0, exit);
            Assert.NotNull(Json.Obj(rapor, "host"));
        }
    }
}
