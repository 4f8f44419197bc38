/*
 * Reads and writes the games Document as indented JSON through an IDocs store under one name; the
 * path constructor splits a file path into its folder and a name without extension. Load clears
 * LastLoadError, returns an empty Document when nothing is stored, and on any parse failure
 * records the message, sets the bad copy aside and returns an empty Document.
 */
using System.IO;
using System.Text.Json;
using SynoNia.Core.Storage;

namespace SynoNia.Core.Games;

// Persistence for the hand-added games list. Kept apart from GameEntry so the
// catalog can grow tags, icons and so on without breaking what was saved.
public sealed class GameStore
{
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public sealed class Document
    {
        public int SchemaVersion { get; set; } = 1;
        public List<GameEntry> Games { get; set; } = new();
    }

    readonly IDocs _docs;
    readonly string _name;

    public GameStore(IDocs docs, string name = "games")
    {
        _docs = docs;
        _name = name;
    }

    public GameStore(string path) : this(new FolderDocs(Path.GetDirectoryName(path)!, false),
        Path.GetFileNameWithoutExtension(path))
    {
    }

    public string? LastLoadError { get; private set; }

    public Document Load()
    {
        LastLoadError = null;

        var json = _docs.Read(_name);
        if (json is null)
            return new Document();

        try
        {
            // A JSON literal null deserializes to null, so it is turned into an exception and
            // takes the same set-aside path.
            var doc = JsonSerializer.Deserialize<Document>(json, Json)
                ?? throw new InvalidDataException("empty document");
            // A stored "games": null would leave the list null; replacing it lets callers iterate
            // without checks.
            doc.Games ??= new List<GameEntry>();
            return doc;
        }
        catch (Exception ex)
        {
            LastLoadError = ex.Message;
            // Keep the bad copy around.
            _docs.SetAside(_name);
            return new Document();
        }
    }

    public void Save(Document doc)
        => _docs.Write(_name, JsonSerializer.Serialize(doc, Json));
}
