using System.Text.Json.Serialization;

namespace SynoNia.Core.Talkie;

/// <summary>
/// One message the Talkie page posted to the app. Type says which; the other members are the
/// fields that type carries and keep their defaults otherwise. A record, so the same voice state
/// sent twice compares equal.
/// </summary>
public sealed record TalkiePageMessage
{
    public string Type { get; init; } = "";
    /// <summary>need-session: a new session rather than the cached one.</summary>
    public bool Fresh { get; init; }
    /// <summary>open-discord: the server to open, or "" for Discord's home.</summary>
    public string GuildId { get; init; } = "";
    /// <summary>sign-out ("switch"), status ("busy"), go-live ("start", "stop", else the form) and notify (its kind).</summary>
    public string Mode { get; init; } = "";
    public bool Unread { get; init; }
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    /// <summary>notify: whose Home a click opens.</summary>
    public int Peer { get; init; }
    public bool Quiet { get; init; }
    /// <summary>go-live: the chosen capture option's id.</summary>
    public string Capture { get; init; } = "";
    /// <summary>copy: the text for the clipboard.</summary>
    [JsonPropertyName("text")]
    public string? CopyText { get; init; }
    /// <summary>voice: whether this PC is connected to a voice room, which one, on which server and channel.</summary>
    public bool Connected { get; init; }
    public string Room { get; init; } = "";
    public string Server { get; init; } = "";
    public int ChannelId { get; init; }
    public bool Muted { get; init; }
    public bool Deaf { get; init; }
}
