/*
 * Gives each test a new empty directory under the temp path.
 */
using System;
using System.IO;

namespace Peldador.Pdf.Tests
{
    // Her test için boş, geçici bir klasör.
    internal static class TestFolder
    {
        public static string New()
        {
            // The dashless GUID keeps each call's folder unique.
            var dir = Path.Combine(Path.GetTempPath(), "peldador-testleri", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
