namespace SynoNia.Core.Talkie;

/// <summary>Which capture the Go Live menu starts on.</summary>
public static class GoLivePick
{
    /// <summary>
    /// The capture picked last time while it is still offered (the game only while one runs);
    /// else the game when one runs; else the first screen; else the game, which then says that
    /// none runs.
    /// </summary>
    public static string Default(IEnumerable<CaptureOption> options, string? saved, bool hasGame)
    {
        var list = options.ToList();
        if (!string.IsNullOrEmpty(saved) && (saved != "game" || hasGame) && list.Any(o => o.Id == saved)) return saved;
        if (hasGame) return "game";
        return list.FirstOrDefault(o => o.Group == "screen")?.Id ?? "game";
    }
}
