/*
 * Carries JSON messages between the page hosted in WebView2 and native code. Each request from the
 * app origin carries an id, a cmd name and an args object; it is routed by Dispatch and answered
 * with a reply holding the same id and either a result or an error. Events such as opened files or
 * scan progress go out through PostEvent, but until the page sends its first message they wait in
 * a queue, which MarkReady flushes in order; ResetReady makes the queue collect again. Files
 * handed to the page are registered in a FileRegistry, so the page refers to them by token and
 * URL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Peldador.Pdf.Signing;

namespace Peldador.Pdf
{
    internal sealed class Bridge : IDisposable
    {
        /// <summary>
        /// Virtual host name for the page; IsAppUri accepts only message sources that begin with
        /// this origin, compared case-insensitively.
        /// </summary>
        public const string AppHost = "uygulama.hukbispdf.local";
        public const string AppOrigin = "https://" + AppHost + "/";

        private readonly MainForm form;
        private readonly StartupOptions options;
        private readonly FileRegistry files = new FileRegistry();
        private readonly SaveManager saves;
        /// <summary>
        /// Serialized events held until the page is ready; MarkReady sends them in the order they
        /// were added.
        /// </summary>
        private readonly List<string> pendingEvents = new List<string>();
        private bool spaReady;
        /// <summary>
        /// Uptime in milliseconds when the first message arrived; it stays -1 until then, is set
        /// only once and is reported in the test result.
        /// </summary>
        internal long FirstMessageMilliseconds = -1;

        internal FileRegistry Files { get { return files; } }

        internal Bridge(MainForm form, StartupOptions options)
        {
            this.form = form;
            this.options = options;
            saves = new SaveManager(form, files);
            signing = new SigningService(form);
        }

        internal static bool IsAppUri(string uri)
        {
            return uri != null && uri.StartsWith(AppOrigin, StringComparison.OrdinalIgnoreCase);
        }

        // Sonraki iletiye kadar olaylar yeniden sıraya alınır.
        internal void ResetReady()
        {
            spaReady = false;
        }

        /// <summary>
        /// This is async void because it is an event handler, so errors from Dispatch are turned
        /// into error replies inside this method.
        /// </summary>
        public async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!IsAppUri(e.Source)) { Log.Write("Yabancı kaynaktan ileti yok sayıldı."); return; }
            string raw;
            try
            {
                raw = e.WebMessageAsJson;
                // When the page posts a string instead of an object, WebMessageAsJson is a JSON
                // string literal, so it is unwrapped once to get the JSON text inside; for example
                // "\"{...}\"" becomes "{...}".
                if (raw != null && raw.StartsWith("\"", StringComparison.Ordinal)) raw = Json.Parse(raw) as string;
            }
            catch { return; }

            Dictionary<string, object> msg = null;
            // A parse failure leaves msg null, which is answered below as an invalid request.
            try { msg = Json.ParseObject(raw); } catch { }
            var id = Json.Str(msg, "id");
            var cmd = Json.Str(msg, "cmd");
            var args = Json.Obj(msg, "args") ?? new Dictionary<string, object>();
            // Any message, even a malformed one, marks the page ready, because its arrival shows
            // the page is running.
            MarkReady();

            if (msg == null || string.IsNullOrEmpty(cmd))
            {
                // Without an id the page could not match a reply, so none is sent.
                if (id != null) Reply(id, false, null, "Geçersiz istek");
                return;
            }
            // Tarama gibi bloke eden komutlar ileti döngüsünü kilitlemesin.
            await Task.Yield();
            try
            {
                var result = await Dispatch(cmd, args);
                Reply(id, true, result ?? new Dictionary<string, object>(), null);
            }
            catch (BridgeException bridgeError)
            {
                // The BridgeException message goes to the page unchanged and is not logged;
                // Cancelled adds the cancelled flag.
                Reply(id, false, null, bridgeError.Message, bridgeError.Cancelled);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged in full, but only their message reaches the
                // page.
                Log.Write("Komut hatası (" + cmd + "): " + ex);
                Reply(id, false, null, "Beklenmeyen hata: " + ex.Message);
            }
        }

        private void MarkReady()
        {
            if (spaReady) return;
            spaReady = true;
            // Measured only on the first transition to ready, even if ResetReady later clears
            // spaReady.
            if (FirstMessageMilliseconds < 0) FirstMessageMilliseconds = Program.Uptime.ElapsedMilliseconds;
            foreach (var json in pendingEvents) form.Post(json);
            pendingEvents.Clear();
        }

        private void Reply(string id, bool ok, object result, string error, bool cancelled = false)
        {
            // On success the envelope has id, ok and result; on failure it has id, ok false and
            // error, plus cancelled true when requested.
            var envelope = new Dictionary<string, object> { { "id", id }, { "ok", ok } };
            if (ok) envelope["result"] = result;
            else
            {
                envelope["error"] = error;
                if (cancelled) envelope["cancelled"] = true;
            }
            form.Post(Json.Serialize(envelope));
        }

        internal void PostEvent(string name, object data)
        {
            var envelope = new Dictionary<string, object> { { "event", name } };
            if (data != null) envelope["data"] = data;
            var json = Json.Serialize(envelope);
            // Before the page is ready the event is queued rather than dropped, and it is sent
            // later by MarkReady.
            if (spaReady) form.Post(json); else pendingEvents.Add(json);
        }

        // Tek örneğe çoklu dosya açma isteği başka bir süreçten gelirse.
        internal void OpenFilesFromOtherInstance(List<string> paths)
        {
            var described = new List<object>();
            foreach (var path in paths)
            {
                // Registered as non-temporary, so the file gets a persistentKey and can be saved
                // in place if writable. A path that fails is logged and skipped, so the remaining
                // files still open.
                try { described.Add(files.RegisterAndDescribe(path, temporary: false)); }
                catch (Exception ex) { Log.Write("Dosya açılamadı: " + ex.Message); }
            }
            // No event is posted if every path failed.
            if (described.Count > 0) PostEvent("openFiles", new Dictionary<string, object> { { "files", described } });
        }

        private async Task<object> Dispatch(string cmd, Dictionary<string, object> args)
        {
            // Commands available in every mode; a handler that returns null is answered with an
            // empty object by OnMessage.
            switch (cmd)
            {
                case "hello": return Hello();
                case "launchFiles":
                    return new Dictionary<string, object> { { "files", Describe(options.Files) } };
                case "pickFiles": return PickFiles(args);
                case "reopen": return Reopen(args);
                case "saveBegin": return saves.Begin(args);
                case "saveChunk": return await saves.Chunk(args);
                case "saveEnd": return await saves.End(args);
                case "scanWia": return await ScanWia(args);
                case "cardCertificates": return await signing.ListAsync(args);
                case "cardSignerInfo": return await signing.SignerInfoAsync(args);
                case "cardSignDigest":
                    // Throws before signing starts to block it; outside test mode it does nothing.
                    GuardTestSignature(args);
                    return await signing.SignDigestAsync(args);

                case "openExternal": return OpenExternal(args);
                case "setTitle": form.SetDocumentTitle(Json.Str(args, "title")); return null;
                case "setDirty": form.Dirty = Json.Bool(args, "dirty"); return null;
                case "secureGet":
                    return new Dictionary<string, object> { { "value", SecureStore.Get(Json.Str(args, "key")) } };
                case "secureSet":
                    SecureStore.Set(Json.Str(args, "key"), Json.Str(args, "value"));
                    return null;
                case "exitApp":
                    // BeginInvoke queues the close on the UI thread, so it runs later rather than
                    // inside this call.
                    form.BeginInvoke(new Action(form.CloseFromApp));
                    return null;
            }
            // Test-only commands; outside test mode these names fall through to the
            // unsupported-command error like any unknown name.
            if (options.TestMode)
            {
                switch (cmd)
                {
                    case "__testBitti": return FinishTest(args);
                    case "__ikinciOrnek": return await SpawnSecondInstance();
                    case "__imzaOzTesti":
                        return await Task.Run(() => SigningSelfTest.Run());
                    case "__yedekler": return Backups();
                    case "__kartKilidiTesti":
                        return await CardLock.SelfTestAsync();
                }
            }
            throw new BridgeException("Desteklenmeyen komut");
        }

        /// <summary>
        /// Created in the constructor and used by the three card commands.
        /// </summary>
        private readonly SigningService signing;

        /// <summary>
        /// Feature flags tell the page which native capabilities this host offers; wiaScan is read
        /// from WiaScanner on each call.
        /// </summary>
        private Dictionary<string, object> Hello()
        {
            return new Dictionary<string, object>
            {
                { "platform", "windows" },
                { "version", Program.Version },
                { "features", new Dictionary<string, object>
                {
                    { "cameraScan", false },
                    { "webCamera", true },
                    { "wiaScan", WiaScanner.IsAvailable },
                    { "cardSign", true },
                    { "cardMethods", new[] { "pkcs11", "dinleyici", "windows" } },
                    { "nativePrint", false },
                    { "share", true },
                    { "saveInPlace", true },
                    { "openWith", true }
                } },
                { "runtimeVersion", form.RuntimeVersion },
                { "os", Environment.OSVersion.VersionString },
                { "test", options.TestMode }
            };
        }

        private List<object> Describe(IEnumerable<string> paths)
        {
            var list = new List<object>();
            foreach (var path in paths)
            {
                // Missing paths are skipped silently, so the list may be shorter than the input.
                if (!File.Exists(path)) continue;
                list.Add(files.RegisterAndDescribe(path));
            }
            return list;
        }

        private object PickFiles(Dictionary<string, object> args)
        {
            var selected = FilePicker.Show(form,
                Json.Bool(args, "multiple"),
                Json.StrList(args, "accept"),
                form.Settings);
            // A closed dialog yields an empty list plus cancelled true instead of an error.
            if (selected == null) return new Dictionary<string, object> { { "files", new List<object>() }, { "cancelled", true } };
            return new Dictionary<string, object> { { "files", Describe(selected) } };
        }

        private object Reopen(Dictionary<string, object> args)
        {
            var key = Json.Str(args, "persistentKey");
            string full;
            // Only rooted paths are accepted; a blank or relative key, or one that GetFullPath
            // rejects, ends as an invalid-key error.
            try { full = string.IsNullOrWhiteSpace(key) || !Path.IsPathRooted(key) ? null : Path.GetFullPath(key); }
            catch { full = null; }
            if (full == null) throw new BridgeException("Geçersiz dosya anahtarı.");
            if (!File.Exists(full)) throw new BridgeException("Dosya bulunamadı veya taşınmış: " + Path.GetFileName(full));
            // A path registered earlier gets its existing token back.
            return new Dictionary<string, object> { { "file", files.RegisterAndDescribe(full) } };
        }

        // Taranan her sayfa istemciye scanProgress olayıyla duyurulur.
        private async Task<object> ScanWia(Dictionary<string, object> args)
        {
            // An out-of-range dpi such as 50 or 1200 falls back to 200, and an unknown color such
            // as "sepia" falls back to "color", instead of failing.
            var dpi = (int)Json.Long(args, "dpi", 200);
            if (dpi < 100 || dpi > 600) dpi = 200;
            var color = Json.Str(args, "color") ?? "color";
            if (color != "color" && color != "gray" && color != "bw") color = "color";
            var probe = Json.Bool(args, "yalnizKontrol");
            // The callback passes each page number to the UI thread through BeginInvoke before
            // posting, so PostEvent and its queue are handled there.
            var scan = await WiaScanner.ScanAsync(dpi, color, Json.Bool(args, "feeder"), probe,
                delegate(int page)
                {
                    form.BeginInvoke(new Action(delegate
                    {
                        PostEvent("scanProgress", new Dictionary<string, object>
                        { { "page", page }, { "status", "tarandi" } });
                    }));
                });
            // A probe only reports the device count and returns before any pages are read.
            if (probe) return new Dictionary<string, object> { { "devices", scan.DeviceCount } };
            if (scan.CancelledByUser) return new Dictionary<string, object> { { "cancelled", true } };
            var list = new List<object>();
            foreach (var page in scan.Pages)
            {
                // Scanned pages are registered as temporary, so they report canSave false and no
                // persistentKey.
                var entry = files.RegisterAndDescribe(page.Path, temporary: true);
                entry["width"] = page.Width;
                entry["height"] = page.Height;
                list.Add(entry);
            }
            return new Dictionary<string, object> { { "pages", list } };
        }

        private static object OpenExternal(Dictionary<string, object> args)
        {
            var url = Json.Str(args, "url");
            Uri uri;
            // Only absolute http, https, mailto and tel links are opened; any other scheme, such
            // as file, is refused.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp &&
                 uri.Scheme != Uri.UriSchemeMailto && uri.Scheme != "tel"))
                throw new BridgeException("Bu bağlantı açılamaz.");
            Program.OpenLink(uri.AbsoluteUri);
            return null;
        }

        // Test kipinde yalnız test sertifikalarıyla imza atılabilir.
        private void GuardTestSignature(Dictionary<string, object> args)
        {
            if (!options.TestMode) return;
            // The id must be "windows:" followed by a value that, in upper case, is listed in
            // TestCertificates; for example "windows:ab12" passes only if "AB12" is listed. A
            // missing id becomes an empty string and fails.
            var certId = Json.Str(args, "certId") ?? "";
            if (!certId.StartsWith("windows:", StringComparison.Ordinal) ||
                !options.TestCertificates.Contains(certId.Substring("windows:".Length).ToUpperInvariant()))
                throw new BridgeException("TEST kipi: yalnız test sertifikasıyla imza atılabilir.");
        }

        private object FinishTest(Dictionary<string, object> args)
        {
            // The page's report gains a host section and is written as UTF-8 without a byte order
            // mark.
            var report = Json.Obj(args, "rapor") ?? new Dictionary<string, object>();
            report["host"] = new Dictionary<string, object>
            {
                { "version", Program.Version },
                { "runtimeVersion", form.RuntimeVersion },
                { "firstMessageMs", FirstMessageMilliseconds },
                { "navigationCompletedMs", form.NavigationCompletedMilliseconds },
                { "uptimeMs", Program.Uptime.ElapsedMilliseconds },
                { "dataRoot", AppPaths.DataRoot },
                { "appFolder", AppPaths.AppFolder },
                { "process64", Environment.Is64BitProcess },
                { "cardLock", CardLock.MutexName }
            };
            File.WriteAllText(options.TestOutput, Json.Serialize(report), new System.Text.UTF8Encoding(false));
            // The exit code is 0 only when the report's ok flag is true; otherwise it is 1.
            form.ExitCode = Json.Bool(report, "ok") ? 0 : 1;
            return new Dictionary<string, object> { { "path", options.TestOutput } };
        }

        private Task<object> SpawnSecondInstance()
        {
            if (options.Files.Count == 0) throw new BridgeException("TEST: başlangıç dosyası yok.");
            var scratch = Path.Combine(AppPaths.DataRoot, "test-ikinci");
            AppPaths.Ensure(scratch);
            var source = options.Files[0];
            // Fixed file name in the scratch folder, overwritten on each run.
            var copy = Path.Combine(scratch, "İkinci örnek ğüşiöç.pdf");
            File.Copy(source, copy, true);
            // The second process gets the same channel and data root; the data root and the copy
            // path are wrapped in quotes so spaces stay inside one argument.
            var psi = new ProcessStartInfo(AppPaths.ExePath,
                "--kanal=" + options.Channel + " \"--veri-kok=" + AppPaths.DataRoot + "\" \"" + copy + "\"")
            { UseShellExecute = false };
            // The wait runs on a pool thread, not the UI thread; if the process has not exited
            // after 15 seconds, exited is false and exitCode is -1.
            return Task.Run<object>(delegate
            {
                using (var process = Process.Start(psi))
                {
                    var exited = process.WaitForExit(15000);
                    return new Dictionary<string, object>
                    { { "path", copy }, { "exited", exited }, { "exitCode", exited ? process.ExitCode : -1 } };
                }
            });
        }

        private static object Backups()
        {
            // Lists only top-level files of the backup folder with name and size; a missing folder
            // gives an empty list.
            var list = Directory.Exists(AppPaths.BackupDir)
                ? new DirectoryInfo(AppPaths.BackupDir).GetFiles().Select(delegate(FileInfo f)
                  { return (object)new Dictionary<string, object> { { "name", f.Name }, { "size", f.Length } }; }).ToList()
                : new List<object>();
            return new Dictionary<string, object> { { "backups", list } };
        }

        public void Dispose()
        {
            // Only the save manager is disposed here.
            saves.Dispose();
        }
    }
}
