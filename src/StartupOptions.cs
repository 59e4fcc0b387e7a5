using System;
using System.Collections.Generic;
using System.IO;

namespace Peldador.Pdf
{
    /// <summary>
    /// Komut satırı seçenekleri: test ve geliştirici kipi, kanal, veri kökü, test çıktısı, test sertifikaları
    /// ve açılacak dosyalar.
    /// </summary>
    internal sealed class StartupOptions
    {
        public bool TestMode;
        public bool DeveloperMode;
        public string Channel = "";
        public string DataRoot;
        public string TestOutput;
        public readonly List<string> TestCertificates = new List<string>();
        public readonly List<string> Files = new List<string>();

        public static StartupOptions Parse(string[] args, string currentDirectory)
        {
            StartupOptions options = new StartupOptions();
            foreach (string raw in args ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }
                string argument = raw.Trim();
                // Options are --name or --name=value, split at the first '='. Names are
                // case-insensitive and unknown ones are ignored. Without '=', the value is null.
                if (argument.StartsWith("--", StringComparison.Ordinal))
                {
                    string name = argument;
                    string value = null;
                    int equals = argument.IndexOf('=');
                    if (equals > 0)
                    {
                        name = argument.Substring(0, equals);
                        value = argument.Substring(equals + 1).Trim('"');
                    }
                    switch (name.ToLowerInvariant())
                    {
                        case "--test":
                            options.TestMode = true;
                            break;
                        case "--gelistirici":
                            options.DeveloperMode = true;
                            break;
                        case "--kanal":
                            options.Channel = value ?? "";
                            break;
                        case "--veri-kok":
                            options.DataRoot = FullPath(value, currentDirectory);
                            break;
                        case "--test-cikti":
                            options.TestOutput = FullPath(value, currentDirectory);
                            break;
                        case "--test-sertifika":
                            // Ids may be separated by ',' or ';'; each is trimmed and upper-cased.
                            foreach (string id in (value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                options.TestCertificates.Add(id.Trim().ToUpperInvariant());
                            }
                            break;
                    }
                }
                else
                {
                    // Any other argument is a path resolved against currentDirectory. It is kept
                    // only if the file exists and the exact string is not listed yet.
                    string path = FullPath(argument.Trim('"'), currentDirectory);
                    if (path != null && File.Exists(path) && !options.Files.Contains(path))
                    {
                        options.Files.Add(path);
                    }
                }
            }

            if (options.TestMode)
            {
                // Test mode defaults to channel "test" and to paths under the temp folder, so it
                // does not share the single-instance channel of a launch without --kanal.
                if (string.IsNullOrEmpty(options.Channel))
                {
                    options.Channel = "test";
                }
                if (options.DataRoot == null)
                {
                    options.DataRoot = Path.Combine(Path.GetTempPath(), "peldador-pdf-test", "veri");
                }
                if (options.TestOutput == null)
                {
                    options.TestOutput = Path.Combine(Path.GetTempPath(), "peldador-pdf-test.json");
                }
            }

            return options;
        }

        private static string FullPath(string value, string currentDirectory)
        {
            // Blank values and paths that GetFullPath rejects give null.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            try
            {
                return Path.GetFullPath(Path.Combine(currentDirectory ?? Environment.CurrentDirectory, value));
            }
            catch
            {
                return null;
            }
        }
    }
}
