// Stand-in for the WebView2 runtime: one Chromium page attached over the DevTools protocol. Requests go
// through the Fetch domain (virtual hosts, WebResourceRequested, navigation events), the page's
// window.chrome.webview comes from a start script and a Runtime binding, and every event is raised on
// the UI thread of the control.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private const string Binding = "__webview2Post";

        // window.chrome.webview: postMessage goes to the binding, messages from the host arrive as
        // MessageEvents with data.
        private const string StartScript =
            "(function () {" +
            " var post = window." + Binding + ", target = new EventTarget();" +
            " delete window." + Binding + ";" +
            " window.chrome = window.chrome || {};" +
            " window.chrome.webview = {" +
            "  postMessage: function (value) { post(JSON.stringify(value)); }," +
            "  addEventListener: function (type, handler) { target.addEventListener(type, handler); }," +
            "  removeEventListener: function (type, handler) { target.removeEventListener(type, handler); } };" +
            " Object.defineProperty(window.chrome.webview, '__receive', { value: function (data) {" +
            "  target.dispatchEvent(new MessageEvent('message', { data: data })); } });" +
            "})();";

        private static readonly Dictionary<string, string> FileTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" }, { ".js", "text/javascript; charset=utf-8" },
            { ".mjs", "text/javascript; charset=utf-8" }, { ".css", "text/css; charset=utf-8" },
            { ".json", "application/json" }, { ".svg", "image/svg+xml" }, { ".png", "image/png" },
            { ".jpg", "image/jpeg" }, { ".ico", "image/x-icon" }, { ".wasm", "application/wasm" },
            { ".woff2", "font/woff2" }
        };

        private readonly Control control;
        private readonly CoreWebView2Environment environment;
        private readonly DevToolsConnection devTools;
        private readonly string targetId;
        private readonly string sessionId;
        private readonly Dictionary<string, string> hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Regex> filters = new List<Regex>();
        private readonly Dictionary<long, string> contextFrames = new Dictionary<long, string>();
        private readonly Dictionary<string, string> frameUrls = new Dictionary<string, string>();
        private readonly Queue<bool> popupDecisions = new Queue<bool>();
        private readonly Queue<string> popups = new Queue<string>();
        private int mainDocumentStatus;

        /// <summary>
        /// Nothing in this stub applies these settings to Chromium, whereas in WebView2 each one
        /// changes how the control behaves.
        /// </summary>
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable 0067 // DevTools'ta karşılığı yok: bildirilir, hiç oluşmaz.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
#pragma warning restore 0067
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        internal CoreWebView2(Control control, CoreWebView2Environment environment, DevToolsConnection devTools, string targetId, string sessionId)
        {
            this.control = control;
            this.environment = environment;
            this.devTools = devTools;
            this.targetId = targetId;
            this.sessionId = sessionId;
            devTools.EventReceived += (method, session, parameters) => OnUi(() => OnEvent(method, session, parameters));
        }

        private string DownloadFolder { get { return Path.Combine(environment.UserDataFolder, "indirilenler"); } }

        internal async Task InitializeAsync()
        {
            await devTools.Call("Target.setDiscoverTargets", new Dictionary<string, object> { { "discover", true } });
            await devTools.Call("Browser.setDownloadBehavior", new Dictionary<string, object>
            {
                { "behavior", "allowAndName" }, { "eventsEnabled", true },
                { "downloadPath", DownloadFolder }
            });
            foreach (var domain in new[] { "Page.enable", "Runtime.enable", "Inspector.enable" }) await Page(domain);
            var all = new Dictionary<string, object> { { "urlPattern", "*" } };
            await Page("Fetch.enable", new Dictionary<string, object> { { "patterns", new[] { all } } });
            await Page("Runtime.addBinding", new Dictionary<string, object> { { "name", Binding } });
            await AddScriptToExecuteOnDocumentCreatedAsync(StartScript);
        }

        private Task<Dictionary<string, object>> Page(string method, object parameters = null)
        {
            return devTools.Call(method, parameters, sessionId);
        }

        private void OnUi(Action action)
        {
            try { if (!control.IsDisposed) control.BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The access kind is ignored here, while in WebView2 it decides whether documents of other
        /// origins may load resources from the virtual host.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hostFolders[hostName] = Path.GetFullPath(folderPath);
        }

        /// <summary>
        /// Only the URI pattern is kept and the context and source kinds are ignored, so every
        /// matching request of any resource type raises WebResourceRequested, while WebView2 raises
        /// it only for the given context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var result = await Page("Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object> { { "source", javaScript } });
            return DevToolsConnection.Get<string>(result, "identifier");
        }

        public void Navigate(string uri)
        {
            Page("Page.navigate", new Dictionary<string, object> { { "url", uri } });
        }

        public void Reload()
        {
            Page("Page.reload");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Page("Runtime.evaluate", new Dictionary<string, object>
            { { "expression", "window.chrome.webview.__receive(" + webMessageAsJson + ")" } });
        }

        internal void RaiseProcessFailed(CoreWebView2ProcessFailedKind kind)
        {
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind });
        }

        private void OnEvent(string method, string session, Dictionary<string, object> parameters)
        {
            if (session != null && session != sessionId) return;
            switch (method)
            {
                case "Fetch.requestPaused": OnRequest(parameters); break;
                case "Runtime.executionContextCreated":
                    var context = DevToolsConnection.Get<Dictionary<string, object>>(parameters, "context");
                    var aux = DevToolsConnection.Get<Dictionary<string, object>>(context, "auxData");
                    contextFrames[Convert.ToInt64(context["id"])] = DevToolsConnection.Get<string>(aux, "frameId");
                    break;
                case "Page.frameNavigated":
                    var frame = DevToolsConnection.Get<Dictionary<string, object>>(parameters, "frame");
                    frameUrls[(string)frame["id"]] = (string)frame["url"] + DevToolsConnection.Get<string>(frame, "urlFragment");
                    break;
                case "Runtime.bindingCalled":
                    string frameId, url = null;
                    if ((string)parameters["name"] == Binding
                        && contextFrames.TryGetValue(Convert.ToInt64(parameters["executionContextId"]), out frameId)
                        && frameId != null && frameUrls.TryGetValue(frameId, out url))
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs
                        { Source = url, WebMessageAsJson = (string)parameters["payload"] });
                    break;
                case "Page.loadEventFired":
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs
                    { IsSuccess = mainDocumentStatus < 400, WebErrorStatus = CoreWebView2WebErrorStatus.Unknown });
                    break;
                case "Page.windowOpen":
                    var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)parameters["url"] };
                    NewWindowRequested?.Invoke(this, request);
                    // WebView2 opens no window when a handler sets Handled, but here Chromium
                    // opens the popup anyway. The decision is queued so that ClosePopups can close
                    // that target once it is reported.
                    popupDecisions.Enqueue(request.Handled);
                    ClosePopups();
                    break;
                case "Target.targetCreated":
                    var target = DevToolsConnection.Get<Dictionary<string, object>>(parameters, "targetInfo");
                    if (DevToolsConnection.Get<string>(target, "openerId") != targetId) break;
                    popups.Enqueue((string)target["targetId"]);
                    ClosePopups();
                    break;
                case "Browser.downloadWillBegin":
                    var download = new CoreWebView2DownloadStartingEventArgs();
                    DownloadStarting?.Invoke(this, download);
                    // Only Cancel is acted on here and Handled is ignored, whereas in WebView2
                    // setting Handled hides the default download dialog.
                    if (!download.Cancel) break;
                    devTools.Call("Browser.cancelDownload", new Dictionary<string, object> { { "guid", parameters["guid"] } });
                    // A small download may have finished before the cancel arrived.
                    try { File.Delete(Path.Combine(DownloadFolder, (string)parameters["guid"])); }
                    catch (IOException) { }
                    break;
                case "Inspector.targetCrashed":
                    RaiseProcessFailed(CoreWebView2ProcessFailedKind.RenderProcessExited);
                    break;
            }
        }

        // Page.windowOpen and the new target arrive separately: they are paired in order, and a
        // handled request closes its window.
        private void ClosePopups()
        {
            while (popupDecisions.Count > 0 && popups.Count > 0)
            {
                var popup = popups.Dequeue();
                if (popupDecisions.Dequeue())
                    devTools.Call("Target.closeTarget", new Dictionary<string, object> { { "targetId", popup } });
            }
        }

        private void OnRequest(Dictionary<string, object> paused)
        {
            var requestId = (string)paused["requestId"];
            var request = DevToolsConnection.Get<Dictionary<string, object>>(paused, "request");
            var url = (string)request["url"];
            bool document = DevToolsConnection.Get<string>(paused, "resourceType") == "Document";
            bool main = document && DevToolsConnection.Get<string>(paused, "frameId") == targetId;
            if (document)
            {
                var navigation = new CoreWebView2NavigationStartingEventArgs { Uri = url };
                (main ? NavigationStarting : FrameNavigationStarting)?.Invoke(this, navigation);
                if (navigation.Cancel)
                {
                    Page("Fetch.failRequest", new Dictionary<string, object> { { "requestId", requestId }, { "errorReason", "Aborted" } });
                    if (main)
                        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs
                        { IsSuccess = false, WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
                    return;
                }
            }

            CoreWebView2WebResourceResponse response = null;
            if (filters.Any(filter => filter.IsMatch(url)))
            {
                var args = new CoreWebView2WebResourceRequestedEventArgs
                { Request = new CoreWebView2WebResourceRequest { Uri = url, Method = (string)request["method"] } };
                WebResourceRequested?.Invoke(this, args);
                response = args.Response;
            }
            Uri uri;
            string folder;
            if (response == null && Uri.TryCreate(url, UriKind.Absolute, out uri) && hostFolders.TryGetValue(uri.Host, out folder))
                response = FolderFile(folder, Uri.UnescapeDataString(uri.AbsolutePath));
            if (main)
                mainDocumentStatus = response == null ? 200 : response.StatusCode;
            if (response == null)
                Page("Fetch.continueRequest", new Dictionary<string, object> { { "requestId", requestId } });
            else
                Task.Run(() => Fulfill(requestId, response));
        }

        private CoreWebView2WebResourceResponse FolderFile(string folder, string path)
        {
            var file = Path.GetFullPath(Path.Combine(folder, path.TrimStart('/')));
            string type;
            if (!file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                return environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            return environment.CreateWebResourceResponse(File.OpenRead(file), 200, "OK",
                FileTypes.TryGetValue(Path.GetExtension(file), out type) ? "Content-Type: " + type : "");
        }

        private void Fulfill(string requestId, CoreWebView2WebResourceResponse response)
        {
            var body = new MemoryStream();
            if (response.Content != null)
                using (response.Content) response.Content.CopyTo(body);
            var headers = (response.HeaderText ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(new[] { ':' }, 2))
                .Where(pair => pair.Length == 2)
                .Select(pair => new Dictionary<string, object> { { "name", pair[0].Trim() }, { "value", pair[1].Trim() } })
                .ToList();
            var parameters = new Dictionary<string, object>
            {
                { "requestId", requestId }, { "responseCode", response.StatusCode }, { "responseHeaders", headers },
                { "body", Convert.ToBase64String(body.ToArray()) }
            };
            if (!string.IsNullOrEmpty(response.ReasonPhrase)) parameters["responsePhrase"] = response.ReasonPhrase;
            Page("Fetch.fulfillRequest", parameters);
        }
    }
}
