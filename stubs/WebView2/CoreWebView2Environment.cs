// Stand-in for the WebView2 runtime: the environment is Debian's Chromium, found on PATH as "chromium".
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string Language { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal const string Browser = "chromium";

        internal string UserDataFolder { get; private set; }
        internal string Language { get; private set; }

        /// <summary>Chromium's version ("156.0.8078.129"); the runtime is missing when Chromium is not installed.</summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions environmentOptions)
        {
            string output;
            try
            {
                var info = new ProcessStartInfo(Browser, "--version") { UseShellExecute = false, RedirectStandardOutput = true };
                using (var process = Process.Start(info))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
            }
            catch (Win32Exception error)
            {
                throw new WebView2RuntimeNotFoundException("Chromium bulunamadı.", error);
            }
            var version = Regex.Match(output, @"\d+(\.\d+)+");
            return version.Success ? version.Value : null;
        }

        /// <summary>
        /// The browser folder is ignored and no runtime check is made, while WebView2 throws
        /// WebView2RuntimeNotFoundException here when no runtime exists; a null user data folder
        /// gives a temp folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment
            {
                UserDataFolder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-chromium"),
                Language = options == null ? null : options.Language
            });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, HeaderText = headers };
        }
    }

    /// <summary>
    /// Internal fields with raw header text, unlike WebView2's public properties with parsed
    /// Headers.
    /// </summary>
    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase;
        internal string HeaderText;
    }
}
