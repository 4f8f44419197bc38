namespace SynoNia.Core.Storage;

/// <summary>
/// The documents as .json files in one folder, one file each: what the app ran on before
/// SPKRHQ.db, and what it runs on when the database cannot be opened.
/// </summary>
public sealed class FolderDocs(string dir, bool readOnly = false) : IDocs
{
    public bool ReadOnly { get; } = readOnly;

    private string FileOf(string name) => Path.Combine(dir, DocNames.FileName(name));

    /// <summary>Null when there is no file of that name.</summary>
    public string? Read(string name)
    {
        var file = FileOf(name);
        if (!File.Exists(file)) return null;
        // Shared for writing, so a file another copy of the app is replacing can still be read.
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs);
        return sr.ReadToEnd();
    }

    public DateTime? SavedUtc(string name)
    {
        var file = FileOf(name);
        return File.Exists(file) ? File.GetLastWriteTimeUtc(file) : null;
    }

    public void Write(string name, string json)
    {
        if (ReadOnly) return;
        Directory.CreateDirectory(dir);
        // Written beside it and swapped in, so a stop halfway never leaves half a file.
        var file = FileOf(name);
        var tmp = file + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, file, overwrite: true);
    }

    public void Delete(string name)
    {
        if (ReadOnly) return;
        var file = FileOf(name);
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>The file becomes name.json.bad, replacing an older one.</summary>
    public void SetAside(string name)
    {
        if (ReadOnly) return;
        var file = FileOf(name);
        if (File.Exists(file)) File.Move(file, file + ".bad", overwrite: true);
    }

    public void Dispose() { }
}
