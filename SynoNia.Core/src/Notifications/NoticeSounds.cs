namespace SynoNia.Core.Notifications;

/// <summary>
/// One notification sound. <paramref name="Id"/> is what is remembered: the two
/// built-ins that mean "Windows' own" (<c>windows</c>) and "nothing at all"
/// (<c>none</c>), or a .wav file.
/// </summary>
public sealed record NoticeSound(string Id, string Name)
{
    /// <summary>
    /// Every id other than the two built-ins is treated as a file sound.
    /// </summary>
    public bool IsFile => Id is not ("windows" or "none");
}

/// <summary>
/// The sounds a notification can be played with, in this order. <see cref="ById"/>
/// falls back to the default when the remembered one isn't listed.
/// </summary>
public static class NoticeSounds
{
    /// <summary>The sound used when the remembered one isn't listed.</summary>
    public const string Default = "chime";
    public static IReadOnlyList<NoticeSound> All { get; } = [
        new("chime", "Chime (two notes up)"),
        new("ping", "Ping (one bright note)"),
        new("pop", "Pop (short)"),
        new("soft", "Soft (two gentle notes)"),
        new("windows", "Windows' own notification sound"),
        new("none", "No sound"),
    ];

    /// <summary>
    /// Assumes Default is listed in All; otherwise First throws.
    /// </summary>
    public static NoticeSound ById(string id) =>
        All.FirstOrDefault(s => s.Id == id) ?? All.First(s => s.Id == Default);

    /// <summary>
    /// The same .wav at a chosen volume. Nothing is resampled: PCM samples are
    /// scaled by the square of the chosen fraction, and everything else in the
    /// file is copied through bit for bit. Anything that isn't 16-bit PCM plays as it is.
    /// </summary>
    public static byte[] AtVolume(byte[] wav, int percent)
    {
        percent = Math.Clamp(percent, 0, 100);
        // Always a copy, so the caller's array is never changed, even when it is returned
        // unchanged.
        var result = (byte[])wav.Clone();
        if (percent == 100 || result.Length < 44 || !Tag(result, 0, "RIFF") || !Tag(result, 8, "WAVE"))
            return result;

        var at = 12;
        int bits = 0, format = 0;
        while (at + 8 <= result.Length)
        {
            var length = BitConverter.ToInt32(result, at + 4);
            // A bad or negative length stops the scan and returns the unchanged copy.
            if (length < 0 || at + 8 + length > result.Length) break; //nothing beyond the file belongs to it
            // The format fields must come before data; a data chunk seen first leaves format at 0
            // and plays unchanged.
            if (Tag(result, at, "fmt ") && length >= 16)
            {
                format = BitConverter.ToInt16(result, at + 8);
                bits = BitConverter.ToInt16(result, at + 22);
            }
            else if (Tag(result, at, "data"))
            {
                if (format != 1 || bits != 16) return result; //played as it is
                // Squared for a gentler curve: 50% gives 0.25, 10% gives 0.01.
                var ratio = (percent / 100.0) * (percent / 100.0);
                // An odd trailing byte in the data chunk is left untouched.
                for (var i = at + 8; i + 1 < at + 8 + length; i += 2)
                {
                    // Since ratio is at most 1, the result always fits in 16 bits and the byte
                    // split keeps its sign.
                    var sample = (int)Math.Round(BitConverter.ToInt16(result, i) * ratio);
                    result[i] = (byte)(sample & 0xFF);
                    result[i + 1] = (byte)((sample >> 8) & 0xFF);
                }
                return result;
            }
            // An odd length skips one pad byte: a 7-byte chunk advances 16 bytes.
            at += 8 + length + (length & 1); //chunks are word-aligned
        }
        return result;
    }

    private static bool Tag(byte[] bytes, int at, string tag) =>
        at + 4 <= bytes.Length && bytes[at] == tag[0] && bytes[at + 1] == tag[1] && bytes[at + 2] == tag[2] && bytes[at + 3] == tag[3];
}
