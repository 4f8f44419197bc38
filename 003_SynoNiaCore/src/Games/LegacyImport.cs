using System.Text.RegularExpressions;

namespace SynoNia.Core.Games;

/// <summary>
/// Picks up the process watch list another app already saved, so a user who ran it before
/// doesn't start from zero: the same exe choices the user already made, in the process-name
/// shape this app watches for.
/// </summary>
public static class LegacyImport
{
    /// <summary>
    /// Lazy match with Singleline stops at the first closing paren, even across line breaks.
    /// </summary>
    static readonly Regex ArrayBlock = new(@"\$GameProcesses\s*=\s*@\((.*?)\)",
        RegexOptions.Singleline | RegexOptions.Compiled);
    static readonly Regex Quoted = new(@"'([^']+)'", RegexOptions.Compiled);

    /// <summary>Process names out of the generated script's $GameProcesses array. The script *is*
    /// the saved choice, so the array holds whatever the user most recently picked.</summary>
    public static IReadOnlyList<string> ParseProcessNames(string scriptText)
    {
        var m = ArrayBlock.Match(scriptText);
        if (!m.Success) return Array.Empty<string>();
        // Duplicates differing only in case collapse to the first spelling seen.
        return Quoted.Matches(m.Groups[1].Value)
            .Select(x => x.Groups[1].Value.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Reads the script from disk, or nothing if the user never ran that app.</summary>
    public static IReadOnlyList<string> ReadScript(string path) =>
        File.Exists(path) ? ParseProcessNames(File.ReadAllText(path)) : Array.Empty<string>();
}
