/*
 * Drives a system check page. RefreshAsync loads a driver feed, gathers system facts on the thread
 * pool and has CheckupRules judge them into Results, then raises Changed. The journal holds the
 * ignored items, the dot and driver-notice switches and the undo log. A fix records the value it
 * replaced there, and Undo puts that value back and drops the entry. Fixes that need elevation go
 * through a helper program started behind a permission prompt, which writes its answer to a file
 * that is read afterwards, and after a fix or an undo the facts are gathered again.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SynoNia.Core.Checkup;
using SynoNia.Core.Drivers;
using SynoNia.Core.Storage;
using SynoNia.Win32;

namespace SynoNia.Services;

/// <summary>
/// The Checkup page's engine: keeps the facts fresh, fetches the driver
/// feed, and runs the fixes the page offers.
///
/// Every fix has an undo: the value as it was lands in the journal.
/// </summary>
public sealed class CheckupService
{
    const string GameBarKey = @"Software\Microsoft\GameBar";

    private readonly AppServices _s;
    /// <summary>
    /// Boot timer tweaks as last learned from the helper. The field is null until an admin check or
    /// a fix runs, and Judge lays it over whatever the fact reader found.
    /// </summary>
    private IReadOnlySet<string> _bootTweaks;
    private SystemFacts _facts;
    private readonly DriverFeedClient _feedClient;

    /// <summary>The ignored items and the undo log, loaded at construction.</summary>
    public CheckupJournal Journal { get; }

    public IReadOnlyList<CheckResult> Results { get; private set; } = [];

    /// <summary>Null until the first check has run.</summary>
    public DateTime? CheckedAt { get; private set; }

    /// <summary>
    /// The dot needs both the user's switch and something to show. DotIsUrgent ignores the switch
    /// and the driver news.
    /// </summary>
    public bool ShowDot => Journal.ShowDot
        && (CheckupRules.NeedsAttention(Results) || CheckupRules.HasDriverNews(Results));
    public bool DotIsUrgent => CheckupRules.NeedsAttention(Results);

    public event Action Changed;

    /// <summary>One check at a time.</summary>
    readonly SemaphoreSlim _gate = new(1, 1);

    public CheckupService(AppServices s)
    {
        _s = s;
        Journal = CheckupJournal.Load(s.Docs);
        _feedClient = new DriverFeedClient(s.Docs, s.Log.Log);
    }

    /// <summary>Gathers the facts on the pool thread.</summary>
    public async Task RefreshAsync()
    {
        // Overlapping refreshes, whether from fixes, undos or the driver switch, wait here instead
        // of running side by side.
        await _gate.WaitAsync();
        try
        {
            var feed = await _feedClient.LoadAsync();
            // Facts is replaced only on success. A failure anywhere leaves the earlier Facts,
            // Results and CheckedAt in place and is only logged.
            _facts = await Task.Run<SystemFacts>(() =>
                SystemFactsReader.Read(_s.Topology, _s.Gpu, _bootTweaks)
                with { Drivers = ReadDrivers(), Feed = feed,
                       DriverNoticesOn = Journal.DriverNotices, AmdCpu = InstalledDriversReader.IsAmdCpu() });
            Judge();
            CheckedAt = DateTime.Now;
        }
        catch (Exception ex)
        {
            _s.Log.Log("checkup: check failed: " + ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The driver entries as Windows has them. Nothing here fails the
    /// check: without this, the driver items say there is nothing to compare.
    /// </summary>
    static InstalledDrivers ReadDrivers()
    {
        try { return InstalledDriversReader.Read(); }
        catch { return null; }
    }

    public SystemFacts Facts => _facts;

    /// <summary>The "driver news" switch, the Checkup page's own click.</summary>
    public async Task SetDriverNoticesAsync(bool on)
    {
        // An unchanged value neither saves nor starts a new check.
        if (Journal.DriverNotices == on) return;
        Journal.DriverNotices = on;
        Save();
        await RefreshAsync();
    }

    private void Judge()
    {
        // Before the first successful refresh there is nothing to judge, so ignore and crash
        // changes are saved but raise no Changed.
        if (_facts == null) return;
        var facts = _facts with
        {
            BootTweaksPresent = _bootTweaks,
            CrashesSeenUntil = Journal.CrashesSeenUntil,
        };
        // The undo keys are passed so the rules know which items have a recorded previous value.
        Results = CheckupRules.Evaluate(facts,
            Journal.Ignored,
            Journal.Undo.Keys.ToHashSet());
        Changed?.Invoke();
    }

    // ---- ignore + undo log ----

    private void Save()
    {
        // Snapshot mode never writes the journal. A failed write is logged, and the in-memory
        // journal stays as it is.
        if (App.IsSnapshot) return;
        try { Journal.Save(_s.Docs); }
        catch (Exception ex) { _s.Log.Log("checkup: journal not saved: " + ex.Message); }
    }

    public void SetIgnored(string id, bool ignored)
    {
        // HashSet Add and Remove report whether anything changed, so repeating the same choice
        // neither saves nor re-judges.
        if (ignored ? Journal.Ignored.Add(id) : Journal.Ignored.Remove(id))
        {
            Save();
            Judge();
        }
    }

    public void ClearCrashes(bool clear)
    {
        // Crashes up to now stop counting. False clears the cutoff, so earlier crashes count
        // again.
        Journal.CrashesSeenUntil = clear ? DateTimeOffset.Now : null;
        _s.Log.Log(clear ? "checkup: driver crash list cleared" : "checkup: earlier driver crashes count again");
        Save();
        Judge();
    }

    /// <summary>Opens an external tool: the System event log.</summary>
    public string OpenTool(string tool)
    {
        try
        {
            // Only this one tool name is recognized; any other value returns null without starting
            // anything.
            if (tool == "eventviewer:system")
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "eventvwr.exe"), "/c:System") { UseShellExecute = true });
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Whether the page should show its dot.</summary>
    public void SetShowDot(bool show)
    {
        Journal.ShowDot = show;
        Save();
        Changed?.Invoke();
    }

    // ---- actions ----

    /// <summary>
    /// Runs an item's action.
    ///
    /// A fix either succeeds and records its previous value (so Undo can
    /// restore it), or reports why not. A helper run that was cancelled (UAC
    /// No, or the 60s timeout) comes back as an error string.
    /// </summary>
    public async Task<string?> RunActionAsync(CheckResult item)
    {
        try
        {
            switch (item.Action)
            {
                case CheckAction.OpenLink:
                    var link = item.LinkUri;
                    // Only links that pass IsSafeLink are handed to the shell.
                    if (link != null && IsSafeLink(link))
                    {
                        Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                        return null;
                    }
                    break;

                case CheckAction.AdminCheck:
                    if (item.Id == "boottweaks")
                    {
                        // Reading the boot settings needs elevation, so the helper reports which
                        // tweaks are present. That list replaces _bootTweaks and is re-judged
                        // without a full refresh.
                        var read = await RunHelperAsync("bcd-read");
                        if (!read.Ok) return read.Error;
                        _bootTweaks = (read.Tweaks ?? []).ToHashSet();
                        Judge();
                        break;
                    }
                    break;

                case CheckAction.Fix:
                    // The refresh runs even when the fix failed, and its own failures are only
                    // logged, so the fix's error is what the caller sees.
                    var error = await ApplyAsync(item.Id);
                    await RefreshAsync();
                    return error;
            }
            return null;
        }
        catch (Exception ex)
        {
            _s.Log.Log("checkup: " + item.Id + " failed: " + ex.Message);
            return ex.Message;
        }
    }

    /// <summary>An external open must be MELVITRA HQ's own link kinds, not arbitrary Uri schemes.</summary>
    static bool IsSafeLink(string uri) =>
        uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        uri.StartsWith("ms-settings:", StringComparison.Ordinal) ||
        uri.StartsWith("ms-windows-store://", StringComparison.Ordinal) ||
        uri.StartsWith("windowsdefender://", StringComparison.Ordinal);

    private async Task<string?> ApplyAsync(string id)
    {
        // Each case either returns an error before anything is remembered, or records the previous
        // value and returns null. Unknown ids report that there is no fix.
        switch (id)
        {
            case "gamemode":
            {
                // The string Set returns is stored as this item's previous value for UndoAsync.
                Remember(id, RegistryDword.Set(Registry.CurrentUser, GameBarKey, "AutoGameModeEnabled", 1));
                _s.Log.Log("checkup: Game Mode switched on");
                return null;
            }

            case "powerplan":
            {
                // The current plan is read first. If it cannot be read, nothing is switched,
                // because there would be no value to go back to.
                var (current, name) = SystemFactsReader.ReadPowerPlan();
                if (current == null)
                    return "The active power plan could not be read.";
                if (!SystemFactsReader.SetPowerPlan(CheckupRules.BalancedPlan))
                    return "Windows refused to switch the power plan.";
                // The plan's Guid is stored as text, and UndoAsync parses it back with
                // Guid.TryParse.
                Remember(id, current.Value.ToString());
                _s.Log.Log($"checkup: power plan \"{name}\" -> Balanced");
                return null;
            }

            case "hags":
            {
                var r = await RunHelperAsync("hags-on");
                if (!r.Ok) return r.Error;
                // An absent previous value is stored as "missing" and handed to the helper
                // unchanged on undo.
                Remember(id, r.Previous ?? "missing");
                _s.Log.Log("checkup: GPU scheduling switched on (restart needed)");
                return null;
            }

            case "boottweaks":
            {
                var r = await RunHelperAsync("bcd-remove");
                if (!r.Ok) return r.Error;
                // Cleared locally at once, so Judge sees no tweaks even before the next helper
                // read.
                _bootTweaks = new HashSet<string>();
                // Only an actual removal is remembered. Example: removed tweaks a and b are stored
                // as "a,b", which UndoAsync splits on commas.
                if (r.Tweaks != null && r.Tweaks.Count > 0)
                    Remember(id, string.Join(',', r.Tweaks));
                _s.Log.Log("checkup: removed boot timer tweaks: " + string.Join(", ", r.Tweaks ?? []));
                return null;
            }

            default:
                return "This item has no fix.";
        }
    }

    /// <summary>Puts an item's value back as it was before the fix.</summary>
    public async Task<string?> UndoAsync(string id)
    {
        // With no recorded previous value there is nothing to undo, and that counts as success.
        if (!Journal.Undo.TryGetValue(id, out var previous)) return null;
        try
        {
            switch (id)
            {
                case "gamemode":
                    RegistryDword.Restore(Registry.CurrentUser, GameBarKey, "AutoGameModeEnabled", previous);
                    break;
                case "powerplan":
                    if (!Guid.TryParse(previous, out var guid) || !SystemFactsReader.SetPowerPlan(guid))
                        return "Windows refused to switch back to the earlier power plan.";
                    break;
                case "hags":
                {
                    var r = await RunHelperAsync("hags-undo", previous);
                    if (!r.Ok) return r.Error;
                    break;
                }
                case "boottweaks":
                {
                    var r = await RunHelperAsync("bcd-restore", previous);
                    if (!r.Ok) return r.Error;
                    // The restored tweaks become the known set again, rebuilt from the same comma
                    // list.
                    _bootTweaks = previous.Split(',').ToHashSet();
                    break;
                }
                default:
                    return null;
            }
            // The entry is dropped only after the restore worked, so a failed undo can be tried
            // again.
            Journal.Undo.Remove(id);
            Save();
            _s.Log.Log("checkup: " + id + " put back to " + previous);
            await RefreshAsync();
            return null;
        }
        catch (Exception ex)
        {
            _s.Log.Log("checkup: undo of " + id + " failed: " + ex.Message);
            return ex.Message;
        }
    }

    private void Remember(string id, string previous)
    {
        // TryAdd keeps the first recorded value, so fixing the same item twice still undoes to the
        // state before the first fix.
        Journal.Undo.TryAdd(id, previous);
        Save();
    }

    /// <summary>
    /// Runs the elevated helper and reads its answer file.
    /// Ok or an error string, never both.
    /// </summary>
    private async Task<AdminResult> RunHelperAsync(string job, string value = "")
    {
        var helper = SensorHelper.AdminExe(_s.DataDir);
        if (helper == null)
            return new AdminResult(false, "This build of MELVITRA HQ has no helper program.", null, null);

        var outFile = new DataLayout(_s.DataDir, null).CheckupResult;
        var asked = DateTime.UtcNow.AddSeconds(-2); // file timestamps are not exact down to the tick
        // Quotes are stripped so the value stays one quoted argument. Example: job bcd-restore
        // with a,b gives --checkup bcd-restore "a,b" --out followed by the quoted file path.
        var safeValue = value.Replace("\"", "");
        var args = $"--checkup {job}" + (safeValue.Length > 0 ? " \"" + safeValue + "\"" : "") + $" --out \"{outFile}\"";
        try
        {
            // UseShellExecute + runas: Windows shows its own permission question.
            var psi = new ProcessStartInfo(helper, args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var p = Process.Start(psi);
            if (p == null)
                return new AdminResult(false, "The helper did not start.", null, null);
            try
            {
                // The wait is cancelled after 60 seconds, and that is reported as the helper not
                // answering.
                using var expiry = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                await p.WaitForExitAsync(expiry.Token);
            }
            catch (OperationCanceledException)
            {
                return new AdminResult(false, "The helper did not answer within a minute.", null, null);
            }
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Process.Start throws Win32Exception with this code when the elevation prompt is
            // declined.
            return new AdminResult(false, "Cancelled: Windows' permission question was answered with No.", null, null);
        }

        try
        {
            var info = new FileInfo(outFile);
            // Only a file written since this call started counts, so a leftover answer from an
            // earlier run is never read as this run's result.
            return info != null && info.Exists && info.LastWriteTimeUtc >= asked
                ? AdminResult.Parse(await File.ReadAllTextAsync(outFile))
                : new AdminResult(false, "The helper gave no answer.", null, null);
        }
        catch (Exception ex)
        {
            return new AdminResult(false, "The helper's answer could not be read: " + ex.Message, null, null);
        }
    }
}
