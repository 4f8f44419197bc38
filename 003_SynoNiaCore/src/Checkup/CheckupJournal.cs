using SynoNia.Core.Storage;

namespace SynoNia.Core.Checkup;

/// <summary>
/// Small, local journal. It holds what the check-up already showed, which problems were
/// ignored, and each fix's undo step.
/// </summary>
public sealed class CheckupJournal
{
    /// <summary>Show the red dot over the Settings button.</summary>
    public bool ShowDot { get; set; } = true;

    /// <summary>Show a notice when a new driver release is published.</summary>
    public bool DriverNotices { get; set; } = true;

    /// <summary>Keys the user has chosen to leave.</summary>
    public HashSet<string> Ignored { get; set; } = [];

    /// <summary>What each fix changed, before it changed it.</summary>
    public Dictionary<string, string> Undo { get; set; } = [];

    /// <summary>
    /// Where the crash events were already acknowledged, so acknowledging raises the threshold
    /// and the red dot goes out.
    /// </summary>
    public DateTimeOffset? CrashesSeenUntil { get; set; }

    /// <summary>
    /// Used only when saving; loading reads with default options.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options =
        new() { WriteIndented = true };

    /// <summary>Loads from the shared <see cref="IDocs"/>.</summary>
    public static CheckupJournal Load(IDocs docs)
    {
        try
        {
            var raw = docs.Read("checkup");
            // A missing document and a stored JSON "null" both give the defaults, so ShowDot and
            // DriverNotices start on.
            return raw is null ? new() : System.Text.Json.JsonSerializer.Deserialize<CheckupJournal>(raw) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>Saves via the shared <see cref="IDocs"/>.</summary>
    public void Save(IDocs docs) =>
        docs.Write("checkup", System.Text.Json.JsonSerializer.Serialize(this, Options));

    /// <summary>Loads from a file path.</summary>
    public static CheckupJournal Load(string file)
    {
        // Any read or parse failure, such as a half-written or hand-edited file, gives a fresh
        // journal with defaults, so dismissals and undo steps are lost rather than the check-up
        // failing.
        try
        {
            return System.IO.File.Exists(file)
                ? System.Text.Json.JsonSerializer.Deserialize<CheckupJournal>(
                    System.IO.File.ReadAllText(file)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    /// <summary>Saves to a file path.</summary>
    public void Save(string file)
    {
        var tmp = file + ".tmp";
        System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, Options));
        // Writing to a side file and then moving it over the target means a save that dies midway
        // leaves the previous journal whole; only the move replaces it.
        System.IO.File.Move(tmp, file, overwrite: true);
    }
}
