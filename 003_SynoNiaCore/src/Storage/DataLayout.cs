namespace SynoNia.Core.Storage;

/// <summary>
/// Where everything lives in the data folder, named in one place. The helper's own files live
/// outside it, in the folder the helper writes to.
/// </summary>
public sealed class DataLayout(string dataDir, string? helperOutDir = null)
{
    /// <summary>The folder the installed helper writes its reports to; it outlives any one copy of the app.</summary>
    public static string DefaultHelperOutDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELVITRA", "SPKRHQ", "out");

    public string DataDir { get; } = dataDir;

    /// <summary>The settings database.</summary>
    public string Database => Path.Combine(DataDir, "SPKRHQ.db");
    /// <summary>Daily copies of the database, damaged ones put away, and the old .json files.</summary>
    public string Backup => Path.Combine(DataDir, "Backup");
    /// <summary>The --selftest report.</summary>
    public string SelfTest => Path.Combine(DataDir, "Tests", "selftest.txt");
    /// <summary>A link left by a second launch for the running copy.</summary>
    public string LinkRequest => Path.Combine(DataDir, "link-request.txt");
    /// <summary>The rights notices, copied out to be opened.</summary>
    public string Licences => Path.Combine(DataDir, "Licences");

    /// <summary>The files the studio's Media scene shows.</summary>
    public string Media => Path.Combine(DataDir, "Studio", "Media");
    /// <summary>The add-on scripts, text and images the studio's pages read.</summary>
    public string Overlays => Path.Combine(DataDir, "Studio", "Overlays");

    /// <summary>Each web view's own browser profile.</summary>
    public string StudioBrowser => Path.Combine(DataDir, "Browsers", "Studio");
    public string DiscordBrowser => Path.Combine(DataDir, "Browsers", "Discord");
    public string TalkieBrowser => Path.Combine(DataDir, "Browsers", "Talkie");
    /// <summary>The last Discord hide list fetched.</summary>
    public string DiscordHideList => Path.Combine(DataDir, "Browsers", "discord-hidelist.txt");

    /// <summary>The helper's copy unpacked to be installed from.</summary>
    public string HelperSetup => Path.Combine(DataDir, "Helper", "Setup");
    /// <summary>Left for a running helper to stop.</summary>
    public string HelperStopRequest => Path.Combine(DataDir, "Helper", "stop-request");
    /// <summary>The answer of an elevated check-up fix.</summary>
    public string CheckupResult => Path.Combine(DataDir, "Helper", "checkup-result.json");
    /// <summary>The process whose frames the app wants reported.</summary>
    public string FramesWant => Path.Combine(DataDir, "Helper", "frames-want.json");

    /// <summary>Where the helper writes; each report has the one being written and the one before it.</summary>
    public string HelperOutDir { get; } = helperOutDir ?? DefaultHelperOutDir;
    public string Frames => Path.Combine(HelperOutDir, "frames.json");
    public string FramesBefore => Path.Combine(HelperOutDir, "frames.before.json");
    public string Sensors => Path.Combine(HelperOutDir, "sensors.json");
    public string SensorsBefore => Path.Combine(HelperOutDir, "sensors.before.json");

    /// <summary>The folders an older layout kept elsewhere in the data folder.</summary>
    public static class Moves
    {
        /// <summary>Each old folder and the folder it now is, both under the data folder.</summary>
        public static IReadOnlyList<(string From, string To)> Folders { get; } =
        [
            ("DiscordWebView", Path.Combine("Browsers", "Discord")),
            ("TalkieWebView", Path.Combine("Browsers", "Talkie")),
            ("StudioWebView", Path.Combine("Browsers", "Studio")),
            ("media", Path.Combine("Studio", "Media")),
            ("overlays", Path.Combine("Studio", "Overlays")),
            ("helper-setup", Path.Combine("Helper", "Setup")),
        ];

        /// <summary>Folders an older version left that nothing reads: removed.</summary>
        public static IReadOnlyList<string> JunkFolders { get; } = ["EBWebView", "GPUCache"];
    }
}
