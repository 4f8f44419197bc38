using System.Globalization;
using System.Reflection;
using SynoNia.Core.Update;

namespace SynoNia.Core;

/// <summary>Which build this is: a release, or a betatest revision of one.</summary>
public static class Edition
{
    /// <summary>
    /// The betatest revision a version text names: "2.5.0-beta.1" is 1. Plain "2.5.0", or a tag
    /// that is not "-beta.N" with N a whole number, gives 0.
    /// </summary>
    public static int ParseBeta(string version)
    {
        const string Tag = "-beta.";
        var at = version.IndexOf(Tag, StringComparison.OrdinalIgnoreCase);
        return at > 0 && at == version.IndexOf('-')
            && int.TryParse(version.AsSpan(at + Tag.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n : 0;
    }

    /// <summary>
    /// This build's betatest revision, from its version text ("2.5.20-beta.2+abc" is 2); 0 for a
    /// release.
    /// </summary>
    public static int BetaNumber { get; } = ParseBeta(
        (typeof(Edition).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "")
            .Split('+')[0]);

    /// <summary>The version as people see it, with this build's beta: "2.5.20-beta.2", or "2.5.20" for a release.</summary>
    public static string DisplayVersion(Version version) => UpdateDecision.Short(version, BetaNumber);
}
