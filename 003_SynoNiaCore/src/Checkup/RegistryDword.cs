using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SynoNia.Core.Checkup;

/// <summary>
/// A DWORD whose previous state reads "missing" when the value was absent: that string is
/// what differs, on disk, between "defaults are in effect" and "a policy says Manual", and UNDO
/// must put the absence back rather than write zero.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RegistryDword
{
    /// <summary>
    /// The text written back for an absent value; any other text must parse as an int or Restore
    /// refuses it.
    /// </summary>
    public const string Missing = "missing";

    /// <summary>Returns what was there, ready for <see cref="Restore"/>.</summary>
    public static string Set(RegistryKey root, string path, string name, int value)
    {
        using var key = root.CreateSubKey(path, true);
        // A value stored as another kind (string, QWORD) is not an int here and is recorded as
        // Missing, so UNDO deletes it instead of bringing it back.
        var before = key.GetValue(name) is int was ? was.ToString(System.Globalization.CultureInfo.InvariantCulture) : Missing;
        key.SetValue(name, value, RegistryValueKind.DWord);
        return before;
    }

    public static void Restore(RegistryKey root, string path, string name, string previous)
    {
        // Validated before any key handle is held.
        if (previous != Missing &&
            !int.TryParse(previous, System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            // Throwing before CreateSubKey means a bad record never creates the key as a side
            // effect.
            throw new System.FormatException("not a value this page wrote down: " + previous);
        }

        using var key = root.CreateSubKey(path, true);
        if (previous == Missing)
        {
            // Deleting instead of writing zero puts back the "no policy" state; a value already
            // gone is not an error.
            key.DeleteValue(name, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(name, int.Parse(previous, System.Globalization.CultureInfo.InvariantCulture),
                RegistryValueKind.DWord);
        }
    }
}
