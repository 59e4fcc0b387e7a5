/*
 * Answers the page's requests for registered files by intercepting them. Handle has the signature
 * of a WebResourceRequested handler and looks the first path segment up in FileRegistry. It
 * replies with a read stream over the entry's path, a type that MimeTypes picks from the entry's
 * name, and CORS and no-store headers. A request with an unparsable URI or any other host is left
 * without a response, so the control loads it as usual.
 */
using System;
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace Peldador.Pdf
{
    /// <summary>
    /// https://dosya.hukbispdf.local/&lt;belirteç&gt;/&lt;ad&gt; isteklerini kayıtlı dosyanın baytlarıyla yanıtlar.
    /// Uygulama sayfası dosyayı başka kökenden okuduğu için CORS başlığı eklenir.
    /// </summary>
    internal sealed class FileServer
    {
        private readonly CoreWebView2Environment environment;
        private readonly FileRegistry registry;

        public FileServer(CoreWebView2Environment environment, FileRegistry registry)
        {
            this.environment = environment;
            this.registry = registry;
        }

        public void Handle(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            Uri uri;
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri)
                || !string.Equals(uri.Host, FileRegistry.Host, StringComparison.OrdinalIgnoreCase))
                return;
            // İlk yol öğesi belirteçtir; ad yalnız okunaklılık içindir.
            var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A path /abc/ek.pdf splits into "abc" and "ek.pdf", so only "abc" is looked up; a
            // bare / gives no segment and ends in a 404.
            var entry = segments.Length > 0 ? registry.Get(segments[0]) : null;
            var cors = "Access-Control-Allow-Origin: https://" + Bridge.AppHost + "\r\nCache-Control: no-store";
            Stream content = null;
            try
            {
                // Okurken de kaydetmenin dosyayı değiştirebilmesi için tam paylaşımla açılır.
                if (entry != null)
                    content = new FileStream(entry.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (content == null)
            {
                e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", cors);
                return;
            }
            e.Response = environment.CreateWebResourceResponse(content, 200, "OK",
                "Content-Type: " + MimeTypes.For(entry.Name) + "\r\n" + cors);
        }
    }
}
