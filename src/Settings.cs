using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Peldador.Pdf
{
    /// <summary>
    /// Pencere konumu/boyutu ile son açma ve kayıt klasörleri; veri klasöründeki ayar dosyasında tutulur.
    /// </summary>
    internal sealed class Settings
    {
        public Rectangle? WindowBounds;
        public bool Maximized;
        public string LastOpenFolder;
        public string LastSaveFolder;

        public static Settings Load()
        {
            Settings settings = new Settings();
            // A missing or unreadable file gives default settings; errors are only logged.
            try
            {
                if (!File.Exists(AppPaths.SettingsFile))
                {
                    return settings;
                }
                Dictionary<string, object> root = Json.ParseObject(File.ReadAllText(AppPaths.SettingsFile, Encoding.UTF8));
                // The stored key names must stay as they are, or older settings files lose those
                // values.
                Dictionary<string, object> window = Json.Obj(root, "pencere");
                if (window != null)
                {
                    Rectangle saved = new Rectangle(
                        (int)Json.Long(window, "x", 0), (int)Json.Long(window, "y", 0),
                        (int)Json.Long(window, "genislik", 0), (int)Json.Long(window, "yukseklik", 0));
                    // Sizes below 400×300, including the 0 defaults of missing keys, leave
                    // WindowBounds null. Maximized is read anyway.
                    if (saved.Width >= 400 && saved.Height >= 300)
                    {
                        settings.WindowBounds = saved;
                    }
                    settings.Maximized = Json.Bool(window, "buyuk", false);
                }
                settings.LastOpenFolder = Json.Str(root, "sonAcmaKlasoru");
                settings.LastSaveFolder = Json.Str(root, "sonKayitKlasoru");
            }
            catch (Exception error)
            {
                Log.Write("Ayarlar okunamadı: " + error.Message);
            }
            return settings;
        }

        public void Save()
        {
            try
            {
                // The file is read again, so keys that other parts read from it, such as
                // "pkcs11Moduller", are kept; a missing or unreadable file starts empty.
                Dictionary<string, object> root = null;
                try { root = Json.ParseObject(File.ReadAllText(AppPaths.SettingsFile, Encoding.UTF8)); }
                catch { }
                root = root ?? new Dictionary<string, object>();
                // Maximized is written only inside the window object, so it is lost when no bounds
                // are known.
                if (WindowBounds.HasValue)
                {
                    Rectangle r = WindowBounds.Value;
                    root["pencere"] = new Dictionary<string, object>
                    {
                        { "x", r.X },
                        { "y", r.Y },
                        { "genislik", r.Width },
                        { "yukseklik", r.Height },
                        { "buyuk", Maximized }
                    };
                }
                if (LastOpenFolder != null)
                {
                    root["sonAcmaKlasoru"] = LastOpenFolder;
                }
                if (LastSaveFolder != null)
                {
                    root["sonKayitKlasoru"] = LastSaveFolder;
                }
                AppPaths.Ensure(AppPaths.DataRoot);
                // Written to .tmp and swapped in, so a crash mid-write cannot leave a truncated
                // settings file.
                string temp = AppPaths.SettingsFile + ".tmp";
                File.WriteAllText(temp, Json.Serialize(root), Encoding.UTF8);
                if (File.Exists(AppPaths.SettingsFile))
                {
                    File.Replace(temp, AppPaths.SettingsFile, null);
                }
                else
                {
                    File.Move(temp, AppPaths.SettingsFile);
                }
            }
            catch (Exception error)
            {
                Log.Write("Ayarlar yazılamadı: " + error.Message);
            }
        }

        /// <summary>Pencerenin yeterince büyük bir kısmı herhangi bir ekranın çalışma alanında görünüyorsa doğrudur.</summary>
        public static bool IsOnScreen(Rectangle r)
        {
            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle visible = Rectangle.Intersect(screen.WorkingArea, r);
                // At least 200×120 pixels must overlap one working area. A window with only a
                // 150-pixel-wide strip on screen counts as off screen.
                if (visible.Width >= 200 && visible.Height >= 120)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
