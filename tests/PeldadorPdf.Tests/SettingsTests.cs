/*
 * These tests save and load Settings through a JSON file in a fresh folder, after pointing
 * AppPaths at that folder by reflection, and check the window-placement rule. Each test sets both
 * DataRoot and SettingsFile before it touches Settings, since Save and Load go through them.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Peldador.Pdf.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsLoadBackAndSmallBoundsAreDropped()
        {
            var dir = TestFolder.New();
            AppPathsForTests.Set("DataRoot", dir);
            AppPathsForTests.Set("SettingsFile", Path.Combine(dir, "ayarlar.json"));

            new Settings { WindowBounds = new Rectangle(10, 20, 800, 600), Maximized = true, LastOpenFolder = "/a", LastSaveFolder = "/b" }.Save();
            var loaded = Settings.Load();
            Assert.Equal(new Rectangle(10, 20, 800, 600), loaded.WindowBounds);
            Assert.True(loaded.Maximized);
            Assert.Equal("/a", loaded.LastOpenFolder);
            Assert.Equal("/b", loaded.LastSaveFolder);

            // A width of 399 falls below what Load accepts, so the bounds come back null while
            // Maximized still loads; 800 by 600 passes.
            new Settings { WindowBounds = new Rectangle(0, 0, 399, 600), Maximized = true }.Save();
            loaded = Settings.Load();
            Assert.Null(loaded.WindowBounds);
            Assert.True(loaded.Maximized);
        }

        [Fact]
        public void SaveKeepsTheCardModulesNamedInTheFile()
        {
            var dir = TestFolder.New();
            var file = Path.Combine(dir, "ayarlar.json");
            AppPathsForTests.Set("DataRoot", dir);
            AppPathsForTests.Set("SettingsFile", file);
            // The file starts with nothing but a card module list. Save must write that list back
            // next to the new bounds rather than rebuild the file from the window fields alone.
            File.WriteAllText(file, "{\"pkcs11Moduller\":[\"/yok/kart.so\"]}");

            var settings = Settings.Load();
            settings.WindowBounds = new Rectangle(10, 20, 800, 600);
            settings.Save();
            Assert.Equal(new[] { "/yok/kart.so" }, Json.StrList(Json.ParseObject(File.ReadAllText(file)), "pkcs11Moduller"));
            Assert.Equal(new Rectangle(10, 20, 800, 600), Settings.Load().WindowBounds);
        }

        [Fact]
        public void IsOnScreenNeedsA200By120Overlap()
        {
            // The result depends on the test machine's primary screen.
            var area = Screen.PrimaryScreen.WorkingArea;
            // A window at right minus 200 and bottom minus 120 overlaps the working area by
            // exactly 200 by 120 and counts as on screen. One pixel less in either direction does
            // not.
            Assert.True(Settings.IsOnScreen(new Rectangle(area.Right - 200, area.Bottom - 120, 800, 600)));
            Assert.False(Settings.IsOnScreen(new Rectangle(area.Right - 199, area.Top, 800, 600)));
            Assert.False(Settings.IsOnScreen(new Rectangle(area.Left, area.Bottom - 119, 800, 600)));
        }
    }
}
