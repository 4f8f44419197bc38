namespace SynoNia.Core.Update;

/// <summary>What to do with a release the user was offered.</summary>
public enum UpdateAction
{
    /// <summary>
    /// Decides what happens with the release the user was offered.
    /// </summary>
    Skip,
    Defer,
    Install,
}
