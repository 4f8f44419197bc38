namespace SynoNia.Core.Storage;

/// <summary>A store of named JSON documents.</summary>
public interface IDocs : IDisposable
{
    /// <summary>
    /// When true, callers should not expect Write, Delete or SetAside to persist.
    /// </summary>
    bool ReadOnly { get; }

    /// <summary>
    /// Null when there is no document of that name.
    /// </summary>
    string? Read(string name);

    /// <summary>
    /// Null means no saved time is known for that document.
    /// </summary>
    DateTime? SavedUtc(string name);

    void Write(string name, string json);

    void Delete(string name);

    /// <summary>
    /// Moves a document out of the way under the given name.
    /// </summary>
    void SetAside(string name);
}
