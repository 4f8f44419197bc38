using System.Text.Json;
using SynoNia.Core.Telemetry;

namespace SynoNia.Core.Checkup;

/// <summary>
/// The elevated helper's answer to one check-up job: Ok, or the error to show. Previous is the
/// value the job replaced (for undo), Tweaks the boot tweaks it found or removed.
/// </summary>
public sealed record AdminResult(bool Ok, string? Error, string? Previous, IReadOnlyList<string>? Tweaks)
{
    /// <summary>
    /// Reads the helper's answer file. An unreadable answer, or a failure that gives no reason, is
    /// a failure with an error text, since callers take a null error for success.
    /// </summary>
    public static AdminResult Parse(string json)
    {
        AdminResult? r;
        try { r = JsonSerializer.Deserialize(json, CoreJson.Default.AdminResult); }
        catch (JsonException) { r = null; }
        if (r is null) return new AdminResult(false, "The helper's answer could not be read.", null, null);
        return r.Ok || !string.IsNullOrEmpty(r.Error) ? r : r with { Error = "The helper could not do it." };
    }
}
