/*
 * Computes the host's directory and file paths once at startup and keeps them in static properties
 * that the rest of the program reads afterwards. Initialize must run before any property is read
 * or CleanOldTemp is called, because every property stays null until then. Persistent data lives
 * under a data root that a startup option can override. Scratch files live under a temp root,
 * which test mode moves inside the data root so that a test run keeps its scratch files there.
 * Ensure creates a folder on demand, and CleanOldTemp prunes the four scratch folders.
 */
using System;
using System.IO;
using System.Reflection;

namespace Peldador.Pdf
{
    internal static class AppPaths
    {
        internal static string ExeDir { get; private set; }
        internal static string ExePath { get; private set; }
        internal static string DataRoot { get; private set; }
        internal static string WebViewData { get; private set; }
        internal static string BackupDir { get; private set; }
        internal static string SecureDir { get; private set; }
        internal static string SettingsFile { get; private set; }
        internal static string LogFile { get; private set; }
        internal static string TempRoot { get; private set; }
        internal static string ShareDir { get; private set; }
        internal static string OpenWithDir { get; private set; }
        internal static string ScanDir { get; private set; }
        internal static string SaveTempDir { get; private set; }
        internal static string DownloadsOverride { get; private set; }
        internal static string AppFolder { get; private set; }

        internal static void Initialize(StartupOptions options)
        {
            // Path of the entry assembly; Bridge also uses it to launch a second copy of the
            // executable.
            ExePath = Assembly.GetEntryAssembly().Location;
            ExeDir = Path.GetDirectoryName(ExePath);

            // Without an override, the data root goes under the per-user local application data
            // folder.
            DataRoot = options.DataRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELDADOR PDF");
            WebViewData = Path.Combine(DataRoot, "WebView2");
            BackupDir = Path.Combine(DataRoot, "yedek");
            SecureDir = Path.Combine(DataRoot, "guvenli");
            SettingsFile = Path.Combine(DataRoot, "ayarlar.json");
            LogFile = Path.Combine(DataRoot, "gunluk.txt");

            // In test mode with data root X, the scratch folders become X\gecici\paylas,
            // X\gecici\tarama and so on; otherwise they sit under the system temp path.
            TempRoot = options.TestMode
                ? Path.Combine(DataRoot, "gecici")
                : Path.Combine(Path.GetTempPath(), "PELDADOR PDF");
            ShareDir = Path.Combine(TempRoot, "paylas");
            OpenWithDir = Path.Combine(TempRoot, "birlikte-ac");
            ScanDir = Path.Combine(TempRoot, "tarama");
            SaveTempDir = Path.Combine(TempRoot, "kayit");
            // This is set only in test mode and stays null otherwise.
            DownloadsOverride = options.TestMode ? Path.Combine(DataRoot, "Indirilenler") : null;

            // The web content folder is "app" beside the executable when it holds index.html;
            // otherwise, and in test mode even when it does, "app-test" is used.
            var beside = Path.Combine(ExeDir, "app");
            var testDir = Path.Combine(ExeDir, "app-test");
            // Test kipi kendi küçük dosyalarını her zaman sunar; üretilmiş öncekine bakmaz.
            AppFolder = options.TestMode || !File.Exists(Path.Combine(beside, "index.html"))
                ? testDir
                : beside;
        }

        internal static void Ensure(string dir)
        {
            // Creating a directory that already exists does nothing anyway, so the check only
            // skips the call.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }

        // Önceki süreçlerden kalan geçici dosyalar. Çalışan süreçlerin dosyasına dokunulmaz:
        // zaman aşımı günler kadar uzun.
        internal static void CleanOldTemp()
        {
            // Each folder has its own try, so a failure in one does not stop cleanup of the
            // others; per-file and per-subfolder failures, such as a locked file, are swallowed
            // the same way.
            foreach (var dir in new[] { ShareDir, OpenWithDir, ScanDir, SaveTempDir })
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    // The cutoff is three days back in UTC and is compared with UTC write times,
                    // so local clock zone changes do not shift it. A file written four days ago is
                    // deleted; one written two days ago stays.
                    var cutoff = DateTime.UtcNow.AddDays(-3);
                    foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        try { if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file); }
                        catch { }
                    }
                    // Only direct subfolders are checked, and only after the file pass, so a
                    // subfolder is removed only if it is now empty. A subfolder that still holds
                    // an empty nested folder stays.
                    foreach (var sub in Directory.GetDirectories(dir))
                    {
                        try { if (Directory.GetFileSystemEntries(sub).Length == 0) Directory.Delete(sub); }
                        catch { }
                    }
                }
                catch { }
            }
        }
    }
}
