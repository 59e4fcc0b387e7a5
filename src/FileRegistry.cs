/*
 * Maps local files to random tokens so the web page can reach them through URLs on a virtual host.
 * Register gives each full path one token and keeps both directions in two dictionaries guarded by
 * one lock. Get turns a token back into its entry, Url builds the address, and FileRef checks that
 * the file still exists and describes it for the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Peldador.Pdf
{
    // https://dosya.hukbispdf.local/<belirteç>/<kodlanmış ad> adresi diskteki dosyaya
    // belirteciyle bağlıdır.
    internal sealed class FileRegistry
    {
        internal const string Host = "dosya.hukbispdf.local";

        private readonly object gate = new object();
        private readonly Dictionary<string, Entry> byToken = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Paths compare without regard to case, so C:\A.pdf and c:\a.pdf share one token.
        /// </summary>
        private readonly Dictionary<string, string> tokenByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal sealed class Entry
        {
            public string Token;
            public string Path;
            public string Name;
            public bool Temporary;
        }

        internal string Register(string path, bool temporary = false)
        {
            // Normalizing to a full path makes relative and absolute spellings of one file map to
            // the same key.
            var full = Path.GetFullPath(path);
            lock (gate)
            {
                string existing;
                // A known path returns its existing token; the entry keeps the Temporary flag and
                // name it was first registered with.
                if (tokenByPath.TryGetValue(full, out existing)) return existing;
                var token = NewToken();
                byToken[token] = new Entry { Token = token, Path = full, Name = Path.GetFileName(full), Temporary = temporary };
                tokenByPath[full] = token;
                return token;
            }
        }

        internal Entry Get(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (gate) { Entry entry; return byToken.TryGetValue(token, out entry) ? entry : null; }
        }

        internal static string Url(Entry entry)
        {
            // Only the name is escaped, since the token is lowercase hex; for example "a b.pdf"
            // becomes "a%20b.pdf".
            return "https://" + Host + "/" + entry.Token + "/" + Uri.EscapeDataString(entry.Name);
        }

        internal Dictionary<string, object> FileRef(string token)
        {
            var entry = Get(token);
            if (entry == null) throw new BridgeException("Dosya bulunamadı.");
            var info = new FileInfo(entry.Path);
            if (!info.Exists)
                throw new BridgeException("Dosya bulunamadı veya taşınmış: " + entry.Name);
            // canSave needs a non-temporary entry that can be opened for writing right now;
            // temporary entries also get a null persistentKey.
            return new Dictionary<string, object>
            {
                { "token", entry.Token },
                { "name", entry.Name },
                { "size", info.Length },
                { "mime", MimeTypes.For(entry.Name) },
                { "url", Url(entry) },
                { "canSave", !entry.Temporary && CanWrite(entry.Path) },
                { "persistentKey", entry.Temporary ? null : entry.Path },
                { "displayPath", entry.Path },
                { "modified", Json.IsoUtc(info.LastWriteTimeUtc) }
            };
        }

        internal Dictionary<string, object> RegisterAndDescribe(string path, bool temporary = false)
        {
            return FileRef(Register(path, temporary));
        }

        internal static bool CanWrite(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || info.IsReadOnly) return false;
                // FileMode.Open with write access leaves the content as it is, and the wide
                // sharing lets the probe succeed while other handles that allow sharing are open.
                // Any exception, such as a lock or denied access, gives false.
                using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                }
                return true;
            }
            catch { return false; }
        }

        private static string NewToken()
        {
            // 16 random bytes become 32 lowercase hex characters; for example, bytes 0x0A and 0xFF
            // give "0aff".
            var bytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
