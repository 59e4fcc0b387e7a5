/*
 * Gives FileServer the Content-Type for a registered file by looking up the last extension of its
 * name in a fixed, case-insensitive table.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Peldador.Pdf
{
    // Dosya uzantısından içerik türü; bilinmeyen uzantılar application/octet-stream olur.
    internal static class MimeTypes
    {
        /// <summary>
        /// Because of OrdinalIgnoreCase, "scan.PDF" and "scan.pdf" both give application/pdf, and
        /// several extensions may share one type, as .jpg and .jpeg do.
        /// </summary>
        private static readonly Dictionary<string, string> ByExtension = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".pdf", "application/pdf" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".png", "image/png" },
            { ".webp", "image/webp" },
            { ".bmp", "image/bmp" },
            { ".gif", "image/gif" },
            { ".tif", "image/tiff" },
            { ".tiff", "image/tiff" },
            { ".heic", "image/heic" },
            // UYAP belgesi bir zip paketidir.
            { ".udf", "application/zip" },
            { ".doc", "application/msword" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".odt", "application/vnd.oasis.opendocument.text" },
            { ".rtf", "application/rtf" },
            { ".xls", "application/vnd.ms-excel" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".ods", "application/vnd.oasis.opendocument.spreadsheet" },
            { ".csv", "text/csv" },
            { ".txt", "text/plain" },
            { ".zip", "application/zip" },
            { ".p7s", "application/pkcs7-signature" },
            { ".imz", "application/pkcs7-signature" }
        };

        public static string For(string name)
        {
            string type;
            // Path.GetExtension keeps the dot and takes only the last one, so "arsiv.tar.zip"
            // gives ".zip", and a name without a dot gives "", which is not in the table; null
            // becomes "" first because GetExtension(null) returns null and TryGetValue throws on a
            // null key.
            return ByExtension.TryGetValue(Path.GetExtension(name ?? ""), out type) ? type : "application/octet-stream";
        }
    }
}
