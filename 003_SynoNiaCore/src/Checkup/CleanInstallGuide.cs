using SynoNia.Core.Drivers;

namespace SynoNia.Core.Checkup;

/// <summary>
/// Everything the clean-install guide needs to know about THIS machine: which card, which driver is
/// installed, where its newest driver lives, and whether Windows Hello is the only way in (which
/// would lock someone out in Safe Mode). The UI fills it in; the guide is the same for everyone.
/// </summary>
public sealed record GuideFacts(
    GpuVendor Vendor,
    string GpuName,
    string InstalledDriver,
    string LatestDriver,
    string DriverPageUrl,
    bool HelloOnlySignIn,
    int CrashCount);

/// <summary>
/// One card of the guide; a null Link means the card has no button, and Warning marks it to be
/// shown before the numbered steps.
/// </summary>
public sealed record GuideStep(string Title, string Text, string? ButtonLabel = null, string? Link = null, bool Warning = false);

/// <summary>
/// The full manual clean install, written for a beginner: a restore point first, then the maker's
/// OWN clean install, and only if that is not enough, DDU in Safe Mode. Every step is one the user
/// performs; the app links to the official pages and never downloads or runs anything for them.
/// </summary>
public static class CleanInstallGuide
{
    // Only pages per Microsoft's and the card makers' own guidance; everything else is refused.
    public const string SystemProtectionTool = "tool:systemprotection";

    private static readonly string[] Hosts =
    [
        "nvidia.com",
        "amd.com",
        "intel.com",
        "wagnardsoft.com",
        "account.microsoft.com",
        "support.microsoft.com",
    ];

    public static bool IsAllowedLink(string link)
    {
        // The in-app System Protection marker and any ms-settings: page open locally, never on the
        // web, so they skip the host check.
        if (link == SystemProtectionTool || link.StartsWith("ms-settings:", StringComparison.Ordinal))
        {
            return true;
        }

        // Only absolute https links pass; a relative path, http, or a scheme such as file: is
        // refused even when the host would match.
        return Uri.TryCreate(link, UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttps
            && Hosts.Any(h => u.Host.Equals(h, StringComparison.OrdinalIgnoreCase) ||
                              u.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<GuideStep> Build(GuideFacts f)
    {
        // Any vendor without its own entry falls back to Microsoft's general support page, which
        // is itself on the allowed list.
        var (brand, page, cleanInstallHow) = f.Vendor switch
        {
            GpuVendor.Nvidia => ("NVIDIA", "https://www.nvidia.com/en-us/drivers/",
                "Run the installer you downloaded, choose \"Custom (Advanced)\" and tick \"Perform a clean installation\". That resets every NVIDIA setting and replaces all driver files."),
            GpuVendor.Amd => ("AMD", "https://www.amd.com/en/support/download/drivers.html",
                "Run the Adrenalin installer you downloaded, open \"Additional Options\" and choose \"Factory Reset\". It removes the old driver, restarts and installs the new one."),
            GpuVendor.Intel => ("Intel", "https://www.intel.com/content/www/us/en/download-center/home.html",
                "Run the installer you downloaded and tick \"Execute a clean installation\" on the customise step."),
            _ => ("your card's maker", "https://support.microsoft.com/windows",
                "Run the maker's installer and pick its clean-installation option if it has one."),
        };

        // A well-formed, allowed page for this driver beats the maker's general download page.
        var link = f.DriverPageUrl is not null && IsAllowedLink(f.DriverPageUrl) ? f.DriverPageUrl : page;
        // An empty or null LatestDriver reads as "the newest version" rather than leaving a bare
        // "version " in the text.
        var version = f.LatestDriver is { Length: > 0 } l ? "version " + l : "the newest version";

        var steps = new List<GuideStep>();

        // The Hello warning goes ahead of step 1 because the DDU step later needs a Safe Mode
        // sign-in, which a PIN or face cannot give.
        if (f.HelloOnlySignIn)
        {
            steps.Add(new GuideStep(
                "This PC only allows Windows Hello sign-in",
                "A PIN, fingerprint or face does not work in Safe Mode, and with this setting there is no password to fall back on: you could lock yourself out of Windows. Before you do anything else, switch off \"For improved security, only allow Windows Hello sign-in\" and make sure you know your account password.",
                ButtonLabel: "Open sign-in options",
                Link: "ms-settings:signinoptions",
                Warning: true));
        }

        // InstalledDriver is trimmed but not null-checked; a null value throws here.
        steps.Add(new GuideStep(
            "1 · Download the new driver first",
            $"Get {version} from {brand}'s own page and keep the file ({f.InstalledDriver.Trim()} is installed now). With the installer already on your disk you are never stuck without a driver and without internet.",
            ButtonLabel: "Open " + brand + "'s page",
            Link: link));

        steps.Add(new GuideStep(
            "2 · Make a restore point",
            "One click in Windows' System Protection (\"Create\"). If anything goes wrong you can go back to today.",
            ButtonLabel: "Open System Protection",
            Link: SystemProtectionTool));

        steps.Add(new GuideStep(
            "3 · Try " + brand + "'s own clean install",
            cleanInstallHow + " Restart, play as usual, and press Clear on the crash list in the Check-up. If no new crashes show up, you are done: stop here.",
            ButtonLabel: null, Link: null));

        // The fixed DDU link still has to pass IsAllowedLink when the UI opens it; wagnardsoft.com
        // is on the list for that reason.
        steps.Add(new GuideStep(
            "4 · Only if the crashes come back: DDU",
            "Display Driver Uninstaller (DDU, by Wagnardsoft) removes every trace of a graphics driver. Its own manual says to use it for driver problems, not as a routine. " +
            "You run it yourself; this app does not. " +
            "a) Download DDU only from its official site. " +
            "b) If the drive is encrypted, have your BitLocker recovery key at hand. " +
            "c) Disconnect the internet, so Windows Update does not slip its own driver in. " +
            "d) Restart into Safe Mode: Settings, System, Recovery, Advanced startup, Restart now, then Troubleshoot, Advanced options, Startup Settings, Restart, key 4. " +
            "e) Run DDU, pick GPU and the maker, press \"Clean and restart\". " +
            "f) Back in normal Windows install the driver from step 1, then reconnect the internet.",
            ButtonLabel: "Open DDU's official site",
            Link: "https://www.wagnardsoft.com/display-driver-uninstaller-ddu"));

        steps.Add(new GuideStep(
            "5 · Still crashing with a clean driver?",
            "Then the driver is probably not the cause. Look at, in this order: an overclock or undervolt " +
            "of the card (remove it), the card's power cable (fully seated, no adapter under strain), the BIOS version " +
            "(see the BIOS item in the Check-up), temperatures, and a test of the card in another PC or with another power supply.",
            ButtonLabel: null, Link: null));

        return steps;
    }
}
