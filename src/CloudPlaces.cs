/*
 * Collects the folders of cloud sync clients found on this machine and adds them as shortcuts to a
 * file dialog. OneDrive roots come from environment variables, Google Drive from a volume with
 * that label, and Google Drive and Dropbox folders from the user profile. Duplicates are removed
 * without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Peldador.Pdf
{
    // Dosya seçicisine bulut eşitleme köklerini ekler.
    internal static class CloudPlaces
    {
        internal static IEnumerable<string> Find()
        {
            var found = new List<string>();

            foreach (var variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            {
                var value = Environment.GetEnvironmentVariable(variable);
                // Variables that are unset or that point to a missing folder are skipped.
                if (!string.IsNullOrEmpty(value) && Directory.Exists(value)) found.Add(value);
            }

            // Google Drive masaüstü uygulaması diskte etiketli bir disk bağlar (F:\ Google Drive);
            // yerelleştirilmiş "My Drive"/"Drive'ım" köküne iner. Gezinilemeyen sürücü en kötü
            // hâlde bir beklemedir.
            try
            {
                // Errors are caught per drive, so one unreachable drive does not hide the others.
                foreach (var drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (!drive.IsReady || !string.Equals(drive.VolumeLabel, "Google Drive", StringComparison.OrdinalIgnoreCase)) continue;
                        var root = drive.RootDirectory.FullName;
                        var myDrive = new[] { "My Drive", "Drive'ım", "Drive’ım", "Benim Drive'ım" }
                            .Select(x => Path.Combine(root, x)).FirstOrDefault(Directory.Exists);
                        found.Add(myDrive ?? root);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var name in new[] { "Google Drive", "Dropbox" })
            {
                var candidate = Path.Combine(home, name);
                if (Directory.Exists(candidate)) found.Add(candidate);
            }

            // Distinct keeps the spelling that was found first.
            return found.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        internal static void AddTo(FileDialog dialog)
        {
            try
            {
                // A failure stops adding the remaining places and is only logged, so the dialog
                // still opens with the places added so far.
                foreach (var place in Find())
                    dialog.CustomPlaces.Add(place);
            }
            catch (Exception ex)
            {
                Log.Write("cloud places: " + ex.Message);
            }
        }
    }
}
