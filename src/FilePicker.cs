/*
 * Builds the open-file dialog for the accept list sent by the page and returns the chosen paths.
 * Normalize turns accept tokens, either MIME types or extensions, into bare lowercase extensions,
 * and BuildFilter turns that set into the dialog's filter string. Show combines the two, adds
 * cloud places, and remembers the folder of the last selection in the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows.Forms;

namespace Peldador.Pdf
{
    // Dosya seçicisi filtresi. accept boşsa desteklenen tüm türler verilir.
    internal static class FilePicker
    {
        /// <summary>
        /// The group order sets the order of filter entries, and Normalize reads index 1 as the
        /// image group, so reordering needs a matching change there.
        /// </summary>
        private static readonly KeyValuePair<string, string[]>[] Groups =
        {
            new KeyValuePair<string, string[]>("PDF belgeleri", new[] { "pdf" }),
            new KeyValuePair<string, string[]>("Görüntüler", new[] { "jpg", "jpeg", "png", "webp", "bmp", "gif", "tif", "tiff", "heic" }),
            new KeyValuePair<string, string[]>("UDF (UYAP) belgeleri", new[] { "udf" }),
            new KeyValuePair<string, string[]>("Word belgeleri", new[] { "doc", "docx", "odt", "rtf" }),
            new KeyValuePair<string, string[]>("Excel tabloları", new[] { "xls", "xlsx", "ods", "csv" }),
            new KeyValuePair<string, string[]>("Metin dosyaları", new[] { "txt" })
        };

        internal static HashSet<string> Normalize(IEnumerable<string> accept)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in accept ?? new string[0])
            {
                var token = (raw ?? "").Trim().ToLowerInvariant();
                if (token.Length == 0) continue;
                if (token == "image/*")
                {
                    foreach (var ext in Groups[1].Value) result.Add(ext);
                }
                else if (token == "application/pdf") result.Add("pdf");
                else if (!token.Contains("/")) result.Add(token.TrimStart('*', '.'));
            }
            return result;
        }

        internal static string BuildFilter(HashSet<string> accept)
        {
            var all = new List<string>();
            var entries = new List<string>();
            foreach (var group in Groups)
            {
                // An empty set means no restriction, so every group is listed in full; otherwise
                // each group keeps only the requested extensions and is left out if none remain.
                var exts = accept.Count == 0 ? group.Value : group.Value.Where(accept.Contains).ToArray();
                if (exts.Length == 0) continue;
                all.AddRange(exts);
                entries.Add(Entry(group.Key, exts));
            }
            // Requested extensions outside every group get their own entry; for example "xml"
            // becomes "XML dosyaları (*.xml)|*.xml".
            foreach (var odd in accept.Where(e => !all.Contains(e)))
            {
                all.Add(odd);
                entries.Add(Entry(odd.ToUpperInvariant() + " dosyaları", new[] { odd }));
            }
            var f = new StringBuilder();
            // The combined entry comes first and the catch-all last; with accept {pdf} the result
            // is "Tüm desteklenen dosyalar|*.pdf|PDF belgeleri (*.pdf)|*.pdf|Tüm dosyalar
            // (*.*)|*.*".
            f.Append("Tüm desteklenen dosyalar|").Append(string.Join(";", all.Select(e => "*." + e)));
            foreach (var entry in entries) f.Append('|').Append(entry);
            f.Append("|Tüm dosyalar (*.*)|*.*");
            return f.ToString();
        }

        private static string Entry(string label, string[] exts)
        {
            var patterns = string.Join(";", exts.Select(e => "*." + e));
            return label + " (" + string.Join(", ", exts.Select(e => "*." + e)) + ")|" + patterns;
        }

        internal static List<string> Show(IWin32Window owner, bool multiple, IEnumerable<string> accept, Settings settings)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = multiple ? "Dosyaları seçin" : "Dosya seçin";
                dialog.Multiselect = multiple;
                dialog.Filter = BuildFilter(Normalize(accept));
                // FilterIndex counts from 1, so this selects the combined entry.
                dialog.FilterIndex = 1;
                dialog.CheckFileExists = true;
                dialog.RestoreDirectory = true;
                CloudPlaces.AddTo(dialog);
                if (!string.IsNullOrEmpty(settings.LastOpenFolder) && Directory.Exists(settings.LastOpenFolder))
                    dialog.InitialDirectory = settings.LastOpenFolder;
                if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
                // The folder of the first selected file is stored. Returning null on cancel is
                // what Bridge reports as cancelled.
                settings.LastOpenFolder = Path.GetDirectoryName(dialog.FileNames[0]);
                return dialog.FileNames.ToList();
            }
        }
    }
}
