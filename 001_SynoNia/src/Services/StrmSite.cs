namespace SynoNia.Services;

/// <summary>
/// Spkrstrm web server address lookups.
/// The URL is the stream profile's Server setting.
/// </summary>
public static class StrmSite
{
    /// <summary>
    /// Trailing slashes are trimmed so that the "/" Open adds never doubles.
    /// </summary>
    public static string Address => App.Services.Stream.Profile.Server.TrimEnd('/');

    /// <summary>Open "&lt;Address&gt;/&lt;hash&gt;" in the default browser.</summary>
    public static void Open(string hash)
    {
        if (!Address.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return; // not an https address: nothing to open
        try
        {
            // UseShellExecute hands the URL to the default browser; without it, .NET tries to run
            // it as an executable.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(Address + "/" + hash) { UseShellExecute = true });
        }
        catch
        {
            // No browser — ignored.
        }
    }
}
