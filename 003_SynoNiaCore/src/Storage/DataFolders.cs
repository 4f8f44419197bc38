namespace SynoNia.Core.Storage;

/// <summary>
/// Which folder the data lives in. The beta keeps its own folder beside MELVITRA HQ's
/// (MELVITRA\SPKRHQSettings); earlier betas kept theirs elsewhere.
/// </summary>
public static class DataFolders
{
    /// <summary>The user's local application data folder.</summary>
    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The data folder from now on.</summary>
    public static string New(string lad) => Path.Combine(lad, "MELVITRA", "SPKRHQBeta");

    /// <summary>The folder earlier betas used, when it is still there; its contents move to <see cref="New"/>.</summary>
    public static string? Legacy(string lad) => Existing(Path.Combine(lad, "SPKRHQ Beta"));

    /// <summary>The folder of the app before it was MELVITRA HQ, when it is still there.</summary>
    public static string? Old(string lad) => Existing(Path.Combine(lad, "RentaTro"));

    /// <summary>
    /// The data folder to use: the new one, unless the data is still only in the legacy folder
    /// because the move has not happened yet.
    /// </summary>
    public static string Resolve()
    {
        var lad = LocalAppData;
        var now = New(lad);
        return !Directory.Exists(now) && Legacy(lad) is { } legacy ? legacy : now;
    }

    private static string? Existing(string dir) => Directory.Exists(dir) ? dir : null;
}
