using System.Text.Json;
using SynoNia.Core.Storage;

namespace SynoNia.Core.Games.Scanning;

/// <summary>
/// The games list, kept as one JSON document. A document that cannot be read is set aside (as
/// &lt;name&gt;.bad beside it) and an empty list is started, with the reason in
/// <see cref="LastLoadError"/>.
/// </summary>
public sealed class GameStore(IDocs docs, string name)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public sealed class Document
    {
        public List<GameEntry> Games { get; set; } = new();
    }

    /// <summary>Why the last <see cref="Load"/> found the document unreadable; null when it was fine.</summary>
    public string? LastLoadError { get; private set; }

    public Document Load()
    {
        LastLoadError = null;
        var text = docs.Read(name);
        if (text is null) return new Document();
        try
        {
            var doc = JsonSerializer.Deserialize<Document>(text, Json) ?? new Document();
            // A null list in the file reads as an empty one.
            doc.Games ??= new();
            return doc;
        }
        catch (JsonException ex)
        {
            LastLoadError = ex.Message;
            (docs as FolderDocs)?.SetAside(name);
            return new Document();
        }
    }

    public void Save(Document doc) => docs.Write(name, JsonSerializer.Serialize(doc, Json));
}
