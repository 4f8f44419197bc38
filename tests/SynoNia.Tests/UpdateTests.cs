/*
 * Checks that UpdateManifest reads a version with an optional "-beta.N" tag, and that
 * UpdateDecision.Decide installs, defers or skips. Its choice depends on the current version and
 * beta, a live stream, a voice room and the automatic-update setting.
 */
using SynoNia.Core.Update;

namespace SynoNia.Tests;

public class UpdateTests
{
    /// <summary>
    /// Builds a manifest of key: value lines in which only the version changes.
    /// </summary>
    private static string Manifest(string version) =>
        $"version: {version}\nurl: https://updates.example/app-{version}.exe\nsha256: AB12\nsize: 100\n";

    [Fact]
    public void ABetaManifestIsReadAndInstalledOverAnOlderBuild()
    {
        // "2.5.20-beta.2" splits into Version 2.5.20 and Beta 2.
        var m = UpdateManifest.Parse(Manifest("2.5.20-beta.2"))!;
        Assert.Equal((new Version(2, 5, 20), 2), (m.Version, m.Beta));
        var v = UpdateDecision.Decide(new Version(2, 5, 19), m, streamIsLive: false, autoUpdateEnabled: true);
        Assert.Equal(new UpdateVerdict(UpdateAction.Install, "installing 2.5.20-beta.2"), v);
        // The same beta is not newer; its final release is.
        Assert.Equal(UpdateAction.Skip, UpdateDecision.Decide(new Version(2, 5, 20), m, false, true, currentBeta: 2).Action);
        // A release without a beta tag outranks beta 2 of the same version.
        Assert.Equal(UpdateAction.Install, UpdateDecision.Decide(new Version(2, 5, 20), UpdateManifest.Parse(Manifest("2.5.20")), false, true, currentBeta: 2).Action);
    }

    [Fact]
    public void AnUpdateWaitsForTheStreamOrCallAndIsSkippedWithAutomaticUpdatesOff()
    {
        var m = UpdateManifest.Parse(Manifest("2.5.20"));
        var current = new Version(2, 5, 19);
        // When the stream is live and a voice room is open, the reason names the stream.
        Assert.Equal(new UpdateVerdict(UpdateAction.Defer, "2.5.20 is waiting for the stream to end"),
            UpdateDecision.Decide(current, m, streamIsLive: true, autoUpdateEnabled: true, inVoiceRoom: true));
        // A voice room alone also defers the update.
        Assert.Equal(UpdateAction.Defer, UpdateDecision.Decide(current, m, false, true, inVoiceRoom: true).Action);
        // With automatic updates off, the result is Skip rather than Defer even while live.
        Assert.Equal(new UpdateVerdict(UpdateAction.Skip, "2.5.20 is available, automatic updates are off"),
            UpdateDecision.Decide(current, m, streamIsLive: true, autoUpdateEnabled: false));
    }

    /// <summary>
    /// Only a numeric beta above zero is accepted: "rc", "beta.x" and "beta.0" make Parse return
    /// null.
    /// </summary>
    [Theory]
    [InlineData("2.5.20-rc.1")]
    [InlineData("2.5.20-beta.x")]
    [InlineData("2.5.20-beta.0")]
    public void AVersionTagThatNamesNoBetaIsRejected(string version)
        => Assert.Null(UpdateManifest.Parse(Manifest(version)));
}
