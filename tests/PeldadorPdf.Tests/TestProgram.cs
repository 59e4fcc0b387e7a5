/*
 * Runs the built PeldadorPdf.exe and other tools as child processes, optionally with a different
 * HOME. Run waits up to a timeout and returns the exit code, while Tool captures output and throws
 * on a nonzero exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Peldador.Pdf.Tests
{
    // Çıktı klasöründeki PeldadorPdf.exe'yi bir kullanıcının yapacağı gibi Mono ile başlatır.
    internal static class TestProgram
    {
        public static Process Start(string[] args, string home = null)
        {
            // Test çalıştırıcısı derlemeleri gölge kopyalayabilir; exe test çıktı klasöründen alınır.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PeldadorPdf.exe");
            // Every argument, exe path first, is wrapped in double quotes so values with spaces
            // reach mono as one argument.
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false };
            // HOME is set only for the child, leaving the test process's environment unchanged.
            if (home != null) info.EnvironmentVariables["HOME"] = home;
            return Process.Start(info);
        }

        /// <summary>Çıkış kodu; süre dolarsa süreç öldürülür ve hata fırlatılır.</summary>
        public static int Run(TimeSpan timeout, string[] args, string home = null)
        {
            using (var process = Start(args, home))
            {
                // A process still running after the timeout is killed before throwing, so it does
                // not outlive the test.
                if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                {
                    process.Kill();
                    throw new TimeoutException("PeldadorPdf.exe süresinde bitmedi: " + string.Join(" ", args));
                }
                return process.ExitCode;
            }
        }

        /// <summary>Bir Debian aracını çalıştırır; sıfırdan başka çıkış kodu hata fırlatır.</summary>
        public static void Tool(string file, string arguments, string home = null)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (home != null) info.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(info))
            {
                // Stdout is read asynchronously while stderr is drained, so neither pipe fills and
                // blocks the child.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(file + " " + arguments + ": " + output.Result + error);
            }
        }
    }
}
