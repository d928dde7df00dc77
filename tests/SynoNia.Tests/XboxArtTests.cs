/*
 * Tests how XboxArt picks picture names from an app manifest and finds one of them on disk near a
 * game's executable.
 */
using Xunit;
using SynoNia.Core.Games;

namespace SynoNia.Tests;

public class XboxArtTests
{
    [Fact]
    public void NamesFromManifest_lists_pictures_biggest_first_without_repeats()
    {
        // Splash.png comes first and Small.png last. Store.png appears once though it is named
        // twice, and the blank Wide310x150Logo is skipped.
        const string xml = """
            <Package xmlns="urn:x" xmlns:uap="urn:uap">
              <Properties><Logo>Store.png</Logo></Properties>
              <uap:VisualElements Square44x44Logo="Small.png" Square150x150Logo="Store.png" Wide310x150Logo=" " />
              <uap:SplashScreen Image="Splash.png" />
            </Package>
            """;
        Assert.Equal(["Splash.png", "Store.png", "Small.png"], XboxArt.NamesFromManifest(xml));
        // Unclosed XML yields an empty list rather than an exception.
        Assert.Empty(XboxArt.NamesFromManifest("<Package>"));
    }

    [Theory]
    [InlineData("a/b/Game.exe", "Tile.png", "Tile.scale-100.png", true)]   // scaled variant of a missing file
    [InlineData("a/b/Game.exe", "Splash.png", "Tile.png", true)]           // next name when the first is absent
    [InlineData("a/b/c/Game.exe", "Tile.png", "Tile.png", false)]          // manifest more than two levels up
    public void FindLocal_resolves_the_manifests_picture(string exe, string missing, string shipped, bool found)
    {
        using var root = new TempDir();
        // The manifest sits in the temp root, two levels above a/b/Game.exe, and only the shipped
        // file is created.
        root.File("appxmanifest.xml", $"""<Package><VisualElements Image="{missing}" Square150x150Logo="Tile.png" /></Package>""");
        var picture = root.File(shipped);
        Assert.Equal(found ? picture : null, XboxArt.FindLocal(Path.Combine(root.Path, exe)));
    }
}
