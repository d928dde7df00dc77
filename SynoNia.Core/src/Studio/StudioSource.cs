using System.Globalization;

namespace SynoNia.Core.Studio;

/// <summary>
/// What a source shows, in this order: Game and Display stand lowest, and
/// <c>kind &lt;= SourceKind.Display</c> means the source fills the canvas.
/// </summary>
public enum SourceKind
{
    Game,
    Display,
    Window,
    Image,
    Text,
    Webcam,
    Video,
    /// <summary>A web page, also the built-in alerts and chat overlays (setting "builtIn").</summary>
    Browser,
}

/// <summary>
/// A source: something the engine captures, loads or draws, shown by the layers that name it.
/// Its kind-specific settings are strings by key.
/// </summary>
public sealed class StudioSource
{
    public string Id { get; set; } = "";
    public SourceKind Kind { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The user renamed it, so the name no longer follows the file, text or camera.</summary>
    public bool NamedByUser { get; set; }
    public Dictionary<string, string> Settings { get; set; } = new();

    /// <summary>The setting under this key, or the fallback when there is none.</summary>
    public string Get(string key, string fallback = "") =>
        Settings.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>The setting read as a whole number, or the fallback when it is missing or no number.</summary>
    public int GetInt(string key, int fallback) =>
        int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    internal bool GetBool(string key, bool fallback) =>
        bool.TryParse(Get(key), out var value) ? value : fallback;

    internal void Set(string key, bool value) => Settings[key] = value ? "true" : "false";

    internal void Set(string key, int value) => Settings[key] = value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>What a video source does when the file ends (and does not loop).</summary>
public enum VideoEnd { Keep, Hide, Scene }

/// <summary>
/// A video source's settings, read from and written to its settings dictionary.
/// EndSceneId is only meaningful when End is Scene.
/// </summary>
public sealed record VideoSettings(string Path, bool Loop, bool Restart, VideoEnd End, string EndSceneId)
{
    /// <summary>A missing loop or restart setting reads as on, the way a new video starts.</summary>
    public static VideoSettings From(StudioSource src) => new(
        src.Get("path"),
        src.GetBool("loop", true),
        src.GetBool("restart", true),
        Enum.TryParse<VideoEnd>(src.Get("end"), ignoreCase: true, out var end) ? end : VideoEnd.Keep,
        src.Get("endScene"));

    public void WriteTo(StudioSource src)
    {
        src.Settings["path"] = Path;
        src.Set("loop", Loop);
        src.Set("restart", Restart);
        src.Settings["end"] = End.ToString().ToLowerInvariant();
        src.Settings["endScene"] = EndSceneId;
    }

    /// <summary>
    /// The scene to put on air when this video source ends: its end scene, when the video is
    /// set to go to one, that scene still exists, is not already on air, and the scene on air
    /// shows the video. Null otherwise.
    /// </summary>
    public static string? SceneAfterEnd(StudioCollection c, string sourceId)
    {
        if (c.Source(sourceId) is not { Kind: SourceKind.Video } src) return null;
        var v = From(src);
        if (v.End != VideoEnd.Scene || v.EndSceneId.Length == 0 || v.EndSceneId == c.ProgramSceneId) return null;
        if (c.ProgramScene?.Items.Any(i => i.SourceId == sourceId) != true) return null;
        return c.Scenes.Any(s => s.Id == v.EndSceneId) ? v.EndSceneId : null;
    }
}

/// <summary>
/// The built-in alerts overlay: which channel events it shows, for how long, and the picture
/// and sound it plays (file names in the studio's media folder; empty for none).
/// </summary>
public sealed record AlertSettings(bool Follows, bool Subs, bool Gifts, bool Cheers, bool Raids,
    int Seconds, string Image, string Sound, int Volume)
{
    /// <summary>Every event on, 6 seconds, no picture or sound, volume 80.</summary>
    public static AlertSettings From(StudioSource src) => new(
        src.GetBool("follows", true),
        src.GetBool("subs", true),
        src.GetBool("gifts", true),
        src.GetBool("cheers", true),
        src.GetBool("raids", true),
        Math.Clamp(src.GetInt("seconds", 6), 2, 30),
        src.Get("image"),
        src.Get("sound"),
        Math.Clamp(src.GetInt("volume", 80), 0, 100));

    public void WriteTo(StudioSource src)
    {
        src.Set("follows", Follows);
        src.Set("subs", Subs);
        src.Set("gifts", Gifts);
        src.Set("cheers", Cheers);
        src.Set("raids", Raids);
        src.Set("seconds", Math.Clamp(Seconds, 2, 30));
        src.Settings["image"] = Image;
        src.Settings["sound"] = Sound;
        src.Set("volume", Math.Clamp(Volume, 0, 100));
    }
}

/// <summary>
/// The built-in chat overlay: text size, how many messages stay on screen, after how many
/// seconds a message fades (0 = never), and whether badges show.
/// </summary>
public sealed record ChatSettings(int FontSize, int MaxMessages, int FadeSeconds, bool Badges)
{
    public static ChatSettings From(StudioSource src) => new(
        Math.Clamp(src.GetInt("fontSize", 24), 10, 96),
        Math.Clamp(src.GetInt("maxMessages", 12), 1, 50),
        Math.Clamp(src.GetInt("fadeSeconds", 0), 0, 600),
        src.GetBool("badges", true));

    public void WriteTo(StudioSource src)
    {
        src.Set("fontSize", Math.Clamp(FontSize, 10, 96));
        src.Set("maxMessages", Math.Clamp(MaxMessages, 1, 50));
        src.Set("fadeSeconds", Math.Clamp(FadeSeconds, 0, 600));
        src.Set("badges", Badges);
    }
}
