/*
 * Checks NoticeSounds. AtVolume returns a new WAV with its 16-bit PCM samples scaled and every
 * other byte copied, and ById falls back to the default sound. Wav builds a small RIFF file so
 * that chunk order, padding and an odd data length can be controlled.
 */
using Xunit;
using SynoNia.Core.Notifications;

namespace SynoNia.Tests;

public class NoticeSoundsTests
{
    static readonly short[] Samples = [1000, -1000, 32767, -32768];

    /// <summary>RIFF/WAVE with an odd-sized chunk (and its pad byte) first, then fmt and data; the data ends on an odd byte.</summary>
    static byte[] Wav(short format = 1, short bits = 16, bool fmtFirst = true)
    {
        var fmt = new MemoryStream();
        using (var f = new BinaryWriter(fmt))
        {
            // A 16-byte fmt chunk: format tag, one channel, 8000 Hz, 16000 bytes a second, block
            // align 2, then the bit depth.
            f.Write("fmt "u8); f.Write(16); f.Write(format); f.Write((short)1); f.Write(8000); f.Write(16000); f.Write((short)2); f.Write(bits);
        }
        var body = new MemoryStream();
        using var w = new BinaryWriter(body);
        w.Write("WAVE"u8);
        // A 3-byte chunk followed by its pad byte, so the reader must skip the pad to find the
        // next chunk.
        w.Write("LIST"u8); w.Write(3); w.Write("abc\0"u8);
        if (fmtFirst) w.Write(fmt.ToArray());
        w.Write("data"u8); w.Write(Samples.Length * 2 + 1);
        foreach (var s in Samples) w.Write(s);
        w.Write((byte)0x7F);
        if (!fmtFirst) w.Write(fmt.ToArray());
        w.Flush();
        return [.. "RIFF"u8, .. BitConverter.GetBytes((int)body.Length), .. body.ToArray()];
    }

    /// <summary>
    /// Volume scales by the square of the percent: 50 gives 0.25 (32767 to 8192) and 10 gives 0.01
    /// (32767 to 328). Negative values give silence, and anything over 100 keeps full level.
    /// </summary>
    [Theory]
    [InlineData(50, new short[] { 250, -250, 8192, -8192 })]
    [InlineData(10, new short[] { 10, -10, 328, -328 })]
    [InlineData(-5, new short[] { 0, 0, 0, 0 })]
    [InlineData(150, new short[] { 1000, -1000, 32767, -32768 })]
    public void AtVolume_scales_pcm16_samples_by_the_square_and_copies_the_rest(int percent, short[] expected)
    {
        var wav = Wav();
        var original = (byte[])wav.Clone();
        var result = NoticeSounds.AtVolume(wav, percent);
        // The samples start five bytes past twice the sample count before the end: the odd
        // trailing byte plus the four samples.
        var at = result.Length - Samples.Length * 2 - 1;
        Assert.Equal(original[..at], result[..at]);
        Assert.Equal(expected, Enumerable.Range(0, Samples.Length).Select(i => BitConverter.ToInt16(result, at + 2 * i)));
        Assert.Equal(0x7F, result[^1]);
        Assert.Equal(original, wav);
        Assert.NotSame(wav, result);
    }

    [Theory]
    [InlineData(1, 8, true)]
    [InlineData(3, 16, true)]
    [InlineData(1, 16, false)]
    public void AtVolume_plays_other_formats_as_they_are(short format, short bits, bool fmtFirst)
    {
        var wav = Wav(format, bits, fmtFirst);
        Assert.Equal(wav, NoticeSounds.AtVolume(wav, 50));
    }

    [Theory]
    [InlineData("pop", "pop")]
    [InlineData("gone.wav", "chime")]
    public void ById_falls_back_to_the_default(string id, string expected) =>
        Assert.Equal(expected, NoticeSounds.ById(id).Id);
}
