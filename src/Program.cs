/*
 * Entry point and shared helpers. Main parses the startup options, sets up paths, logging and
 * crash reporting, then uses SingleInstance so that only the first launch opens a MainForm; later
 * launches forward their files to it and exit. The first launch feeds forwarded files into
 * IncomingFiles, checks that a WebView2 runtime is installed, and runs the window. Main returns 2
 * when forwarding fails, 3 when the runtime is missing, and otherwise 0 or the window's ExitCode.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Peldador.Pdf
{
    internal static class Program
    {
        // Süreç başlangıcından beri geçen süre; başlangıç sürelerini günlüğe
        // işlemek için kullanılır.
        public static readonly Stopwatch Uptime = Stopwatch.StartNew();

        public const string ProductName = "DALRAREN PDF";

        public static StartupOptions Options { get; private set; }

        /// <summary>
        /// The attribute is read by reflection on each access; "1.0.0" is returned when the
        /// assembly has no informational version attribute.
        /// </summary>
        public static string Version
        {
            get
            {
                var attribute = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(
                    typeof(Program).Assembly, typeof(AssemblyInformationalVersionAttribute));
                return attribute == null ? "1.0.0" : attribute.InformationalVersion;
            }
        }

        /// <summary>Bağlantıyı sistemin varsayılan programıyla açar.</summary>
        public static void OpenLink(string address)
        {
            // Mono 6.6'dan beri Unix'te bağlantı kabukla açılamıyor; orada adres tek argüman olarak
            // xdg-open'a verilir.
            var info = Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", "\"" + address + "\"") { UseShellExecute = false }
                : new ProcessStartInfo(address) { UseShellExecute = true };
            // The started process is disposed at once, so the app does not wait for the handler.
            using (Process.Start(info)) { }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Options = StartupOptions.Parse(args, Environment.CurrentDirectory);
            AppPaths.Initialize(Options);
            Log.Write("Başlatılıyor. Sürüm " + Version + ", argüman sayısı " + args.Length
                + (Options.TestMode ? ", TEST kipi" : "")
                + (Options.DeveloperMode ? ", geliştirici kipi" : ""));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException routes exceptions on the UI thread to ThreadException instead of
            // ending the app; exceptions on other threads reach the AppDomain handler.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => ReportCrash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ReportCrash(e.ExceptionObject as Exception);

            using (var instance = new SingleInstance(Options.Channel))
            {
                if (!instance.IsFirst)
                {
                    bool delivered = instance.ForwardToFirst(Options.Files);
                    Log.Write(delivered
                        ? "İkinci açılış: dosyalar çalışan pencereye iletildi (" + Options.Files.Count + ")."
                        : "İkinci açılış: çalışan pencereye ulaşılamadı.");
                    if (!delivered && !Options.TestMode)
                        MessageBox.Show("DALRAREN PDF zaten açık, ancak açık olan pencere yanıt vermiyor.\n\nLütfen açık olan DALRAREN PDF penceresini kapatıp yeniden deneyin.",
                            ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Returns 0 when the running window got the files and 2 otherwise; in test
                    // mode a failure is only logged.
                    return delivered ? 0 : 2;
                }

                // Subscribed before StartServer, so files forwarded as soon as the server listens
                // already reach the queue.
                instance.FilesReceived += IncomingFiles.Enqueue;
                instance.StartServer();

                // A null version means no runtime is installed: the user is told, and Main returns
                // 3.
                var runtime = WebViewRuntime.InstalledVersion();
                if (runtime == null)
                {
                    WebViewRuntime.ShowMissingMessage();
                    return 3;
                }

                using (var window = new MainForm(Options, runtime))
                {
                    Application.Run(window);
                    Log.Write("Kapatıldı. Çıkış kodu " + window.ExitCode);
                    return window.ExitCode;
                }
            }
        }

        /// <summary>
        /// Holds 1 while a crash dialog is showing.
        /// </summary>
        private static int crashShown;

        private static void ReportCrash(Exception error)
        {
            Log.Write("BEKLENMEYEN HATA: " + error);
            // Test mode logs crashes without any dialog; Options may still be null if the crash
            // happens during parsing.
            if (Options != null && Options.TestMode) return;
            // Only one caller at a time shows a dialog, and crashes during it are only logged; the
            // flag is cleared afterwards so that a later crash is shown again.
            if (Interlocked.Exchange(ref crashShown, 1) == 1) return;
            try
            {
                MessageBox.Show("DALRAREN PDF'te beklenmeyen bir hata oluştu:\n\n" + (error == null ? "?" : error.Message)
                    + "\n\nAyrıntı günlük dosyasına yazıldı:\n" + AppPaths.LogFile,
                    ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch
            { }
            finally
            {
                Interlocked.Exchange(ref crashShown, 0);
            }
        }
    }
}
