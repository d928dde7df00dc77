namespace SynoNia.Core.Storage;

/// <summary>Named JSON documents: the store every setting and list is kept in.</summary>
public interface IDocs
{
    /// <summary>The whole document, or null when there is none.</summary>
    string? Read(string name);

    void Write(string name, string json);

    void Delete(string name);
}
