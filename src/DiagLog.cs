/*
 * Each Write call recreates the folder if needed, reopens the file and swallows any exception, so
 * a failed log write never reaches the caller.
 */
using System.IO;

namespace elnetia;

// Appends time-stamped diagnostic lines to %LOCALAPPDATA%\Elnetia\diag.log.
internal static class DiagLog
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Elnetia", "diag.log");

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { /* niet-kritisch */ }
    }
}
