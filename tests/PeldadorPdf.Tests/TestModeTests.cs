using System;
using System.IO;
using Xunit;

namespace Peldador.Pdf.Tests
{
    public class TestModeTests
    {
        [Fact]
        public void TestModeRunPassesEveryStepOfThePageAndWritesTheReport()
        {
            var dir = TestFolder.New();
            var pdf = Path.Combine(dir, "deneme.pdf");
            File.WriteAllBytes(pdf, new byte[4321]);
            var report = Path.Combine(dir, "rapor.json");

            var exit = TestProgram.Run(TimeSpan.FromMinutes(3),
                "--test", "--veri-kok=" + Path.Combine(dir, "veri"), "--test-cikti=" + report, pdf);

            var rapor = Json.ParseObject(File.ReadAllText(report));
            foreach (var item in Json.Items(Json.Get(rapor, "adimlar")))
            {
                var step = (System.Collections.Generic.Dictionary<string, object>)item;
                Assert.True(Json.Bool(step, "ok"), Json.Str(step, "ad") + ": " + Json.Serialize(Json.Get(step, "ayrinti")));
            }
            Assert.Equal(0, exit);
            Assert.NotNull(Json.Obj(rapor, "host"));
        }
    }
}
