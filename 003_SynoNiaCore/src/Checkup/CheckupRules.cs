/*
 * Turns one SystemFacts snapshot into the Checkup page's rows, one CheckResult per check. Checks
 * yields the rows lazily in a fixed order: system items, graphics items, driver crashes, memory,
 * then the rows from DriverChecks. Evaluate materialises that sequence and stamps Ignored and
 * CanUndo by matching each row's Id against the caller's sets, so a changed id no longer matches
 * ids already held there. NeedsAttention and HasDriverNews only read a list that has already been
 * evaluated, which is why both skip ignored rows. Some checks yield no row at all when their
 * precondition fails.
 */
using SynoNia.Core.Drivers;

namespace SynoNia.Core.Checkup;

/// <summary>
/// The Checkup page's judgement: one result per thing checked, read from the facts alone. A fact
/// that could not be read gives <see cref="CheckState.Unknown"/>, never a guess; things that only
/// matter on a dual-CCD X3D processor are left out on other machines.
/// </summary>
public static class CheckupRules
{
    /// <summary>Windows' own Balanced power plan, the one the V-Cache driver's core parking works with.</summary>
    public static readonly Guid BalancedPlan = new("381b4222-f694-41f0-9685-ff5bb260df2e");

    /// <summary>
    /// Every row carries one of these four group keys; within a group the rows keep the order they
    /// are yielded in.
    /// </summary>
    private const string GroupSystem = "gbSystem", GroupGraphics = "gbGraphics", GroupMemory = "gbMemory", GroupDrivers = "gbDrivers";
    /// <summary>
    /// Shared by the Missing rows from Driver and the chipset Tip row.
    /// </summary>
    private const string AmdDrivers = "https://www.amd.com/en/support/download/drivers.html";

    /// <summary>Something not ignored needs attention: the dot turns urgent.</summary>
    public static bool NeedsAttention(IReadOnlyList<CheckResult> results) =>
        results.Any(r => !r.Ignored && r.State == CheckState.Attention);

    /// <summary>A newer video driver is out and its notice is not ignored.</summary>
    public static bool HasDriverNews(IReadOnlyList<CheckResult> results) =>
        results.Any(r => !r.Ignored && r.Id == "gpudriver" && r.State == CheckState.Info);

    /// <summary>
    /// Every check on these facts; <paramref name="ignored"/> ids are marked ignored and
    /// <paramref name="undoable"/> ids can be undone.
    /// </summary>
    public static IReadOnlyList<CheckResult> Evaluate(SystemFacts f, ISet<string> ignored, HashSet<string> undoable) =>
        Checks(f).Select(r => r with { Ignored = ignored.Contains(r.Id), CanUndo = undoable.Contains(r.Id) }).ToList();

    /// <summary>
    /// A lazy iterator; Evaluate's ToList is what runs it, and the yield order is the order of the
    /// returned list.
    /// </summary>
    private static IEnumerable<CheckResult> Checks(SystemFacts f)
    {
        // Read once. It gates the Game Bar and the two driver rows, and raises Game Mode and a
        // non-Balanced plan from Tip or Info to Attention.
        var x3d = f.DualCcdX3d;

        // Always Ok; the row only reports the build.
        yield return new CheckResult("windows", GroupSystem, "Windows", CheckState.Ok, $"Windows build {f.WindowsBuild}.",
            "The build decides which scheduler fixes for your processor Windows has.");

        // Game Mode never set counts as on: that is Windows' default now.
        yield return f.GameModeOn == false
            ? new CheckResult("gamemode", GroupSystem, "Game Mode", x3d ? CheckState.Attention : CheckState.Tip, "Game Mode is off.",
                x3d ? "The V-Cache driver only steers a game to the V-Cache cores while Game Mode is on."
                    : "Game Mode keeps Windows' background work out of the way of a game.")
              { Action = CheckAction.Fix, ActionLabel = "Switch on" }
            : new CheckResult("gamemode", GroupSystem, "Game Mode", CheckState.Ok, "Game Mode is on.",
                "Game Mode keeps Windows' background work out of the way of a game.");

        // Only on a dual-CCD X3D processor; elsewhere these three rows are absent, not Ok.
        if (x3d)
        {
            // The switch covers null, true and false, so a Game Bar state that could not be read
            // still yields an Unknown row.
            yield return f.GameBarInstalled switch
            {
                null => new CheckResult("gamebar", GroupSystem, "Xbox Game Bar", CheckState.Unknown, "Could not be read.", GameBarWhy),
                true => new CheckResult("gamebar", GroupSystem, "Xbox Game Bar", CheckState.Ok, "Installed.", GameBarWhy),
                false => new CheckResult("gamebar", GroupSystem, "Xbox Game Bar", CheckState.Attention, "Not installed.", GameBarWhy)
                    { Action = CheckAction.OpenLink, ActionLabel = "Get it", LinkUri = "ms-windows-store://pdp/?productid=9NZKPSTSNW4P" },
            };
            // Driver maps null, true and false to Unknown, Ok and Attention, as its own code
            // shows.
            yield return Driver("vcache", "AMD V-Cache driver", f.VCacheDriver,
                "The driver that parks the other cores while a game runs, so the game stays on the V-Cache.");
            yield return Driver("ppm", "AMD power provisioning", f.PpmProvisioning,
                "The chipset driver's power settings tell Windows which cores carry the V-Cache.");
        }

        // An empty plan name falls back to a phrase, so both findings below still read as a
        // sentence.
        var plan = f.PowerPlanName.Length > 0 ? f.PowerPlanName : "an unnamed plan";
        // A plan that could not be read is Unknown. Only the Balanced GUID is Ok, and any other
        // plan gets the switch-to-Balanced fix.
        yield return f.PowerPlan switch
        {
            null => new CheckResult("powerplan", GroupSystem, "Power plan", CheckState.Unknown, "Could not be read.", PlanWhy),
            { } p when p == BalancedPlan => new CheckResult("powerplan", GroupSystem, "Power plan", CheckState.Ok, $"Balanced ({plan}).", PlanWhy),
            _ => new CheckResult("powerplan", GroupSystem, "Power plan", x3d ? CheckState.Attention : CheckState.Info, $"The PC uses {plan}.", PlanWhy)
                { Action = CheckAction.Fix, ActionLabel = "Switch to Balanced" },
        };

        // Null is "not read yet": the helper reads the boot configuration with admin rights.
        yield return f.BootTweaksPresent switch
        {
            null => new CheckResult("boottweaks", GroupSystem, "Boot timer tweaks", CheckState.Unknown,
                "Not checked yet: reading the boot configuration needs admin rights.", BootWhy)
                { Action = CheckAction.AdminCheck, ActionLabel = "Check", NeedsAdmin = true },
            { Count: 0 } => new CheckResult("boottweaks", GroupSystem, "Boot timer tweaks", CheckState.Ok, "None set.", BootWhy),
            { } t => new CheckResult("boottweaks", GroupSystem, "Boot timer tweaks", CheckState.Attention,
                $"{t.Count} set: {string.Join(", ", t.Order())}.", BootWhy)
                { Action = CheckAction.Fix, ActionLabel = "Remove", NeedsAdmin = true, NeedsReboot = true, Details = t.Order().ToList() },
        };

        // An active Memory Integrity is Info, not Attention, so it never makes NeedsAttention
        // true.
        yield return f.MemoryIntegrityOn switch
        {
            null => new CheckResult("hvci", GroupSystem, "Memory Integrity", CheckState.Unknown, "Could not be read.", HvciWhy),
            true => new CheckResult("hvci", GroupSystem, "Memory Integrity", CheckState.Info, "On.", HvciWhy)
                { Action = CheckAction.OpenLink, ActionLabel = "Open Core isolation", LinkUri = "windowsdefender://coreisolation" },
            false => new CheckResult("hvci", GroupSystem, "Memory Integrity", CheckState.Ok, "Off.", HvciWhy),
        };

        // The row appears only when support is known to be true; unsupported or unread support
        // gives no row.
        if (f.HagsSupported == true)
        {
            // An unread HagsEnabled gives Unknown yet keeps the Fix action, the same as a known
            // off state.
            yield return f.HagsEnabled == true
                ? new CheckResult("hags", GroupGraphics, "GPU scheduling", CheckState.Ok, "Hardware-accelerated GPU scheduling is on.", HagsWhy)
                : new CheckResult("hags", GroupGraphics, "GPU scheduling", f.HagsEnabled is null ? CheckState.Unknown : CheckState.Tip,
                    f.HagsEnabled is null ? "Could not be read." : "Hardware-accelerated GPU scheduling is off.", HagsWhy)
                  { Action = CheckAction.Fix, ActionLabel = "Switch on", NeedsAdmin = true, NeedsReboot = true };
        }

        // Needs the NVIDIA flag and both sizes; if any is missing the row is skipped.
        if (f.NvidiaGpu && f.Bar1Bytes is { } bar && f.VramBytes is { } vram)
        {
            // Sizes are shown in whole MB by integer division: 268435456 bytes of BAR against
            // 8589934592 of VRAM reads "256 MB of 8192 MB".
            yield return bar >= vram
                ? new CheckResult("rebar", GroupGraphics, "Resizable BAR", CheckState.Ok, "On: the processor sees all of the video memory.", RebarWhy)
                : new CheckResult("rebar", GroupGraphics, "Resizable BAR", CheckState.Tip,
                    $"Off: the processor sees {bar / (1024 * 1024)} MB of {vram / (1024 * 1024)} MB.", RebarWhy + " Switch it on in the BIOS.");
        }

        // A CurrentHz of 0 is skipped, and only the first screen below its maximum is reported,
        // even when several are.
        if (f.Screens.FirstOrDefault(s => s.CurrentHz > 0 && s.CurrentHz < s.MaxHz) is { } s)
        {
            yield return new CheckResult("refresh", GroupGraphics, "Refresh rate", CheckState.Tip,
                $"{s.Name} runs at {s.CurrentHz} Hz and can do {s.MaxHz} Hz.", "A screen below its own rate shows fewer of the frames the game makes.")
                { Action = CheckAction.OpenLink, ActionLabel = "Open display settings", LinkUri = "ms-settings:display-advanced" };
        }

        // Always exactly one crash row.
        yield return Crashes(f);

        // With no memory modules read there is no memory row.
        if (f.Memory.Count > 0)
        {
            // Only a module with a known rating (RatedMts > 0) can count as slow; the first such
            // module drives the finding.
            var slow = f.Memory.FirstOrDefault(m => m.RatedMts > 0 && m.ConfiguredMts < m.RatedMts);
            // The Ok finding quotes the first module's speed, while Details on a Tip list every
            // module.
            yield return slow is null
                ? new CheckResult("memory", GroupMemory, "Memory speed", CheckState.Ok, $"{f.Memory[0].ConfiguredMts} MT/s, as rated.", MemoryWhy)
                : new CheckResult("memory", GroupMemory, "Memory speed", CheckState.Tip,
                    $"{slow.ConfiguredMts} MT/s, rated for {slow.RatedMts} MT/s.", MemoryWhy + " Switch on EXPO or XMP in the BIOS.")
                  { Details = f.Memory.Select(m => $"{m.PartNumber}: {m.ConfiguredMts} of {m.RatedMts} MT/s").ToList() };
        }

        // Flattens the driver rows into this sequence, so they always come last.
        foreach (var r in DriverChecks(f)) yield return r;
    }

    /// <summary>
    /// These reasons go into the rows as they are; some rows append one more sentence, as RebarWhy
    /// does.
    /// </summary>
    private const string GameBarWhy = "The V-Cache driver learns from Game Bar that a game runs.";
    private const string PlanWhy = "The V-Cache driver parks cores only under the Balanced plan; other plans keep every core awake.";
    private const string BootWhy = "Forced platform clock and tick settings in the boot configuration make frame times worse on current Windows.";
    private const string HvciWhy = "Memory Integrity protects Windows and costs a few percent in some games. Whether it stays on is your choice.";
    private const string HagsWhy = "Lets the video card plan its own work; frame generation needs it.";
    private const string RebarWhy = "With Resizable BAR the processor reaches all of the video memory at once.";
    private const string MemoryWhy = "Memory below its rated speed costs frames, most of all on the processor side.";

    /// <summary>
    /// Each of these rows is in the system group. A missing driver becomes Attention and gets a
    /// link plus one more sentence of advice.
    /// </summary>
    private static CheckResult Driver(string id, string title, bool? present, string why) => present switch
    {
        null => new CheckResult(id, GroupSystem, title, CheckState.Unknown, "Could not be read.", why),
        true => new CheckResult(id, GroupSystem, title, CheckState.Ok, "In place.", why),
        false => new CheckResult(id, GroupSystem, title, CheckState.Attention, "Missing.", why + " Install AMD's chipset driver.")
            { Action = CheckAction.OpenLink, ActionLabel = "Open AMD's drivers", LinkUri = AmdDrivers },
    };

    /// <summary>Video driver crashes after the last clear count; clearing can be taken back.</summary>
    private static CheckResult Crashes(SystemFacts f)
    {
        const string why = "A video driver that stops and restarts often points at a damaged install; a clean install usually ends it.";
        // Without a clear point every crash counts; with one, only crashes strictly after it.
        // Newest first, so news[0] is the latest.
        var news = f.DriverCrashes.Where(c => f.CrashesSeenUntil is not { } seen || c.When > seen).OrderByDescending(c => c.When).ToList();
        // With no new crashes the row is Ok and offers to undo a clear only when one was made;
        // otherwise it is Attention with one detail line per crash.
        return news.Count == 0
            ? new CheckResult("drivercrashes", GroupGraphics, "Driver crashes", CheckState.Ok,
                f.CrashesSeenUntil is null ? "None recorded." : "None since the list was cleared.", why)
              { CanUnclear = f.CrashesSeenUntil is not null }
            : new CheckResult("drivercrashes", GroupGraphics, "Driver crashes", CheckState.Attention,
                $"{news.Count} since {(f.CrashesSeenUntil is null ? "the log begins" : "the list was cleared")}, the last on {news[0].When.LocalDateTime:g}.", why)
              {
                  CanClear = true, HasGuide = true, ToolLink = "eventviewer:system",
                  Details = news.Select(c => $"{c.When.LocalDateTime:g} · {c.Source} {c.EventId}{(c.Message.Length > 0 ? " · " + c.Message : "")}").ToList(),
              };
    }

    /// <summary>The video driver against the newest release, the chipset software, and the board's BIOS.</summary>
    private static IEnumerable<CheckResult> DriverChecks(SystemFacts f)
    {
        // When the installed drivers are unknown, only this Unknown video row is yielded: no
        // chipset and no BIOS row follow.
        if (f.Drivers is not { } d)
        {
            yield return new CheckResult("gpudriver", GroupDrivers, "Video driver", CheckState.Unknown, "The installed drivers could not be read.",
                "Without them there is nothing to compare.");
            yield break;
        }

        // May be empty, in which case the finding says the version is not on record and IsOlder is
        // false.
        var installed = PublicVersion(d);
        var finding = $"{d.GpuName}: {(installed.Length > 0 ? installed : "version not on record")}.";
        const string why = "New drivers fix crashes and add support for new games.";
        // Info needs notices on, a feed, the same vendor and a lower parsed version: installed
        // "560.94" against feed "565.90" gives Info. Any failed condition gives Ok, and only Info
        // here makes HasDriverNews true.
        yield return f.DriverNoticesOn && f.Feed is { } feed && feed.Vendor == d.GpuVendor && IsOlder(installed, feed.Version)
            ? new CheckResult("gpudriver", GroupDrivers, "Video driver", CheckState.Info, finding + $" {feed.Version} is out.", why)
              { Action = CheckAction.OpenLink, ActionLabel = "Open the driver page", LinkUri = feed.Url, SourceUrl = feed.Url }
            : new CheckResult("gpudriver", GroupDrivers, "Video driver", CheckState.Ok, finding, why);

        // The chipset row exists only when the processor is AMD.
        if (f.AmdCpu)
        {
            // A null or empty chipset version counts as not installed.
            yield return d.ChipsetVersion is { Length: > 0 } chipset
                ? new CheckResult("chipset", GroupDrivers, "AMD chipset software", CheckState.Ok, $"Version {chipset}.", ChipsetWhy)
                : new CheckResult("chipset", GroupDrivers, "AMD chipset software", CheckState.Tip, "Not installed.", ChipsetWhy)
                  { Action = CheckAction.OpenLink, ActionLabel = "Open AMD's drivers", LinkUri = AmdDrivers };
        }

        // The BIOS row is shown only when its version is known; the date part is optional.
        if (d.BiosVersion.Length > 0)
        {
            yield return new CheckResult("bios", GroupDrivers, "BIOS", CheckState.Ok,
                $"{d.BoardVendor} {d.BoardProduct}: BIOS {d.BiosVersion}{(d.BiosDate is { } date ? $" from {date:d}" : "")}.",
                "The board maker's BIOS updates carry the processor's own fixes.");
        }
    }

    private const string ChipsetWhy = "AMD's chipset software brings the drivers that tell Windows how your processor's cores differ.";

    /// <summary>
    /// The version the maker publishes: AMD's software name; for NVIDIA the last five digits of
    /// the Windows version (32.0.15.6094 is 560.94); otherwise the Windows version.
    /// </summary>
    private static string PublicVersion(InstalledDrivers d)
    {
        // For GpuVendor.Amd a non-empty driver name wins over the Windows version.
        if (d.GpuVendor == GpuVendor.Amd && d.GpuDriverName.Length > 0) return d.GpuDriverName;
        // Keeps only the digits, so dots and any other characters drop out.
        var digits = new string(d.GpuDriverVersion.Where(char.IsDigit).ToArray());
        // For 32.0.15.6094 the digits are "320156094"; [^5..^2] gives "560" and [^2..] gives "94",
        // so "560.94". With fewer than five digits, or for other vendors, the raw version is
        // returned.
        return d.GpuVendor == GpuVendor.Nvidia && digits.Length >= 5 ? $"{digits[^5..^2]}.{digits[^2..]}" : d.GpuDriverVersion;
    }

    /// <summary>
    /// Both strings must parse as a Version, or the result is false, so an unparsable version never
    /// marks the driver as older.
    /// </summary>
    private static bool IsOlder(string installed, string latest) =>
        Version.TryParse(installed, out var a) && Version.TryParse(latest, out var b) && a < b;
}
