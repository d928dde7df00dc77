/*
 * Checks FileLogger rotation and tailing, and the AppThemes lookup and colour helpers.
 */
using SynoNia.Core.Appearance;
using SynoNia.Core.Storage;

namespace SynoNia.Tests;

public class ShellCoreTests
{
    [Fact]
    public void FileLogger_RotatesToDotOne_AndTailsTheCurrentFile()
    {
        using var dir = new TempDir();
        var log = new FileLogger(Path.Combine(dir.Path, "Logs", "spkrhq.log"), maxBytes: 200);

        // Twelve lines overrun the 200-byte limit, so the log rotates to .1. The current file
        // stays within one short line of the limit, and the newest line is not in .1.
        for (var i = 0; i < 12; i++) log.Log("line " + i);

        Assert.True(File.Exists(log.FilePath + ".1"));
        Assert.True(new FileInfo(log.FilePath).Length < 200 + 40);
        var tail = log.Tail(2);
        Assert.Equal(2, tail.Count);
        Assert.EndsWith("line 10", tail[0]);
        Assert.EndsWith("line 11", tail[1]);
        Assert.DoesNotContain(File.ReadAllLines(log.FilePath + ".1"), l => l.EndsWith("line 11"));
    }

    [Fact]
    public void AppThemes_FallBackToPurple_AndMixColours()
    {
        Assert.Equal("purple", AppThemes.All[0].Id);
        Assert.Same(AppThemes.All[0], AppThemes.ById("no-such-theme"));
        Assert.Same(AppThemes.All[1], AppThemes.ById(AppThemes.All[1].Id));
        Assert.Equal(((byte)0x8B, (byte)0x5C, (byte)0xF6), AppThemes.Rgb("8b5cf6"));
        // Mix blends each channel: halfway from FF8040 to black gives 804020, and a factor of 2 is
        // held at the second colour.
        Assert.Equal("#804020", AppThemes.Mix("#FF8040", "#000000", 0.5));
        Assert.Equal("#000000", AppThemes.Mix("#FF8040", "#000000", 2));
        Assert.Throws<FormatException>(() => AppThemes.Rgb("#12345"));
    }
}
