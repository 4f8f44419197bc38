namespace SynoNia.Core.Storage;

/// <summary>
/// The settings documents by name: one block each in SPKRHQ.db, one .json file each in the
/// data folder before the database.
/// </summary>
public static class DocNames
{
    /// <summary>Every document the app reads or writes.</summary>
    public static IReadOnlyList<string> All { get; } =
        ["settings", "games", "stream", "studio", "checkup", "discord", "resume"];

    /// <summary>The document's file in the data folder: "games" is games.json.</summary>
    public static string FileName(string name) => name + ".json";
}
