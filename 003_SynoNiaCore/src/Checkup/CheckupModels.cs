using System.Text.Json;
using System.Text.Json.Serialization;

namespace SynoNia.Core.Checkup;

/// <summary>
/// What a check says about this exact machine.
/// </summary>
/// <param name="Id">Stable id of the producing leaf, e.g. <c>"cppc-preferred-cores"</c>.</param>
/// <param name="Group">Groupbox id, e.g. <c>"gbSystem"</c>.</param>
/// <param name="Title">Display name.</param>
/// <param name="State">Resolved bucket — drives the row icon, colour and the summary count.</param>
/// <param name="Finding">
/// What was found on this machine for this check: actual values against
/// recommended values.
/// </param>
/// <param name="Why">Why fixing it helps — the plain rationale shown under the finding.</param>
public sealed record CheckResult(
    string Id,
    string Group,
    string Title,
    CheckState State,
    string Finding,
    string Why)
{
    /// <summary>Requirement URL. Null or empty means the card hides its link.</summary>
    public string SourceUrl { get; init; }

    /// <summary>What pressing the row's button does.</summary>
    public CheckAction Action { get; init; }

    /// <summary>Caption on the apply button.</summary>
    public string ActionLabel { get; init; } = "";

    /// <summary>
    /// The URL when <see cref="Action"/> is <see cref="CheckAction.OpenLink"/>.
    /// </summary>
    public string LinkUri { get; init; }

    /// <summary>Needs admin rights to act on this PC.</summary>
    public bool NeedsAdmin { get; init; }

    /// <summary>Finishes only after a restart.</summary>
    public bool NeedsReboot { get; init; }

    /// <summary>Dim the row and keep it out of the worst-state roll-up.</summary>
    public bool Ignored { get; init; }

    /// <summary>Whether the machine has a saved undo record for this leaf.</summary>
    public bool CanUndo { get; init; }

    /// <summary>Extra lines shown under <see cref="Why"/> — the message, the route, the entry list.</summary>
    public IReadOnlyList<string> Details { get; init; } = [];

    /// <summary>
    /// Whether the answer can be accepted as-is rather than treated as a
    /// recommendation.
    /// </summary>
    public bool CanClear { get; init; }

    /// <summary>
    /// Whether an earlier accept can be taken back.
    /// </summary>
    public bool CanUnclear { get; init; }

    /// <summary>
    /// Which tool to open for this row. Null or empty means the row is not a tool row.
    /// </summary>
    public string ToolLink { get; init; }

    /// <summary>
    /// Whether the step-by-step guide dialog is reachable from this row.
    /// </summary>
    public bool HasGuide { get; init; }
}

/// <summary>
/// One stick of installed RAM. Pure data.
/// </summary>
public sealed record MemoryModule(
    int ConfiguredMts,
    int RatedMts,
    string PartNumber);

/// <summary>
/// One display mode the system reports, for the refresh-rate reading.
/// </summary>
public sealed record ScreenMode(
    string Name,
    int CurrentHz,
    int MaxHz);

/// <summary>
/// A recorded driver crash from the System event log scan.
/// </summary>
public sealed record DriverCrash(
    DateTimeOffset When,
    string Source,
    int EventId)
{
    /// <summary>The human-readable half of the stop event, or empty.</summary>
    public string Message { get; init; } = "";
}
