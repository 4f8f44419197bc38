using System.Diagnostics;
using System.Management;

namespace SynoNia.Services;

// After this app closes, its WebView2 browsers can carry on, so another build (or the app
// reopened) finds them still running.
//
// Both MELVITRA HQ builds share the one folder the browsers work in (ViewPaths.CoreProfile), so the
// folder is what singles this app's out.
internal static class LeftoverBrowsers
{
    // Kills every browser running out of that folder. Returns how many it ended.
    public static int End(string dataFolder)
    {
        int killed = 0;
        try
        {
            using ManagementObjectSearcher all = new("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedgewebview2.exe'");
            foreach (ManagementBaseObject o in all.Get())
            {
                // A command line WMI cannot read comes back null, becomes empty and is skipped.
                // The match is a case-insensitive substring.
                if (!((o["CommandLine"] as string ?? "")).Contains(dataFolder, StringComparison.OrdinalIgnoreCase)) continue;
                // A process that already exited or refuses to die is skipped and not counted.
                try { using Process p = Process.GetProcessById(Convert.ToInt32(o["ProcessId"])); p.Kill(); killed++; }
                catch { }
            }
        }
        catch { }
        // If the WMI query fails, the count so far is returned, possibly 0.
        return killed;
    }
}
