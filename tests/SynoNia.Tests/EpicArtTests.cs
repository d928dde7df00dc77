/*
 * Checks the slugs EpicArt makes from game names and its choice of portrait art from a JSON text.
 */
using Xunit;
using SynoNia.Core.Games;

namespace SynoNia.Tests;

public class EpicArtTests
{
    /// <summary>
    /// Apostrophes vanish, and runs of spaces, colons, dashes and underscores become one hyphen,
    /// with none at the ends. Null gives an empty slug.
    /// </summary>
    [Theory]
    [InlineData("ARC Raiders", "arc-raiders")]
    [InlineData("Tom Clancy's Rainbow Six Siege", "tom-clancys-rainbow-six-siege")]
    [InlineData(" Star Wars: Battlefront - II_", "star-wars-battlefront-ii")]
    [InlineData(null, "")]
    public void SlugOf_lowercases_and_hyphenates(string? name, string slug) =>
        Assert.Equal(slug, EpicArt.SlugOf(name!));

    const string Tall = "https://cdn/a-1200x1600.jpg";

    /// <summary>
    /// A portraitBackgroundImageUrl key in any letter case wins over an earlier 1200x1600 image,
    /// and the first such key counts. An http or .webp portrait is passed over for the 1200x1600
    /// image, and other sizes or cut-off JSON give null.
    /// </summary>
    [Theory]
    [InlineData("""{"a":{"img":"https://cdn/a-1200x1600.jpg"},"b":[{"PortraitBackgroundImageUrl":"https://cdn/p.PNG"}]}""", "https://cdn/p.PNG")]
    [InlineData("""{"a":{"portraitBackgroundImageUrl":"https://cdn/1.jpg"},"b":{"portraitBackgroundImageUrl":"https://cdn/2.jpg"}}""", "https://cdn/1.jpg")]
    [InlineData("""{"portraitBackgroundImageUrl":"http://cdn/p.jpg","t":"https://cdn/a-1200x1600.jpg"}""", Tall)]
    [InlineData("""{"portraitBackgroundImageUrl":"https://cdn/p.webp","t":"https://cdn/a-1200x1600.jpg"}""", Tall)]
    [InlineData("""{"t":"https://cdn/a-800x600.jpg"}""", null)]
    [InlineData("""{"portrait""", null)]
    public void PickPortrait_takes_the_first_portrait_else_a_1200x1600_image(string json, string? expected) =>
        Assert.Equal(expected, EpicArt.PickPortrait(json));
}
