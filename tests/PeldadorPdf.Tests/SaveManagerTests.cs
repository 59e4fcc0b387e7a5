using System.IO;
using Xunit;

namespace Peldador.Pdf.Tests
{
    public class SaveManagerTests
    {
        [Fact]
        public void SafeFileNameCleansNamesWindowsWouldRefuse()
        {
            Assert.Equal("a_b.pdf", SaveManager.SafeFileName("a/b.pdf"));
            Assert.Equal("rapor", SaveManager.SafeFileName(" rapor. . "));
            Assert.Equal("belge.pdf", SaveManager.SafeFileName(" .. "));
            Assert.Equal("belge.pdf", SaveManager.SafeFileName(null));
            Assert.Equal("_con.txt", SaveManager.SafeFileName("con.txt"));
            var longName = SaveManager.SafeFileName(new string('a', 200) + ".pdf");
            Assert.Equal(180, longName.Length);
            Assert.EndsWith("a.pdf", longName);
        }

        [Fact]
        public void UniquePathNumbersTakenNames()
        {
            var dir = Path.Combine(TestFolder.New(), "yeni");
            Assert.Equal(Path.Combine(dir, "a.pdf"), SaveManager.UniquePath(dir, "a.pdf"));
            File.WriteAllText(Path.Combine(dir, "a.pdf"), "");
            File.WriteAllText(Path.Combine(dir, "a (1).pdf"), "");
            Assert.Equal(Path.Combine(dir, "a (2).pdf"), SaveManager.UniquePath(dir, "a.pdf"));
        }
    }
}
