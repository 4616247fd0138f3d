/*
 * Keeps one key as trimmed text in the local application data folder; Load and Save swallow every
 * exception, so failures give an empty key or a silent no-op.
 */
using System;
using System.IO;

namespace elnetia
{
    /// <summary>
    /// Slaat de API-sleutel op in %LOCALAPPDATA% (plaintext).
    /// </summary>
    internal class ApiKeyStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Elnetia", "apiKey.txt");

        public static string Load()
        {
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : ""; }
            catch { return ""; }
        }

        public static void Save(string key)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // A null key writes an empty file, which Load returns as empty.
                File.WriteAllText(FilePath, key?.Trim() ?? "");
            }
            catch { /* niet-kritisch */ }
        }
    }
}
