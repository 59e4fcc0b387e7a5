using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Peldador.Pdf
{
    /// <summary>
    /// Parola/PIN gibi gizli değerler Windows DPAPI ile korunarak saklanır; kayıt yalnız geçerli
    /// Windows kullanıcı profilinde çözülebilir.
    /// </summary>
    internal static class SecureStore
    {
        /// <summary>
        /// Fixed extra entropy for DPAPI; changing it makes every stored record unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PELDADOR-PDF-guvenli-v1");

        private static string FileFor(string key)
        {
            // The key is hashed into the file name, so any key of 1 to 200 characters maps to 64
            // hex digits plus ".bin".
            if (string.IsNullOrWhiteSpace(key) || key.Length > 200)
            {
                throw new BridgeException("Geçersiz anahtar.", false);
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                return Path.Combine(AppPaths.SecureDir, BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant() + ".bin");
            }
        }

        public static string Get(string key)
        {
            string path = FileFor(key);
            // A missing record reads as null. A record DPAPI cannot open under this account raises
            // BridgeException.
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                byte[] protectedData = File.ReadAllBytes(path);
                byte[] clear = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    return Encoding.UTF8.GetString(clear);
                }
                finally
                {
                    Array.Clear(clear, 0, clear.Length);
                }
            }
            catch (CryptographicException)
            {
                throw new BridgeException("Güvenli kayıt bu Windows hesabında çözülemedi.", false);
            }
        }

        /// <summary>value = null: silinir.</summary>
        public static void Set(string key, string value)
        {
            string path = FileFor(key);
            if (value == null)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }
            AppPaths.Ensure(AppPaths.SecureDir);
            byte[] clear = Encoding.UTF8.GetBytes(value);
            try
            {
                byte[] protectedData = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
                // The record is written to a side file and then swapped in, so an interrupted
                // write leaves the old record in place. The clear bytes are zeroed either way.
                string temp = path + ".tmp";
                File.WriteAllBytes(temp, protectedData);
                if (File.Exists(path))
                {
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            finally
            {
                Array.Clear(clear, 0, clear.Length);
            }
        }
    }
}
