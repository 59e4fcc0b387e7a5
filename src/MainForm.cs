/*
 * Hosts the app's web interface in a WebView2 control and acts as its shell window. The
 * constructor restores or computes the window bounds and subscribes to the IncomingFiles queue.
 * OnLoad then creates the WebView2 environment, restricts browser settings, wires Bridge for web
 * messages and FileServer for requests to FileRegistry.Host, and navigates to the app page. Files
 * forwarded by later launches wait in IncomingFiles until webViewReady is set, and then go to the
 * bridge. Navigation and permission handlers keep the page on app addresses, and OnFormClosing
 * asks about unsaved work and saves the window placement to Settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Peldador.Pdf
{
    // WebView2 penceresi.
    internal sealed class MainForm : Form
    {
        public string RuntimeVersion { get; private set; }
        public Settings Settings { get; private set; }

        /// <summary>
        /// When true, a close started by the user asks for confirmation, unless closingFromApp is
        /// set.
        /// </summary>
        public bool Dirty { get; set; }
        /// <summary>
        /// Main returns this value as the process exit code; this form sets 4 when WebView2 fails
        /// to start and 5 when its process fails in test mode.
        /// </summary>
        public int ExitCode { get; set; } = 0;
        /// <summary>
        /// Stays null until OnLoad has finished wiring handlers, so Post cannot reach the browser
        /// before it is configured.
        /// </summary>
        public CoreWebView2 Core => webViewReady ? webView.CoreWebView2 : null;
        // İlk gezinmenin tamamlandığı an (süreç başlangıcından, ms).
        public long NavigationCompletedMilliseconds = -1;

        private readonly StartupOptions options;
        private readonly WebView2 webView;
        private CoreWebView2Environment environment;
        private Bridge bridge;
        private FileServer fileServer;
        /// <summary>
        /// Set only after every handler and the startup script are registered; Core and
        /// DrainIncomingFiles stay inert until then.
        /// </summary>
        private bool webViewReady;
        /// <summary>
        /// Lets OnFormClosing skip the unsaved-changes prompt when the code itself starts the
        /// close.
        /// </summary>
        private bool closingFromApp;
        private string documentTitle;

        /// <summary>
        /// Last state other than minimized; it starts as Normal, the enum default, and is used to
        /// restore from minimized and to decide the saved Maximized flag.
        /// </summary>
        private FormWindowState lastVisibleState;
        /// <summary>
        /// Bounds of the window in its normal state, kept while the window is maximized or
        /// minimized so the restored size can be saved.
        /// </summary>
        private Rectangle normalBounds;

        /// <summary>
        /// Context menu item names that OnContextMenuRequested keeps besides separators and
        /// spell-check items; matching ignores case.
        /// </summary>
        private static readonly HashSet<string> TextMenuItems = new HashSet<string>(
            new[] { "copy", "cut", "paste", "pasteAndMatchStyle", "selectAll", "undo", "redo", "emoji" },
            StringComparer.OrdinalIgnoreCase);

        public MainForm(StartupOptions options, string runtimeVersion)
        {
            this.options = options;
            RuntimeVersion = runtimeVersion;
            // Test mode starts from default settings and never reads the stored ones;
            // OnFormClosing also skips saving in that mode.
            Settings = options.TestMode ? new Settings() : Settings.Load();

            Text = Program.ProductName;
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(640, 480);
            BackColor = Color.White;

            // A missing or unreadable embedded icon is not fatal; the form keeps its default icon.
            try
            {
                using (var icon = typeof(MainForm).Assembly.GetManifestResourceStream("PeldadorPdf.ico"))
                    if (icon != null) Icon = new Icon(icon);
            }
            catch
            { }

            StartPosition = FormStartPosition.Manual;
            var work = Screen.PrimaryScreen.WorkingArea;
            // Test mode puts a 940 × 700 window in the bottom-right corner of the primary working
            // area, with a 20-pixel margin on each of those two sides.
            if (options.TestMode)
                Bounds = new Rectangle(work.Right - 960, work.Bottom - 720, 940, 700);
            else if (Settings.WindowBounds.HasValue && Settings.IsOnScreen(Settings.WindowBounds.Value))
            {
                // Saved bounds are used only when Settings.IsOnScreen accepts them, and the saved
                // maximized flag is applied on top of them.
                Bounds = Settings.WindowBounds.Value;
                if (Settings.Maximized) WindowState = FormWindowState.Maximized;
            }
            else
            {
                // Otherwise the window is centred at 85% × 90% of the working area, capped at 1400
                // × 950; for example, a 1920 × 1040 area gives 1400 × 936 at offset (260, 52).
                var width = Math.Min(1400, (int)(work.Width * 0.85));
                var height = Math.Min(950, (int)(work.Height * 0.9));
                Bounds = new Rectangle(work.Left + (work.Width - width) / 2, work.Top + (work.Height - height) / 2, width, height);
            }
            // Seeds normalBounds in case the window closes before any Resize or Move event.
            normalBounds = Bounds;

            webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.White
            };
            Controls.Add(webView);

            // Both events keep normalBounds and lastVisibleState current for
            // BringToFrontFromOtherLaunch and OnFormClosing.
            Resize += (s, e) => TrackBounds();
            Move += (s, e) => TrackBounds();

            IncomingFiles.Arrived += OnIncomingFiles;
        }

        // Test kipinde pencere gösterilirken odak almaz.
        protected override bool ShowWithoutActivation => options != null && options.TestMode;

        /// <summary>
        /// Records bounds only in the Normal state, so a maximized or minimized window never
        /// overwrites the restored size.
        /// </summary>
        private void TrackBounds()
        {
            if (WindowState == FormWindowState.Normal) normalBounds = Bounds;
            if (WindowState != FormWindowState.Minimized) lastVisibleState = WindowState;
        }

        /// <summary>
        /// Because this override is async void, any failure while creating WebView2 is caught here
        /// and ends the app with exit code 4 rather than propagating.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            AppPaths.CleanOldTemp();
            try
            {
                // The user-data folder must exist before CreateAsync uses it; a null browser
                // folder makes WebView2 use the installed runtime.
                AppPaths.Ensure(AppPaths.WebViewData);
                var envOptions = new CoreWebView2EnvironmentOptions
                {
                    Language = "tr-TR"
                };
                // The tr-TR language setting sets the display language of browser-drawn UI, such
                // as the context menu.
                environment = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewData, envOptions);
                await webView.EnsureCoreWebView2Async(environment);
            }
            catch (Exception error)
            {
                Log.Write("WebView2 başlatılamadı: " + error);
                if (!options.TestMode)
                    MessageBox.Show(this, "DALRAREN PDF'in görüntüleme bileşeni başlatılamadı:\n\n" + error.Message,
                        Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // closingFromApp suppresses the unsaved-changes prompt, and Main returns 4.
                ExitCode = 4;
                closingFromApp = true;
                Close();
                return;
            }

            var core = webView.CoreWebView2;
            var coreSettings = core.Settings;
            // Dev tools and browser accelerator keys are on only in developer mode; zoom, swipe
            // navigation, autofill and host objects stay off, so the page talks to the host
            // through web messages.
            coreSettings.AreDevToolsEnabled = options.DeveloperMode;
            coreSettings.AreDefaultContextMenusEnabled = true;
            coreSettings.IsStatusBarEnabled = false;
            coreSettings.IsZoomControlEnabled = false;
            coreSettings.IsPinchZoomEnabled = false;
            coreSettings.AreBrowserAcceleratorKeysEnabled = options.DeveloperMode;
            coreSettings.IsPasswordAutosaveEnabled = false;
            coreSettings.IsGeneralAutofillEnabled = false;
            coreSettings.IsSwipeNavigationEnabled = false;
            coreSettings.AreHostObjectsAllowed = false;
            coreSettings.IsWebMessageEnabled = true;
            coreSettings.IsScriptEnabled = true;

            // Bridge must exist before FileServer, which takes its Files registry.
            bridge = new Bridge(this, options);
            fileServer = new FileServer(environment, bridge.Files);

            // App files are served from AppFolder under Bridge.AppHost, and every request to
            // FileRegistry.Host, from any context, goes to fileServer.Handle.
            core.SetVirtualHostNameToFolderMapping(Bridge.AppHost, AppPaths.AppFolder,
                CoreWebView2HostResourceAccessKind.DenyCors);
            core.AddWebResourceRequestedFilter("https://" + FileRegistry.Host + "/*",
                CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += fileServer.Handle;
            core.WebMessageReceived += bridge.OnMessage;
            core.PermissionRequested += OnPermissionRequested;
            // In developer mode the full browser context menu is kept.
            if (!options.DeveloperMode)
                core.ContextMenuRequested += OnContextMenuRequested;
            // Every download is cancelled without showing any download UI.
            core.DownloadStarting += (s, a) => { a.Cancel = true; a.Handled = true; };
            core.NewWindowRequested += OnNewWindowRequested;
            core.NavigationStarting += OnNavigationStarting;
            core.FrameNavigationStarting += OnFrameNavigationStarting;
            // Only the first completion time is stored, with -1 meaning none yet; failed loads are
            // logged with their error status.
            core.NavigationCompleted += (s, a) =>
            {
                if (NavigationCompletedMilliseconds < 0) NavigationCompletedMilliseconds = Program.Uptime.ElapsedMilliseconds;
                if (!a.IsSuccess) Log.Write("Sayfa yüklenemedi: " + a.WebErrorStatus);
            };
            core.ProcessFailed += OnProcessFailed;

            // Runs before page scripts in every new document, giving the page a frozen object with
            // the platform and Program.Version; it is awaited so the first navigation already has
            // it.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.__peldadorHostInfo=Object.freeze({platform:'windows',version:'" + Program.Version + "'});");

            // Set before Navigate and before the drain below, so files queued during startup reach
            // the bridge.
            webViewReady = true;
            var url = Bridge.AppOrigin + "index.html";
            // Test mode tells the page to run automatically and passes the test certificates,
            // joined with commas, as one escaped query value.
            if (options.TestMode)
                url += "?otomatik=1&sertifika=" + Uri.EscapeDataString(string.Join(",", options.TestCertificates));
            core.Navigate(url);
            Log.Write("WebView2 hazır (çalışma zamanı " + RuntimeVersion + "), " + Program.Uptime.ElapsedMilliseconds + " ms.");
            DrainIncomingFiles();
        }

        /// <summary>
        /// Messages are dropped while Core is null, and send failures are logged rather than
        /// thrown.
        /// </summary>
        public void Post(string json)
        {
            var core = Core;
            if (core == null) return;
            try
            {
                core.PostWebMessageAsJson(json);
            }
            catch (Exception error)
            {
                Log.Write("İleti gönderilemedi: " + error.Message);
            }
        }

        public void SetDocumentTitle(string title)
        {
            // A null or blank title leaves only the product name. For example, "  a.pdf " becomes
            // "a.pdf — DALRAREN PDF".
            documentTitle = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
            Text = documentTitle == null ? Program.ProductName : documentTitle + " — " + Program.ProductName;
        }

        /// <summary>
        /// Closes without the unsaved-changes prompt in OnFormClosing.
        /// </summary>
        public void CloseFromApp()
        {
            closingFromApp = true;
            Close();
        }

        // ----------------------------------- olaylar -------

        private void OnIncomingFiles()
        {
            // BeginInvoke queues the drain on the form's thread whichever thread raises Arrived;
            // before the handle exists nothing is queued, and OnLoad drains the queue itself.
            if (IsHandleCreated) BeginInvoke(new Action(DrainIncomingFiles));
        }

        /// <summary>
        /// Empties IncomingFiles; an empty list opens nothing but still counts as an arrival, so a
        /// launch without files still brings the window forward.
        /// </summary>
        private void DrainIncomingFiles()
        {
            if (!webViewReady) return;
            List<string> files;
            bool arrived = false;
            while (IncomingFiles.TryDequeue(out files))
            {
                arrived = true;
                if (files.Count > 0) bridge.OpenFilesFromOtherInstance(files);
            }
            if (arrived) BringToFrontFromOtherLaunch();
        }

        // İkinci açılıştan dosya gelince pencere öne getirilir; pencere etkin
        // olamazsa görev çubuğu düğmesi yanıp söner.
        private void BringToFrontFromOtherLaunch()
        {
            // Test mode never raises the window, matching ShowWithoutActivation.
            if (options.TestMode) return;
            // Restores the state seen before minimizing, for example Maximized rather than Normal.
            if (WindowState == FormWindowState.Minimized) WindowState = lastVisibleState;
            Show();
            Activate();
            NativeMethods.SetForegroundWindow(Handle);
            if (ActiveForm != this) NativeMethods.FlashWindow(Handle, true);
        }

        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Kamera ve pano okuma yalnızca uygulamanın kendi sayfasına verilir;
            // diğer tüm izinler reddedilir.
            bool fromApp = Bridge.IsAppUri(e.Uri);
            switch (e.PermissionKind)
            {
                case CoreWebView2PermissionKind.Camera:
                case CoreWebView2PermissionKind.ClipboardRead:
                    e.State = fromApp ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                    break;
                default:
                    e.State = CoreWebView2PermissionState.Deny;
                    break;
            }
            // The decision is not stored in the profile, so every later request passes through
            // this handler again.
            e.SavesInProfile = false;
            Log.Write("İzin isteği: " + e.PermissionKind + " → " + e.State);
        }

        /// <summary>
        /// Strips the browser menu down to separators, the names in TextMenuItems and names
        /// starting with "spell"; loops run backwards so RemoveAt never shifts items still to be
        /// visited.
        /// </summary>
        private void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            var items = e.MenuItems;
            for (int index = items.Count - 1; index >= 0; index--)
            {
                var item = items[index];
                bool keep = item.Kind == CoreWebView2ContextMenuItemKind.Separator
                    || TextMenuItems.Contains(item.Name)
                    || item.Name.StartsWith("spell", StringComparison.OrdinalIgnoreCase);
                if (!keep) items.RemoveAt(index);
            }
            // Art arda ayraçları ve baş/son ayraçları da temizle.
            for (int index = items.Count - 1; index >= 0; index--)
            {
                bool separator = items[index].Kind == CoreWebView2ContextMenuItemKind.Separator;
                // Edges are measured against the current count, which shrinks as items go; for
                // example, [separator, copy, separator, separator, paste, separator] ends as
                // [copy, separator, paste].
                bool atEdge = index == 0 || index == items.Count - 1;
                bool afterSeparator = index > 0 && items[index - 1].Kind == CoreWebView2ContextMenuItemKind.Separator;
                if (separator && (atEdge || afterSeparator)) items.RemoveAt(index);
            }
            // Marking an emptied menu as handled keeps it from appearing at all.
            if (items.Count == 0) e.Handled = true;
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // No popup window is ever created; only addresses accepted by OpenIfExternal leave the
            // app.
            e.Handled = true;
            OpenIfExternal(e.Uri);
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // App addresses load in place, and ResetReady runs for each such top-level navigation,
            // including reloads.
            if (Bridge.IsAppUri(e.Uri))
            {
                bridge?.ResetReady();
                return;
            }
            // Any other top-level navigation is cancelled and opened outside the app when
            // OpenIfExternal accepts it.
            e.Cancel = true;
            OpenIfExternal(e.Uri);
        }

        private void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // A null URI becomes empty and is cancelled; blocked frame loads are never opened
            // externally.
            string uri = e.Uri ?? "";
            if (Bridge.IsAppUri(uri)
                || uri.StartsWith("https://" + FileRegistry.Host + "/", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return;
            e.Cancel = true;
        }

        /// <summary>
        /// Only absolute http, https and mailto addresses reach Program.OpenLink; hosts ending in
        /// .hukbispdf.local and strings that do not parse are dropped, and launch errors are only
        /// logged.
        /// </summary>
        private static void OpenIfExternal(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var target)) return;
            if (target.Host.EndsWith(".hukbispdf.local", StringComparison.OrdinalIgnoreCase)) return;
            if (target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttp
                && target.Scheme != Uri.UriSchemeMailto) return;
            try
            {
                Program.OpenLink(target.AbsoluteUri);
            }
            catch (Exception error)
            {
                Log.Write("Bağlantı açılamadı: " + error.Message);
            }
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            Log.Write("WebView2 süreci hata verdi: " + e.ProcessFailedKind);
            // In test mode a failed process ends the run with exit code 5 and no dialog.
            if (options.TestMode) { ExitCode = 5; CloseFromApp(); return; }
            switch (e.ProcessFailedKind)
            {
                // A lost browser process closes the window without the save prompt; exited or hung
                // renderers offer a reload, and other failure kinds are only logged.
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    MessageBox.Show(this, "Görüntüleme bileşeni beklenmedik şekilde kapandı. DALRAREN PDF'i yeniden açın.",
                        Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    CloseFromApp();
                    break;
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                    if (MessageBox.Show(this, "Sayfa yanıt vermiyor. Yeniden yüklensin mi?\n\nKaydedilmemiş değişiklikler kaybolabilir.",
                            Program.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        Core?.Reload();
                    break;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The prompt appears only when the user closes a dirty document; No is the default
            // button, and any answer other than Yes cancels the close.
            if (!closingFromApp && Dirty && e.CloseReason == CloseReason.UserClosing)
            {
                var answer = MessageBox.Show(this,
                    "Kaydedilmemiş değişiklikler var.\n\nKaydetmeden kapatmak istiyor musunuz?",
                    Program.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes) { e.Cancel = true; return; }
            }
            // base.OnFormClosing raises the FormClosing handlers, which may still cancel, so
            // nothing is saved or disposed until after that check.
            base.OnFormClosing(e);
            if (e.Cancel) return;
            if (!options.TestMode)
            {
                // A maximized or minimized window saves its normal bounds; Maximized is also true
                // when the window was minimized from maximized.
                Settings.WindowBounds = WindowState != FormWindowState.Normal ? normalBounds : Bounds;
                Settings.Maximized = WindowState == FormWindowState.Maximized
                    || (WindowState == FormWindowState.Minimized && lastVisibleState == FormWindowState.Maximized);
                Settings.Save();
            }
            // Stops Arrived from scheduling drains on a form that is closing.
            IncomingFiles.Arrived -= OnIncomingFiles;
            bridge?.Dispose();
        }
    }
}
