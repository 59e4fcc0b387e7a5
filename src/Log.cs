/*
 * Writes every message under one lock shared by all callers and creates the log folder before each
 * append, so lines from different threads of this process never interleave.
 */
using System;
using System.IO;
using System.Text;

namespace Peldador.Pdf
{
    // Günlük dosyası: her çağrı zaman damgalı tek satır ekler; hiçbir zaman hata fırlatmaz.
    internal static class Log
    {
        private static readonly object gate = new object();

        public static void Write(string message)
        {
            try
            {
                var file = AppPaths.LogFile;
                // A null path from AppPaths turns logging off.
                if (file == null) return;
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine;
                lock (gate)
                {
                    AppPaths.Ensure(Path.GetDirectoryName(file));
                    File.AppendAllText(file, line, new UTF8Encoding(false));
                }
            }
            catch
            { }
        }
    }
}
