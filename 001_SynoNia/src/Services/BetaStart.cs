/*
 * Runs at the first start of a fresh data folder and offers to copy an older settings database
 * into it. Either a marker file or an existing new database stops the offer. The marker is written
 * before the question, so the question is asked at most once, even if the copy then fails. Every
 * error is only logged, and the app carries on with empty settings.
 */
using System.IO;
using System.Windows;
using SynoNia.Core.Storage;
using SynoNia.Storage;

namespace SynoNia.Services;

/// <summary>The beta's first question: its own settings, or a copy of MELVITRA HQ's.</summary>
public static class BetaStart
{
    const string AskedMarker = "beta-copy-asked";

    /// <summary>On the first start, asks once whether to copy the old settings database in.</summary>
    public static void OfferCopy(string dataDir, Window? splash, Action<string> log)
    {
        try
        {
            var layout = new DataLayout(dataDir, null);
            var marker = Path.Combine(dataDir, AskedMarker);
            if (File.Exists(marker) || File.Exists(layout.Database))
                return;
            // Written before anything else can fail, so neither a crash nor a No leads to the
            // question again.
            File.WriteAllText(marker, DateTime.Now.ToString("s"));
            var old = Path.Combine(DataFolders.LocalAppData, "MELVITRA", "SPKRHQSettings", "SPKRHQ.db");
            if (!File.Exists(old))
            {
                log("beta: no MELVITRA HQ settings to copy, the beta starts fresh");
                return;
            }
            // The splash is hidden so it cannot cover the message box, and it is shown again after
            // the answer.
            splash?.Hide();
            var answer = MessageBox.Show(
                "Start the beta with a copy of your MELVITRA HQ settings?\n\n" +
                "Your games, stream destinations and keys and your studio scenes are copied into the " +
                "beta. MELVITRA HQ itself is not changed, and from now on the two keep their settings apart.\n\n" +
                "TALKIE, Discord and Twitch ask you to sign in once in the beta " +
                "(a Twitch sign-in cannot be shared: MELVITRA HQ would lose its own).",
                "MELVITRA HQ Beta", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            splash?.Show();
            if (answer != MessageBoxResult.Yes)
            {
                log("beta: starts fresh (no copy of MELVITRA HQ's settings wanted)");
                return;
            }
            // Only reached on Yes, which is also the default button.
            BetaCopy.CopyDatabase(old, layout.Database);
            log("beta: started with a copy of MELVITRA HQ's settings");
        }
        catch (Exception ex)
        {
            log("beta: the settings could not be copied, the beta starts fresh: " + ex.Message);
        }
    }
}
