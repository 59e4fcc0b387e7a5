using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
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
            TestProgram.Tool("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=PELDADOR-DEPO-TESTI"
                + " -addext keyUsage=critical,digitalSignature,nonRepudiation -addext basicConstraints=critical,CA:FALSE"
                + " -keyout " + dir + "/anahtar.pem -out " + dir + "/sertifika.pem");
            TestProgram.Tool("openssl", "pkcs12 -export -passout pass:deneme -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1"
                + " -inkey " + dir + "/anahtar.pem -in " + dir + "/sertifika.pem -out " + dir + "/sertifika.pfx");
            TestProgram.Tool("openssl", "x509 -outform DER -in " + dir + "/sertifika.pem -out " + dir + "/sertifika.cer");
            TestProgram.Tool("certmgr", "-importKey -c -p deneme My " + dir + "/sertifika.pfx", home);
            TestProgram.Tool("certmgr", "-add -c My " + dir + "/sertifika.cer", home);
            return new X509Certificate2(Path.Combine(dir, "sertifika.cer")).Thumbprint;
        }

        [Fact]
        public void TestModeRunPassesEveryStepOfThePageAndWritesTheReport()
        {
            var dir = TestFolder.New();
            var pdf = Path.Combine(dir, "deneme.pdf");
            File.WriteAllBytes(pdf, new byte[4321]);
            var report = Path.Combine(dir, "rapor.json");
            var home = Path.Combine(dir, "ev");
            var thumbprint = StoreCertificate(home);

            var exit = TestProgram.Run(TimeSpan.FromMinutes(3), new[]
            {
                "--test", "--veri-kok=" + Path.Combine(dir, "veri"), "--test-cikti=" + report,
                "--test-sertifika=" + thumbprint.ToLowerInvariant(), pdf
            }, home);

            var rapor = Json.ParseObject(File.ReadAllText(report));
            var steps = Json.Items(Json.Get(rapor, "adimlar")).Cast<Dictionary<string, object>>().ToList();
            foreach (var step in steps)
                Assert.True(Json.Bool(step, "ok"), Json.Str(step, "ad") + ": " + Json.Serialize(Json.Get(step, "ayrinti")));
            Assert.Contains(steps, step => Json.Str(step, "ad") == "cardSignDigest windows:" + thumbprint);
            Assert.Contains(steps, step => Json.Str(step, "ad") == "__ikinciOrnek");
            Assert.Equal(0, exit);
            Assert.NotNull(Json.Obj(rapor, "host"));
        }
    }
}
