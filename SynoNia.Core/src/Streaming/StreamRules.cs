namespace SynoNia.Core.Streaming;

/// <summary>Frame rates and bitrates the encoders and the studio take.</summary>
public static class StreamRates
{
    /// <summary>The studio draws at 30 or 60 fps only, so those are the rates offered.</summary>
    public static IReadOnlyList<int> FrameRates { get; } = [30, 60];

    /// <summary>30 below 45 fps, 60 from there, as the studio rounds its canvas rate.</summary>
    public static int CleanFps(int fps) => fps >= 45 ? 60 : 30;

    /// <summary>A video bitrate held to 500–50000 kb/s.</summary>
    public static int Clean(int kbps) => Math.Clamp(kbps, 500, 50000);
}

/// <summary>Frame sizes: what the encoders take and what is sent from the studio's canvas.</summary>
public static class StreamSizes
{
    /// <summary>A typed size held to 640–5120 by 360–2160 and made even.</summary>
    public static (int Width, int Height) Clean(int width, int height)
        => (Math.Clamp(width, 640, 5120) & ~1, Math.Clamp(height, 360, 2160) & ~1);

    /// <summary>
    /// The size sent from a canvas of cw × ch for an output of width × height. The picture keeps
    /// the canvas's shape at the output's height; with <paramref name="fitInside"/> (H.264, whose
    /// levels cap the frame) it is also kept inside the output's width. Without a canvas the
    /// output size is sent.
    /// </summary>
    public static (int Width, int Height) Frame(int cw, int ch, int width, int height, bool fitInside)
    {
        if (cw <= 0 || ch <= 0) return (width, height);
        var aspect = (double)cw / ch;
        double w = height * aspect, h = height;
        if (fitInside && w > width) (w, h) = (width, width / aspect);
        return ((int)Math.Round(w) & ~1, (int)Math.Round(h) & ~1);
    }

    /// <summary>The shape in words people know, "16:9" or "21:9"; other shapes as the reduced ratio.</summary>
    public static string AspectOf(int width, int height)
    {
        if (width <= 0 || height <= 0) return "";
        var ratio = (double)width / height;
        foreach (var (name, value) in Known)
            if (Math.Abs(ratio - value) < 0.03) return name;
        int a = width, b = height;
        while (b != 0) (a, b) = (b, a % b);
        return $"{width / a}:{height / a}";
    }

    private static readonly (string, double)[] Known =
        [("16:9", 16 / 9d), ("16:10", 1.6), ("4:3", 4 / 3d), ("21:9", 2.37), ("32:9", 32 / 9d), ("9:16", 9 / 16d)];
}

/// <summary>What each destination takes: the codec, and advice on the output chosen for it.</summary>
public static class PlatformRules
{
    /// <summary>
    /// The codec sent: YouTube takes AV1 and HEVC from a graphics card when FFmpeg can make them;
    /// everything else (Twitch without Enhanced Broadcasting, the site, WebRTC rooms, other
    /// servers) gets H.264.
    /// </summary>
    public static StreamCodec Codec(Destination destination, StreamEncoder encoder, bool av1, bool hevc)
    {
        if (destination != Destination.YouTube || encoder == StreamEncoder.X264) return StreamCodec.H264;
        return av1 ? StreamCodec.Av1 : hevc ? StreamCodec.Hevc : StreamCodec.H264;
    }

    public static string CodecName(StreamCodec codec) => codec switch
    {
        StreamCodec.Hevc => "HEVC",
        StreamCodec.Av1 => "AV1",
        _ => "H.264",
    };

    /// <summary>
    /// Advice on an output for a destination, "" when there is nothing to say. The canvas size
    /// (0 × 0 without the studio) is compared with the output's shape.
    /// </summary>
    public static string Advice(Destination destination, StreamOutput output, bool isH264, int cw, int ch)
    {
        var advice = new List<string>();
        if (destination == Destination.Twitch && output.VideoKbps > 8000)
            advice.Add("Twitch takes at most about 8000 kb/s without Enhanced Broadcasting: more can be refused or stutter for viewers.");
        if (destination == Destination.Twitch && isH264 && output.Height > 1080)
            advice.Add("Twitch shows H.264 up to 1080p: pick 1080p, or switch on Enhanced Broadcasting.");
        // Bits per pixel: below about 0.04 (H.264) or 0.025 (HEVC, AV1) motion turns blocky.
        var bitsPerPixel = output.VideoKbps * 1000d / Math.Max(1, (double)output.Width * output.Height * output.Fps);
        if (bitsPerPixel < (isH264 ? 0.04 : 0.025))
            advice.Add($"{output.VideoKbps} kb/s is little for {output.Width}×{output.Height} at {output.Fps} fps: fast motion turns blocky. A smaller size or 30 fps looks better.");
        if (cw > 0 && ch > 0 && StreamSizes.AspectOf(cw, ch) != StreamSizes.AspectOf(output.Width, output.Height))
            advice.Add($"The studio canvas is {StreamSizes.AspectOf(cw, ch)} and this output {StreamSizes.AspectOf(output.Width, output.Height)}: the picture keeps the canvas's shape, so the size sent differs.");
        return string.Join(" ", advice);
    }
}

/// <summary>What to tell somebody whose stream failed.</summary>
public static class StreamAdvice
{
    public static string OnFailure(StreamEncoder encoder, bool wentLive, bool neverOpened, string? error)
    {
        var why = string.IsNullOrWhiteSpace(error) ? "" : $" ({error.Trim()})";
        if (neverOpened)
            return encoder switch
            {
                StreamEncoder.Nvenc => $"The NVIDIA encoder would not start{why}. Update the graphics driver, close other programs that record or stream, or pick the CPU encoder.",
                StreamEncoder.Amf => $"The AMD encoder would not start{why}. Update the graphics driver, or pick the CPU encoder.",
                _ => $"The x264 encoder would not start{why}. Try another preset or fewer CPUs.",
            };
        return wentLive
            ? $"The stream broke off{why}. Check your connection and go live again."
            : $"Could not connect to the stream server{why}. Check the address, the key and your connection.";
    }
}
