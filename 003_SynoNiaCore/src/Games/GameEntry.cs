/*
 * Holds one catalog game: its identity, how to find and launch it, cover-art lookup state and two
 * playtime counts. TotalMinutes reports the larger count, and PlaytimeSource gives the label that
 * matches it.
 */
namespace SynoNia.Core.Games;

// One game in the catalog, as saved by GameStore.
public sealed class GameEntry
{
    public int? SteamAppId { get; set; }
    public string? ArtPath { get; set; }
    public int? ArtAppId { get; set; }
    public bool ArtSearched { get; set; }
    public bool ArtIsMine { get; set; }
    public string? EpicAppName { get; set; }
    public int MinutesPlayed { get; set; }
    public int SteamMinutes { get; set; }
    public DateTimeOffset? LastPlayedAt { get; set; }

    // Whichever count is larger: Steam's own or the one kept here.
    public int TotalMinutes => Math.Max(SteamMinutes, MinutesPlayed);

    public string PlaytimeSource
    {
        get
        {
            // Steam wins ties only when it has counted something: Steam 90 and local 90 gives
            // "from Steam", Steam 0 and local 30 falls to the local label, and both zero gives an
            // empty string.
            if (SteamMinutes > 0 && SteamMinutes >= MinutesPlayed)
                return "from Steam";
            return MinutesPlayed > 0 ? "counted by MELVITRA HQ" : "";
        }
    }

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string ExePath { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Launcher { get; set; } = "";
    public string Category { get; set; } = "Game";
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.Now;
}
