namespace SynoNia.Core.Storage;

/// <summary>Looks for a link (a junction, a symbolic link, a mount point) on a path.</summary>
public static class NoLinks
{
    /// <summary>
    /// The first folder at or above <paramref name="dir"/> that is a link, nearest first; null
    /// when there is none, or no folder was given.
    /// </summary>
    public static string? FirstLinkUpTo(string? dir)
    {
        for (var d = dir; !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
        {
            // A folder that is not there is no link; the walk goes on to the one above it.
            if (Directory.Exists(d) && (File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0)
                return d;
        }
        return null;
    }
}
