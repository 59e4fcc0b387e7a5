// Stand-in for the WebView2 runtime: the WinForms control starts Chromium with the environment's user
// data folder as an --app window over the control's place on screen, attaches to its page over the
// DevTools protocol and keeps that window on the control while the form moves. Dispose ends Chromium.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Process browser;
        private DevToolsConnection devTools;
        private object windowId;
        private volatile bool disposing;

        /// <summary>
        /// In this stub the color is only stored and never reaches the page, unlike WebView2, which
        /// shows it behind the page content.
        /// </summary>
        public Color DefaultBackgroundColor { get; set; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            var bounds = RectangleToScreen(ClientRectangle);
            await Task.Run(() => Start(environment, bounds));

            var targets = await devTools.Call("Target.getTargets");
            var page = DevToolsConnection.Get<object[]>(targets, "targetInfos").OfType<Dictionary<string, object>>()
                .First(target => (string)target["type"] == "page");
            var targetId = (string)page["targetId"];
            var attached = await devTools.Call("Target.attachToTarget", new Dictionary<string, object>
            { { "targetId", targetId }, { "flatten", true } });
            var core = new CoreWebView2(this, environment, devTools, targetId, (string)attached["sessionId"]);
            await core.InitializeAsync();
            windowId = (await devTools.Call("Browser.getWindowForTarget", new Dictionary<string, object>
            { { "targetId", targetId } }))["windowId"];
            CoreWebView2 = core;

            var form = FindForm();
            if (form != null)
            {
                form.Move += (s, e) => PlaceBrowser();
                form.Resize += (s, e) => PlaceBrowser();
            }
            browser.EnableRaisingEvents = true;
            browser.Exited += (s, e) =>
            {
                if (!disposing && !IsDisposed)
                    BeginInvoke(new Action(() => core.RaiseProcessFailed(CoreWebView2ProcessFailedKind.BrowserProcessExited)));
            };
        }

        private void Start(CoreWebView2Environment environment, Rectangle bounds)
        {
            Directory.CreateDirectory(environment.UserDataFolder);
            // Chromium writes its port and browser path here once it listens.
            var portFile = Path.Combine(environment.UserDataFolder, "DevToolsActivePort");
            File.Delete(portFile);
            var arguments = string.Join(" ",
                "\"--user-data-dir=" + environment.UserDataFolder + "\"", "--remote-debugging-port=0", "--app=data:text/html,",
                "--window-position=" + bounds.X + "," + bounds.Y, "--window-size=" + bounds.Width + "," + bounds.Height,
                // The closed network here and root need these.
                "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
                "--disable-component-update", "--disable-sync",
                // All frames in one renderer, so one page session sees every request.
                "--disable-site-isolation-trials", "--disable-features=IsolateOrigins,site-per-process,Translate");
            if (!string.IsNullOrEmpty(environment.Language)) arguments += " --lang=" + environment.Language;
            browser = Process.Start(new ProcessStartInfo(CoreWebView2Environment.Browser, arguments) { UseShellExecute = false });
            var deadline = DateTime.UtcNow.AddSeconds(30);
            string[] lines = null;
            while (lines == null || lines.Length < 2)
            {
                if (browser.HasExited) throw new InvalidOperationException("Chromium kapandı (çıkış kodu " + browser.ExitCode + ").");
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Chromium DevTools bağlantı noktasını bildirmedi.");
                Thread.Sleep(100);
                try { lines = File.Exists(portFile) ? File.ReadAllLines(portFile) : null; }
                catch (IOException) { }
            }
            devTools = new DevToolsConnection("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim());
        }

        private void PlaceBrowser()
        {
            var form = FindForm();
            if (windowId == null || form == null) return;
            var minimized = form.WindowState == FormWindowState.Minimized;
            var bounds = new Dictionary<string, object> { { "windowState", minimized ? "minimized" : "normal" } };
            devTools.Call("Browser.setWindowBounds", new Dictionary<string, object> { { "windowId", windowId }, { "bounds", bounds } });
            if (minimized) return;
            var place = RectangleToScreen(ClientRectangle);
            bounds = new Dictionary<string, object>
            { { "left", place.X }, { "top", place.Y }, { "width", place.Width }, { "height", place.Height } };
            devTools.Call("Browser.setWindowBounds", new Dictionary<string, object> { { "windowId", windowId }, { "bounds", bounds } });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !this.disposing)
            {
                this.disposing = true;
                if (devTools != null)
                {
                    devTools.Call("Browser.close");
                    if (browser != null && !browser.WaitForExit(3000)) browser.Kill();
                    devTools.Dispose();
                }
                else if (browser != null && !browser.HasExited) browser.Kill();
            }
            base.Dispose(disposing);
        }
    }
}
