/*
 * Checks that GameStore saves and reloads its list through FolderDocs. A document that fails to
 * parse is moved to a .bad file, replaced by an empty list, and LastLoadError is set.
 */
using SynoNia.Core.Games;
using SynoNia.Core.Games.Scanning;
using SynoNia.Core.Storage;

namespace SynoNia.Tests;

public class GameStoreTests
{
    [Fact]
    public void Load_SetsAnUnreadableListAside_AndStartsEmpty()
    {
        using var dir = new TempDir();
        var docs = new FolderDocs(dir.Path);
        var store = new GameStore(docs, "games");
        var doc = store.Load();
        doc.Games.Add(new GameEntry { Name = "Alpha", ProcessName = "alpha" });
        store.Save(doc);
        Assert.Equal("alpha", Assert.Single(store.Load().Games).ProcessName);
        Assert.Null(store.LastLoadError);

        // Truncated JSON written directly forces the parse failure.
        docs.Write("games", "{ \"Games\": [ {");

        Assert.Empty(store.Load().Games);
        Assert.NotNull(store.LastLoadError);
        Assert.Equal("{ \"Games\": [ {", File.ReadAllText(docs.PathOf("games") + ".bad"));
        Assert.Null(docs.Read("games"));
    }
}
