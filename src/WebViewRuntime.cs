using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Peldador.Pdf
{
    internal static class WebViewRuntime
    {
        /// <summary>Microsoft'un WebView2 Runtime indirme bağlantısı.</summary>
        public const string DownloadLink = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        private static string loaderError;

        /// <summary>Kullanılabilir WebView2 Runtime sürüm metni; bulunamazsa null.</summary>
        public static string InstalledVersion()
        {
            try
            {
                // Null arguments look up the installed runtime. Only "runtime not found" leaves
                // loaderError unset; any other failure is kept so that the message asks for a
                // reinstall instead of offering the download.
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                return string.IsNullOrWhiteSpace(version) ? null : version;
            }
            catch (WebView2RuntimeNotFoundException)
            {
                return null;
            }
            catch (Exception error)
            {
                loaderError = error.Message;
                Log.Write("WebView2 sürümü okunamadı: " + error);
                return null;
            }
        }

        public static void ShowMissingMessage()
        {
            // loaderError is set only by InstalledVersion, so that must run first. Test mode only
            // logs and shows no dialog.
            if (Program.Options.TestMode)
            {
                Log.Write("TEST: WebView2 Runtime yok.");
                return;
            }
            if (loaderError != null)
            {
                MessageBox.Show("DALRAREN PDF'in görüntüleme bileşeni yüklenemedi.\n\n" + loaderError + "\n\n" +
                                "Programı yeniden kurmayı deneyin.", Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (MessageBox.Show(
                    "DALRAREN PDF'in çalışması için \"Microsoft Edge WebView2 Çalışma Zamanı\" gerekiyor; " +
                    "bu bilgisayarda bulunamadı.\n\n" +
                    "Microsoft'un ücretsiz indirme bağlantısı:\n" + DownloadLink + "\n\n" +
                    "İndirme bağlantısı şimdi açılsın mı? Kurulum bittikten sonra DALRAREN PDF'i yeniden açın.",
                    Program.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                try
                {
                    // Shell execute opens the link in the default browser; a failure is only
                    // logged.
                    Program.OpenLink(DownloadLink);
                }
                catch (Exception error)
                {
                    Log.Write("İndirme bağlantısı açılamadı: " + error.Message);
                }
            }
        }
    }
}
