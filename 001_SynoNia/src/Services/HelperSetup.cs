using System.Windows;
using System.Windows.Threading;
using SynoNia.Core;
using SynoNia.Core.Telemetry;
using SynoNia.Views;

namespace SynoNia.Services;

// The helper used to install on this PC's startup (under an old program name) and never on a
// machine that starts fresh. A copy an older build put in place keeps working and this finds
// it, but nothing refreshes it, so this brings it up to date once, with one permission prompt
// (never silently).
public sealed class HelperSetup(AppServices s)
{
    public enum Trigger { Auto, OverlayOn, Button }

    // These loads finish moments apart, and the window is judging both together.
    public (bool Installed, bool UpToDate)? Known { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Sets Known and raises Changed without looking at the machine. RunAsync never acts while
    /// App.IsSnapshot is set.
    /// </summary>
    public void PretendForSnapshot(bool installed, bool upToDate)
    {
        Known = (installed, upToDate);
        Changed?.Invoke();
    }

    private DispatcherTimer? _timer;
    private bool _busy;

    /// <summary>
    /// Falls back to 0.0.0 when the assembly carries no version, so ThisVersion always has a value
    /// to compare and store.
    /// </summary>
    private static string ThisVersion => Edition.DisplayVersion(typeof(HelperSetup).Assembly.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>The automatic pass: a first look once the start has settled, then once a minute
    /// until it has decided (Tick, RunAsync).</summary>
    public void Start()
    {
        if (_timer != null || App.IsSnapshot) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += Tick;
        _timer.Start();
    }

    private void StopTimer() { _timer?.Stop(); _timer = null; }

    // What the machine looks like right now, and what the window may print about it (no prompt,
    // no install).
    public async Task<HelperSetupPlan.HelperFacts?> LookAsync()
    {
        (bool installed, bool upToDate, bool oldOnly, bool running) =
            await Task.Run(() => (SensorHelper.IsInstalled(), SensorHelper.IsUpToDate(), SensorHelper.OnlyOldTask(), s.Stream.RunningGameName() != null));
        Known = (installed, upToDate);
        Changed?.Invoke();
        Window? w = Application.Current?.MainWindow;
        // True only when a main window exists, is visible and is not minimized.
        bool watching = w != null && w.IsVisible && w.WindowState != WindowState.Minimized;
        return new HelperSetupPlan.HelperFacts(
            true,
            SensorHelper.IsAvailable,
            installed, upToDate, oldOnly,
            s.Settings.Overlay.Enabled, s.Settings.HelperOffByUser,
            ThisVersion, s.Settings.HelperAskedFor, running, watching);
    }

    public async Task<bool> RunAsync(Trigger trigger)
    {
        // A trigger that arrives while another run is awaiting a prompt, dialog or delay returns
        // false instead of starting a second run.
        if (_busy || App.IsSnapshot) return false;
        // The automatic pass never interrupts a stream, a call or a game.
        if (trigger == Trigger.Auto && (s.Stream.IsLive || s.InACall || !s.WindowOnScreen || s.Stream.RunningGameName() != null))
            return false;
        _busy = true;
        try
        {
            if (await LookAsync() is not { } facts) { StopTimer(); return false; }
            // A button press decides on its own and ignores HelperAskedFor and HelperOffByUser. It
            // gives Update when any copy or only the old task is there, and Install otherwise.
            HelperSetupPlan.Step step = trigger switch
            {
                Trigger.Auto => HelperSetupPlan.Next(facts),
                Trigger.OverlayOn => HelperSetupPlan.ForOverlay(facts),
                _ => facts.Installed && facts.UpToDate ? HelperSetupPlan.Step.Nothing
                    : facts.Installed || facts.OnlyOldTask ? HelperSetupPlan.Step.Update : HelperSetupPlan.Step.Install,
            };
            if (step == HelperSetupPlan.Step.Wait)
            {
                if (_timer == null && trigger != Trigger.Button) Start();   // a session is up: settle, then look again
                return false;
            }
            if (trigger == Trigger.Auto)
            {
                // Out of the loop once we have taken an interest, whatever it decides.
                StopTimer();
                // Returns before HelperAskedFor is written, so only a run that goes on to update
                // or install uses up this version.
                if (step == HelperSetupPlan.Step.Nothing) return false;
                s.Settings.HelperAskedFor = ThisVersion;    // never ask twice for the same version
                s.SettingsStore.Save(s.Settings);
            }
            return step switch
            {
                HelperSetupPlan.Step.Update => await UpdateAsync(trigger),
                HelperSetupPlan.Step.Install => await InstallAsync(trigger),
                _ => false,
            };
        }
        catch (Exception ex) { s.Log.Log("helper setup failed: " + ex.Message); return false; }
        finally { _busy = false; }
    }

    private async Task<bool> UpdateAsync(Trigger trigger)
    {
        s.Log.Log($"helper: older than this app carries ({SensorHelper.CarriedVersion}): putting the new one in place ({trigger}), Windows asks once");
        bool ok = await Task.Run(() => SensorHelper.TryEnableElevated(s.DataDir));
        s.Log.Log(ok ? "helper: brought up to date" : "helper: the update was refused or failed");
        // Only a button press gets a dialog on failure. Automatic and overlay updates fail only to
        // the log.
        if (!ok && trigger == Trigger.Button)
            AppDialog.Tell("The helper was not updated", "Windows refused the admin prompt, or the helper could not be put in place. Try again, or use Repair in Settings, MELVITRA HQ.");
        // Looks again after 3 seconds whatever the outcome, so Known and Changed reflect the
        // machine after the attempt.
        await Task.Delay(3000);
        await LookAsync();
        return ok;
    }

    private async Task<bool> InstallAsync(Trigger trigger)
    {
        // Only a button press skips this question. The other triggers need "Install" before the
        // licence or any prompt.
        if (trigger != Trigger.Button && !await AppDialog.AskAsync("FPS numbers for the overlay",
                "The FPS overlay is on, but its FPS numbers come from MELVITRA HQ's helper, which is not on this PC yet. Install it now? It also shows the CPU temperature. Windows asks for permission once.",
                "Install", "Not now"))
        { s.Log.Log("helper: install offered for the FPS overlay, not now"); return false; }

        // The installer installs AMD's driver part too, so AMD's licence is shown and has to be
        // agreed to first. Nothing installs without it, and it is AMD's text, never ours.
        if (!s.Settings.AmdSdkLicenseAccepted)
        {
            LicenseDialog lic = new(SensorHelper.LicenseText() ?? "AMD's licence text is missing from this build.") { Owner = Application.Current?.MainWindow };
            if (lic.ShowDialog() != true) { s.Log.Log("AMD SDK licence declined; the helper is not installed"); return false; }
            // Saved with the settings below, so the licence shows once per settings file, even if
            // the elevated install then fails.
            s.Settings.AmdSdkLicenseAccepted = true;
            s.Log.Log("AMD SDK licence accepted");
        }
        // The user's earlier opt-out is cleared before the prompt and stays cleared if the prompt
        // is refused.
        s.Settings.HelperOffByUser = false;
        s.SettingsStore.Save(s.Settings);
        bool ok = await Task.Run(() => SensorHelper.TryEnableElevated(s.DataDir));
        s.Log.Log(ok ? $"helper: installed ({trigger})" : "helper: the install was refused or failed");
        if (!ok) AppDialog.Tell("The helper was not installed", "Windows refused the admin prompt, or the helper could not be put in place. The OVERLAY pop-up has a button to try again.");
        await Task.Delay(3000);
        await LookAsync();
        return ok;
    }

    private async void Tick(object? sender, EventArgs e)
    {
        if (_timer is { } t) t.Interval = TimeSpan.FromMinutes(1);
        await RunAsync(Trigger.Auto);
    }
}
