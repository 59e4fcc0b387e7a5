/*
 * These tests cover SaveManager's static helpers for cleaning file names, choosing a free path and
 * trimming the backup folder. The backup test points AppPaths at a fresh folder by reflection.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Peldador.Pdf.Tests
{
    public class SaveManagerTests
    {
        [Fact]
        public void SafeFileNameCleansNamesWindowsWouldRefuse()
        {
            Assert.Equal("a_b.pdf", SaveManager.SafeFileName("a/b.pdf"));
            // Trailing dots and spaces are trimmed. A name left empty, or a null one, falls back
            // to belge.pdf, and the reserved device name con gains a leading underscore.
            Assert.Equal("rapor", SaveManager.SafeFileName(" rapor. . "));
            Assert.Equal("belge.pdf", SaveManager.SafeFileName(" .. "));
            Assert.Equal("belge.pdf", SaveManager.SafeFileName(null));
            Assert.Equal("_con.txt", SaveManager.SafeFileName("con.txt"));
            // A 204-character name is cut to 180 characters, and the .pdf ending survives, so the
            // cut comes out of the stem.
            var longName = SaveManager.SafeFileName(new string('a', 200) + ".pdf");
            Assert.Equal(180, longName.Length);
            Assert.EndsWith("a.pdf", longName);
        }

        [Fact]
        public void UniquePathNumbersTakenNames()
        {
            // The yeni folder does not exist yet. Because File.WriteAllText cannot create folders,
            // the writes below only succeed if UniquePath has created it.
            var dir = Path.Combine(TestFolder.New(), "yeni");
            Assert.Equal(Path.Combine(dir, "a.pdf"), SaveManager.UniquePath(dir, "a.pdf"));
            File.WriteAllText(Path.Combine(dir, "a.pdf"), "");
            File.WriteAllText(Path.Combine(dir, "a (1).pdf"), "");
            // With a.pdf and a (1).pdf taken, numbering goes on at (2).
            Assert.Equal(Path.Combine(dir, "a (2).pdf"), SaveManager.UniquePath(dir, "a.pdf"));
        }

        [Fact]
        public void PruneBackupsKeepsTheThirtyNewestByName()
        {
            var dir = TestFolder.New();
            // This writes 202600_a.pdf through 202631_a.pdf. Keeping the 30 that sort last in
            // ordinal order drops 202600 and 202601, so 202602 becomes the first file left.
            for (int i = 0; i < 32; i++) File.WriteAllText(Path.Combine(dir, "2026" + i.ToString("00") + "_a.pdf"), "");
            AppPathsForTests.Set("BackupDir", dir);

            SaveManager.PruneBackups();

            var left = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal).ToList();
            Assert.Equal(30, left.Count);
            Assert.Equal("202602_a.pdf", left[0]);
        }
    }
}
