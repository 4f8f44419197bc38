namespace SynoNia.Core.Talkie;

/// <summary>
/// The rule for putting Talkie inside the app: only our hosts are ours, and only the
/// one page address of them is the page we sit under.
/// </summary>
public static class TalkieOrigin
{
    /// <summary>The page the app shows.</summary>
    public const string PageUrl = "https://hq.voicehub.example/talkie/";

    /// <summary>The page's origin.</summary>
    public const string Origin = "https://hq.voicehub.example";

    /// <summary>
    /// Only https on the default port counts, and the host must match exactly, ignoring case, so a
    /// subdomain or look-alike host such as hq.voicehub.example.other is not ours.
    /// </summary>
    private static bool OurHost(Uri u) => u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort
        && (u.Host.Equals("hq.voicehub.example", StringComparison.OrdinalIgnoreCase)
            || u.Host.Equals("strm.voicehub.example", StringComparison.OrdinalIgnoreCase));

    /// <summary>The microphone is given only to our hosts, while our page is shown.</summary>
    public static bool MayUseMicrophone(string askingUri, string showingUri) =>
        IsTalkiePage(showingUri) && Uri.TryCreate(askingUri, UriKind.Absolute, out var u) && OurHost(u);

    /// <summary>
    /// Host rules alone aren't enough: the path must be exactly "/talkie/", and the query or
    /// fragment are not compared.
    /// </summary>
    public static bool IsTalkiePage(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && OurHost(u) && u.AbsolutePath == "/talkie/";

    /// <summary>A file is ours to save only as a blob made by one of our own hosts,
    /// while our page is shown.</summary>
    public static bool IsChatFile(string downloadUri, string showingUri) =>
        IsTalkiePage(showingUri) && downloadUri.StartsWith("blob:", StringComparison.Ordinal)
        && Uri.TryCreate(downloadUri["blob:".Length..], UriKind.Absolute, out var inner) && OurHost(inner);
}
