namespace SynoNia.Core.Games.Scanning;

/// <summary>
/// A place the app can lift installed games out of — one per launcher.
/// </summary>
public interface IGameSource
{
    /// <summary>
    /// The launcher name shown with the games it found.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Returns the games found on this machine for this launcher.
    /// </summary>
    IReadOnlyList<DiscoveredGame> Scan();
}

/// <summary>
/// The Windows Registry seam, wrapped so the launcher parse can be driven from a fixed set of
/// sub-key names and their values instead of a real hive on the machine running the tests.
/// </summary>
public interface IInstallRegistry
{
    /// <summary>
    /// Every sub-key under <paramref name="path"/> that carries
    /// <paramref name="valueName"/>, paired with that value.
    /// </summary>
    IReadOnlyList<(string Name, string Value)> SubKeysWithValue(string path, string valueName);
}
