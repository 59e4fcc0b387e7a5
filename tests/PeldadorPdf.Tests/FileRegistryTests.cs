/*
 * These tests check that FileRegistry gives one token per file however the path is written, and
 * what FileRef reports for an entry. The files are written under a fresh TestFolder so that the
 * size and existence checks see real files.
 */
using System.IO;
using Xunit;

namespace Peldador.Pdf.Tests
{
    public class FileRegistryTests
    {
        [Fact]
        public void OneTokenPerNormalizedPathAndTheFirstTemporaryFlagStays()
        {
            var dir = TestFolder.New();
            var path = Path.Combine(dir, "a #1.pdf");
            File.WriteAllText(path, "abc");
            var registry = new FileRegistry();

            // The path through alt and .. normalizes to the same file. The second Register
            // therefore returns this token and keeps temporary: true from the first call, which is
            // why canSave is false.
            var token = registry.Register(Path.Combine(dir, "alt", "..", "a #1.pdf"), temporary: true);
            Assert.Equal(token, registry.Register(path, temporary: false));

            var described = registry.FileRef(token);
            Assert.Equal(false, described["canSave"]);
            Assert.Null(described["persistentKey"]);
            Assert.Equal(3L, described["size"]);
            // The file name is percent-encoded in the URL: the space becomes %20 and # becomes
            // %23.
            Assert.Equal("https://dosya.hukbispdf.local/" + token + "/a%20%231.pdf", described["url"]);
        }

        [Fact]
        public void NonTemporaryEntriesCanBeSavedAndAGoneFileIsReported()
        {
            var path = Path.Combine(TestFolder.New(), "b.pdf");
            File.WriteAllText(path, "b");
            var registry = new FileRegistry();
            // An entry from RegisterAndDescribe can be saved, and its full path serves as
            // persistentKey.
            var described = registry.RegisterAndDescribe(path);
            Assert.Equal(true, described["canSave"]);
            Assert.Equal(path, described["persistentKey"]);

            File.Delete(path);
            // FileRef checks the file again, so a deleted file throws with its bare name; an
            // unknown token throws too.
            var gone = Assert.Throws<BridgeException>(() => registry.FileRef((string)described["token"]));
            Assert.Equal("Dosya bulunamadı veya taşınmış: b.pdf", gone.Message);
            Assert.Throws<BridgeException>(() => registry.FileRef("yok"));
        }
    }
}
