namespace SynoNia.Core.Telemetry;

/// <summary>
/// Decides what to do about the optional in-game helper each time it is asked for.
/// Pure so the rule is checked in isolation.
/// </summary>
public static class HelperSetupPlan
{
    public enum Step { Nothing, Wait, Update, Install }

    /// <summary>
    /// What to do about the helper each time it is asked for, in order:
    /// <list type="number">
    /// <item>The version asked for is this version. Nothing.</item>
    /// <item>Otherwise whatever the overlay wants now.</item>
    /// </list>
    /// </summary>
    public static Step Next(HelperFacts f) =>
        f.AskedFor == f.ThisVersion ? Step.Nothing : ForOverlay(f);

    /// <summary>
    /// What the overlay wants now. Any action is put off while a game is running or the
    /// window has not been shown.
    /// </summary>
    public static Step ForOverlay(HelperFacts f)
    {
        // A beta build, or one that does not carry the helper, never touches it.
        if (f.IsBeta || !f.Carried) return Step.Nothing;

        // An old task forces Update even when the helper is installed and current, or not
        // installed whatever the overlay settings. Install needs the overlay on and not turned off
        // by the user.
        var step =
            f.Installed
                ? (f.UpToDate && !f.OnlyOldTask ? Step.Nothing : Step.Update)
            : f.OnlyOldTask ? Step.Update
            : f.OverlayOn && !f.TurnedOffByUser ? Step.Install
            : Step.Nothing;

        // Only Update or Install turn into Wait. Nothing stays Nothing even while a game runs.
        return step != Step.Nothing && (f.GameRunning || !f.WindowShown) ? Step.Wait : step;
    }

    /// <summary>
    /// Two null versions compare equal, so Next returns Nothing.
    /// </summary>
    public readonly record struct HelperFacts(
        bool IsBeta,
        bool Carried,
        bool Installed,
        bool UpToDate,
        bool OnlyOldTask,
        bool OverlayOn,
        bool TurnedOffByUser,
        string? ThisVersion,
        string? AskedFor,
        bool GameRunning,
        bool WindowShown);
}
