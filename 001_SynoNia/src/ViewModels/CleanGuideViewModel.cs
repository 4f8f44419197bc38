using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SynoNia.Core.Checkup;
using SynoNia.Core.Drivers;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>
/// The clean install guide for the video driver, step by step, filled in with this PC's card and
/// driver. Every step is the user's own; the buttons only open the official pages and tools.
/// </summary>
public sealed partial class CleanGuideViewModel : ObservableObject
{
    private readonly Action _back;

    public IReadOnlyList<GuideStep> Steps { get; }

    [ObservableProperty] private string error = "";

    public CleanGuideViewModel(AppServices s, Action back)
    {
        _back = back;
        var facts = s.Checkup.Facts;
        var drivers = facts?.Drivers;
        var feed = facts?.Feed;
        // The feed counts only when it is about this PC's card maker.
        bool feedFits = feed is not null && drivers is not null && feed.Vendor == drivers.GpuVendor;
        int crashes = facts?.DriverCrashes.Count(c => facts.CrashesSeenUntil is not { } seen || c.When > seen) ?? 0;
        Steps = CleanInstallGuide.Build(new GuideFacts(
            drivers?.GpuVendor ?? GpuVendor.Unknown,
            drivers?.GpuName ?? "",
            drivers?.GpuDriverVersion ?? "",
            feedFits ? feed!.Version : "",
            feedFits ? feed!.Url : null,
            HelloOnlySignIn(),
            crashes));
    }

    /// <summary>Back to the Check-up.</summary>
    [RelayCommand]
    private void Back() => _back();

    /// <summary>A step's button: an allowed page, a Settings page, or System Protection.</summary>
    [RelayCommand]
    private void Open(GuideStep? step)
    {
        if (step?.Link is not { } link || !CleanInstallGuide.IsAllowedLink(link)) return;
        try
        {
            if (link == CleanInstallGuide.SystemProtectionTool)
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "SystemPropertiesProtection.exe")) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            Error = "";
        }
        catch (Exception ex) { Error = ex.Message; }
    }

    /// <summary>
    /// Windows' "only allow Windows Hello sign-in" switch: 2 is on. Not readable counts as off.
    /// </summary>
    private static bool HelloOnlySignIn()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\PasswordLess\Device");
            return key?.GetValue("DevicePasswordLessBuildVersion") is int v && v == 2;
        }
        catch { return false; }
    }
}
