using Microsoft.Win32;

namespace SynoNia.Core.Games;

public static class SteamLocator
{
    /// <summary>Where Steam is installed locally (for reading its library). Null if not found.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string? FindSteamRoot()
    {
        // Any registry failure counts as "not found there" and falls back to the default install
        // folder.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // The stored path may use forward slashes; GetFullPath returns it in normal Windows
            // form.
            if (key?.GetValue("SteamPath") is string path && !string.IsNullOrEmpty(path) && Directory.Exists(path))
                return Path.GetFullPath(path);
        }
        catch { /* fall through */ }

        const string fallback = @"C:\Program Files (x86)\Steam";
        return Directory.Exists(fallback) ? fallback : null;
    }
}
