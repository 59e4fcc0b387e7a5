/*
 * These tests check StartupOptions.Parse on a mix of switches, values and file arguments. Relative
 * paths are resolved against the folder given as the second argument, and --test fills in defaults
 * only where nothing was given.
 */
using System.IO;
using Xunit;

namespace Peldador.Pdf.Tests
{
    public class StartupOptionsTests
    {
        [Fact]
        public void ParsesNamesValuesAndKeepsExistingFilesOnce()
        {
            var dir = TestFolder.New();
            var pdf = Path.Combine(dir, "a.pdf");
            File.WriteAllText(pdf, "x");
            var options = StartupOptions.Parse(new[]
            {
                "--GELISTIRICI", "--kanal=mavi", "--veri-kok=\"veri\"", "--bilinmeyen=1",
                "--test-sertifika=ab12; cd34,", "a.pdf", pdf, "yok.pdf", "  "
            }, dir);

            // Going by these results, switch names match without regard to case. Quotes around a
            // value are removed and a relative value is joined to the folder. Unknown switches are
            // ignored. The certificate list is split on ; and , with blanks dropped and letters
            // upper-cased. A file is kept once, and only if it exists, even when named both
            // relatively and absolutely.
            Assert.True(options.DeveloperMode);
            Assert.False(options.TestMode);
            Assert.Equal("mavi", options.Channel);
            Assert.Equal(Path.Combine(dir, "veri"), options.DataRoot);
            Assert.Null(options.TestOutput);
            Assert.Equal(new[] { "AB12", "CD34" }, options.TestCertificates);
            Assert.Equal(new[] { pdf }, options.Files);
        }

        [Fact]
        public void TestModeFillsChannelAndPathsOnlyWhereNotGiven()
        {
            // With --test alone, the channel, data root and output file take defaults under the
            // temp folder; given values win and are made absolute.
            var defaults = StartupOptions.Parse(new[] { "--test" }, "/");
            Assert.Equal("test", defaults.Channel);
            Assert.Equal(Path.Combine(Path.GetTempPath(), "peldador-pdf-test", "veri"), defaults.DataRoot);
            Assert.Equal(Path.Combine(Path.GetTempPath(), "peldador-pdf-test.json"), defaults.TestOutput);

            var given = StartupOptions.Parse(new[] { "--test", "--kanal=k", "--veri-kok=/v", "--test-cikti=/r.json" }, "/");
            Assert.Equal("k", given.Channel);
            Assert.Equal(Path.GetFullPath("/v"), given.DataRoot);
            Assert.Equal(Path.GetFullPath("/r.json"), given.TestOutput);
        }
    }
}
