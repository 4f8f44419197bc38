namespace SynoNia.Core.Startup;

/// <summary>
/// What starting with Windows should do, as pure decisions. The platform wiring - where the
/// logon start is registered - stays in the app layer; only the arguments and the behavior
/// they select live here, where the tests can reach them.
/// </summary>
public static class StartupDecision
{
    /// <summary>The argument that asks for a start in the tray, without the window.</summary>
    public const string TrayArg = "--tray";

    /// <summary>The argument that marks a start made by Windows at logon.</summary>
    public const string AutostartArg = "--autostart";

    /// <summary>
    /// The command the program registers to be started at logon, with <paramref name="exePath"/>
    /// quoted: a start at logon, in the tray.
    /// </summary>
    public static string RunCommand(string exePath) => $"\"{exePath}\" {AutostartArg} {TrayArg}";

    /// <summary>
    /// Whether the window is shown on this start. A link to open always shows it; so does any
    /// start not asked to be in the tray. A tray start at logon shows it only when the user
    /// asked for the window to open at startup.
    /// </summary>
    public static bool ShowsWindow(IEnumerable<string> args, bool openAtStartup, bool hasLink = false)
    {
        if (hasLink) return true;
        // Arguments are enumerated once, so a lazy sequence is not run twice by the two Contains
        // calls.
        var list = args as IReadOnlyCollection<string> ?? args.ToList();
        // Without the tray argument the window always shows, even with autostart.
        if (!list.Contains(TrayArg)) return true;
        // A tray start without the autostart argument never shows the window, whatever
        // openAtStartup says.
        return openAtStartup && list.Contains(AutostartArg);
    }
}
