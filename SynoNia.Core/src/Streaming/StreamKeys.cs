namespace SynoNia.Core.Streaming;

/// <summary>YouTube's stream key and RTMP address.</summary>
public static class YouTubeKey
{
    public const string DefaultUrl = "rtmp://a.rtmp.youtube.com/live2";

    /// <summary>The key as pasted, without blanks; a pasted full address gives its last part.</summary>
    public static string Clean(string pasted)
    {
        var key = string.Concat((pasted ?? "").Where(c => !char.IsWhiteSpace(c)));
        return key.Contains("://") ? key.TrimEnd('/').Split('/')[^1] : key;
    }

    /// <summary>The address the profile names when it is an RTMP(S) one, else YouTube's own.</summary>
    public static string Url(string profileUrl) => CustomServer.CleanUrl(profileUrl) ?? DefaultUrl;
}

/// <summary>A server of your own: its address, stream key and name.</summary>
public static class CustomServer
{
    /// <summary>The trimmed address when it is rtmp:// or rtmps://, otherwise null.</summary>
    public static string? CleanUrl(string url)
    {
        var u = (url ?? "").Trim();
        return Uri.TryCreate(u, UriKind.Absolute, out var uri) && uri.Scheme is "rtmp" or "rtmps" && uri.Host.Length > 0
            ? u : null;
    }

    public static string CleanKey(string pasted) => string.Concat((pasted ?? "").Where(c => !char.IsWhiteSpace(c)));

    /// <summary>The given name, else the server's host, else "Custom server".</summary>
    public static string Name(string name, string url) => name.Trim().Length > 0 ? name.Trim()
        : CleanUrl(url) is { } u ? new Uri(u).Host : "Custom server";
}
