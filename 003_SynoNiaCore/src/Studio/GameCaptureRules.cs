namespace SynoNia.Core.Studio;

/// <summary>Pure policy for the game-capture watchdog: whether capture stays as it is, moves to
/// the game's monitor, or goes back to window capture. Side effects live in the studio.</summary>
public static class GameCaptureRules
{
    public enum Step { Stay, ToMonitor, ToWindow }

    /// <summary>How long the preview must show no new frame before capture moves to the game's
    /// monitor.</summary>
    public static readonly TimeSpan SilentFor = TimeSpan.FromSeconds(2);

    /// <param name="onMonitor">capture is hooked to the display right now.</param>
    /// <param name="sinceLastFrame">age of the frame the preview is showing now.</param>
    /// <param name="gameInFront">a game window is in the foreground.</param>
    /// <param name="coversMonitor">that window covers the preferred display.</param>
    /// <param name="minimized">the game is minimized; monitor capture is then never chosen.</param>
    public static Step Decide(bool onMonitor, TimeSpan sinceLastFrame, bool gameInFront, bool coversMonitor, bool minimized)
    {
        // On the monitor, capture goes back to the window as soon as any condition fails; no
        // silence wait applies in that direction.
        if (onMonitor) return gameInFront && coversMonitor && !minimized ? Step.Stay : Step.ToWindow;
        // Moving to the monitor requires the preview to be silent for strictly longer than
        // SilentFor, as well as the game being in front, covering the display and not minimized.
        return sinceLastFrame > SilentFor && gameInFront && coversMonitor && !minimized ? Step.ToMonitor : Step.Stay;
    }
}
