/*
 * Keeps app settings as key=value lines in a text file under the user's local application data
 * folder. Every load reads and parses the whole file. Every save reads the file, replaces one key
 * and rewrites it whole, so keys written by other setters survive. Booleans are stored as "1" or
 * "0", and a missing key yields the caller's fallback.
 */
using System.IO;

namespace elnetia;

// Generic persistent key=value store for non-secret app settings.
internal static class SettingsStore
{
    public const string DefaultNdpUrl = "https://ndp.viewer.example/viewer/view/NDP/";

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Elnetia", "settings.txt");

    private static Dictionary<string, string> Read()
    {
        // Keys match regardless of case, so "ndpurl" in the file reads as NdpUrl.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int i = line.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped, and a later duplicate
                    // key overwrites an earlier one; " NdpUrl = x " gives key NdpUrl and value x.
                    if (i > 0) dict[line[..i].Trim()] = line[(i + 1)..].Trim();
                }
        }
        catch { }
        // If reading the file throws, loaders get an empty dictionary and fall back to their
        // defaults.
        return dict;
    }

    private static void Set(string key, string value)
    {
        try
        {
            var dict = Read();
            dict[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllLines(FilePath, dict.Select(kv => $"{kv.Key}={kv.Value}"));
        }
        catch { }
    }

    public static bool LoadShowTimeSlider() => GetBool("ShowTimeSlider", true);
    public static void SaveShowTimeSlider(bool show) => Set("ShowTimeSlider", show ? "1" : "0");

    public static bool LoadShowModeButtons() => GetBool("ShowModeButtons", true);
    public static void SaveShowModeButtons(bool show) => Set("ShowModeButtons", show ? "1" : "0");

    public static bool LoadZoomSyncEnabled() => GetBool("ZoomSyncEnabled", true);
    public static void SaveZoomSyncEnabled(bool enabled) => Set("ZoomSyncEnabled", enabled ? "1" : "0");

    public static bool LoadOverlaysEnabled() => GetBool("OverlaysEnabled", true);
    public static void SaveOverlaysEnabled(bool enabled) => Set("OverlaysEnabled", enabled ? "1" : "0");

    private static bool GetBool(string key, bool fallback)
    {
        var dict = Read();
        // Only exactly "1" reads as true; "true" or "0" both give false.
        return dict.TryGetValue(key, out string? v) ? v == "1" : fallback;
    }

    public static string LoadNdpUrl()
    {
        var dict = Read();
        // A whitespace-only stored value also falls back to DefaultNdpUrl.
        return dict.TryGetValue("NdpUrl", out string? v) && !string.IsNullOrWhiteSpace(v) ? v : DefaultNdpUrl;
    }

    public static void SaveNdpUrl(string url)
    {
        // A blank argument stores the default URL rather than an empty value.
        Set("NdpUrl", string.IsNullOrWhiteSpace(url) ? DefaultNdpUrl : url.Trim());
    }
}
