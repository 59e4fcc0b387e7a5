using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Peldador.Pdf.Tests
{
    // Çıktı klasöründeki PeldadorPdf.exe'yi bir kullanıcının yapacağı gibi Mono ile başlatır.
    internal static class TestProgram
    {
        public static Process Start(params string[] args)
        {
            // Test çalıştırıcısı derlemeleri gölge kopyalayabilir; exe test çıktı klasöründen alınır.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PeldadorPdf.exe");
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false };
            return Process.Start(info);
        }

        /// <summary>Çıkış kodu; süre dolarsa süreç öldürülür ve hata fırlatılır.</summary>
        public static int Run(TimeSpan timeout, params string[] args)
        {
            using (var process = Start(args))
            {
                if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                {
                    process.Kill();
                    throw new TimeoutException("PeldadorPdf.exe süresinde bitmedi: " + string.Join(" ", args));
                }
                return process.ExitCode;
            }
        }
    }
}
