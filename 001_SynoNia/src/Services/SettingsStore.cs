/*
 * Holds the app's user settings as one JSON document, loaded and saved through the document store
 * under the name "settings". AppSettings is a plain property bag serialized with System.Text.Json.
 * Its initializers are the defaults both for a first start and for any property missing from the
 * stored JSON. Load never throws and falls back to defaults, while Save writes the whole object
 * each time.
 */
using System.Text.Json;
using SynoNia.Core.Overlay;
using SynoNia.Core.Storage;

namespace SynoNia.Services;

/// <summary>
/// Properties are stored under their own names, so renaming one loses its stored value on the next
/// load and the initializer default is used. Unknown keys in stored JSON are ignored.
/// </summary>
public sealed class AppSettings
{
    public bool Paused { get; set; }
    public bool FirstRunDone { get; set; }
    public bool LegacyTaskHandled { get; set; }
    public bool AmdSdkLicenseAccepted { get; set; }
    public bool HelperOffByUser { get; set; }
    public string? HelperAskedFor { get; set; }
    public bool OpenWindowAtStartup { get; set; }
    public bool ScanFoldersSeeded { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public string UpdateUrl { get; set; } = "https://updates.example/x3d/dl/latest.yml";
    public bool ScanOnStartup { get; set; } = true;
    public List<string> ScanFolders { get; set; } = [];
    public bool HideTalkie { get; set; }
    public bool HideDiscord { get; set; }
    /// <summary>
    /// Null until a placement has been stored.
    /// </summary>
    public WindowPlacementData? Window { get; set; }
    public string Theme { get; set; } = "purple";
    public Dictionary<string, string> Hotkeys { get; set; } = new();
    public bool HotkeySounds { get; set; } = true;
    public string TalkieMuteHotkey { get; set; } = "";
    public string TalkieDeafenHotkey { get; set; } = "";
    public bool StreamChatColumnOpen { get; set; } = true;
    public double StreamChatWidth { get; set; } = 320;
    public bool TalkiePopups { get; set; } = true;
    public bool ScreenPopupsOverGames { get; set; } = true;
    public string MentionSound { get; set; } = "mention";
    public bool DiscordPopups { get; set; } = true;
    public bool HotkeysMoved { get; set; }
    public bool RailCollapsed { get; set; }
    public bool TalkieColumnHidden { get; set; }
    public bool SideColumnsSwapped { get; set; }
    public string SideColumnChoice { get; set; } = "talkie";
    public bool DiscordColumnPinned { get; set; }
    public bool DiscordOpenedBefore { get; set; }
    public bool DiscordInBackground { get; set; } = true;
    public string DiscordPushToTalkHotkey { get; set; } = "";
    public Dictionary<string, string> DiscordShortcuts { get; set; } = new();
    public string DiscordSkin { get; set; } = "";
    public bool AutostartDefaultApplied { get; set; }
    public string NoticeSound { get; set; } = "chime";
    public int NoticeVolume { get; set; } = 70;
    public bool GameMode { get; set; }
    public string MelvitraCores { get; set; } = "automatic";
    public string MelvitraCpus { get; set; } = "";
    public int BackgroundCores { get; set; } = 2;
    public bool GameModeEfficiency { get; set; } = true;
    public List<string> GameModeLeaveAlone { get; set; } = [];
    /// <summary>
    /// Serialized inside the same document. The new() default applies only when the key is absent.
    /// </summary>
    public OverlaySettings Overlay { get; set; } = new();
}

/// <summary>
/// Stored inside AppSettings.Window as part of the settings document.
/// </summary>
public sealed class WindowPlacementData
{
    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }
    public bool Maximized { get; set; }
}

public sealed class SettingsStore(IDocs docs)
{
    public AppSettings Load()
    {
        try
        {
            var raw = docs.Read("settings");
            // A missing document and a JSON literal null both fall through to defaults.
            if (raw != null) return JsonSerializer.Deserialize<AppSettings>(raw, Json) ?? new AppSettings();
        }
        catch { }
        // Unreadable or malformed JSON is swallowed, so a damaged document quietly gives defaults,
        // and the next Save overwrites it.
        return new AppSettings();
    }

    public void Save(AppSettings s)
    {
        // Snapshot mode writes nothing. Outside it, a failing write is not caught here and reaches
        // the caller.
        if (App.IsSnapshot)
            return;
        docs.Write("settings", JsonSerializer.Serialize(s, Json));
    }

    /// <summary>
    /// One shared options instance with indented output serves both Load and Save.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
