namespace SynoNia.Core.Discord;

/// <summary>
/// What the permission window got back from Discord: a token and when it runs out, or the error
/// Discord named instead (then the token is empty).
/// </summary>
public sealed record DiscordAuth(string AccessToken, DateTimeOffset ExpiresAt, string? Error);

/// <summary>Which addresses belong to Discord, and the addresses the app builds for it.</summary>
public static class DiscordLinks
{
    /// <summary>
    /// Where Discord sends the answer to a permission request. The window takes the answer from
    /// the navigation and cancels it, so this address is never loaded.
    /// </summary>
    public const string RedirectUri = "https://hq.example/discord/connected";

    /// <summary>An https page on discord.com itself, on its standard port.</summary>
    public static bool StaysInside(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && IsDiscord(u);

    /// <summary>
    /// Discord's origin, given as an origin ("https://discord.com") or as a full address on it;
    /// only it may have the microphone, camera, notifications and screen capture.
    /// </summary>
    public static bool MayUseDevice(string? originOrUrl) => StaysInside(originOrUrl);

    private static bool IsDiscord(Uri u) =>
        u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort
        && u.Host.Equals("discord.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>Discord's permission page asking for the list of servers, answered with a token (implicit grant).</summary>
    public static string AuthorizeUrl(string clientId, string state) =>
        "https://discord.com/oauth2/authorize?client_id=" + Uri.EscapeDataString(clientId) +
        "&response_type=token&scope=guilds&state=" + Uri.EscapeDataString(state) +
        "&redirect_uri=" + Uri.EscapeDataString(RedirectUri);

    /// <summary>
    /// The answer carried by the redirect, or null when the address is not the redirect or its
    /// state is not the one this request sent. Discord puts the token in the fragment; an error
    /// may come in the fragment or the query.
    /// </summary>
    public static DiscordAuth? FromRedirect(string? uri, string state)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)
            || !u.GetLeftPart(UriPartial.Path).Equals(RedirectUri, StringComparison.OrdinalIgnoreCase))
            return null;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in (u.Query.TrimStart('?') + "&" + u.Fragment.TrimStart('#')).Split('&'))
        {
            var i = part.IndexOf('=');
            if (i > 0) fields[Uri.UnescapeDataString(part[..i])] = Uri.UnescapeDataString(part[(i + 1)..].Replace('+', ' '));
        }
        if (state.Length == 0 || fields.GetValueOrDefault("state") != state) return null;
        if (fields.TryGetValue("error", out var error)) return new DiscordAuth("", default, error);
        if (!fields.TryGetValue("access_token", out var token) || token.Length == 0) return null;
        long.TryParse(fields.GetValueOrDefault("expires_in"), out var seconds);
        return new DiscordAuth(token, DateTimeOffset.UtcNow.AddSeconds(seconds), null);
    }

    /// <summary>A Discord id (a snowflake): digits only, 15 to 20 of them.</summary>
    public static bool IsGuildId(string? id) =>
        id is { Length: >= 15 and <= 20 } && id.All(char.IsAsciiDigit);

    /// <summary>The page of one server in Discord's web app.</summary>
    public static string ChannelsUrl(string guildId) =>
        "https://discord.com/channels/" + Uri.EscapeDataString(guildId);
}
