using System.Text.Json;
using SynoNia.Core.Discord;
using SynoNia.Core.Notifications;

namespace SynoNia.Core.Talkie;

/// <summary>
/// The messages between the app and the Talkie page: JSON objects with a "type" and
/// camel-case fields, the same both ways.
/// </summary>
public static class TalkieMessages
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // A null where the page must send text makes the message unreadable instead of a null later.
        RespectNullableAnnotations = true,
    };

    /// <summary>The types the page sends.</summary>
    private static readonly HashSet<string> FromPageTypes =
    [
        "need-session", "ready", "open-discord", "show-talkie", "sign-out", "status", "unread",
        "voice", "notify", "go-live-options", "go-live", "copy",
    ];

    private static string Write(object message) => JsonSerializer.Serialize(message, Json);

    public static string DiscordServers(IReadOnlyList<DiscordGuild> servers) => Write(new
    {
        type = "discord-servers",
        servers = servers.Select(g => new { id = g.Id, name = g.Name, icon = g.Icon }),
    });

    /// <summary>Whether the page sits as a sidebar beside another page.</summary>
    public static string Layout(bool sidebar) => Write(new { type = "layout", sidebar });

    /// <summary>An invite code to join.</summary>
    public static string Join(string code) => Write(new { type = "join", code });

    /// <summary>A voice command from a hotkey ("mute", "deafen").</summary>
    public static string VoiceCommand(string command) => Write(new { type = "voice-command", command });

    /// <summary>Opens one person's Home.</summary>
    public static string OpenHome(int peer) => Write(new { type = "open-home", peer });

    /// <summary>The game running now, or "" for none.</summary>
    public static string Status(string game) => Write(new { type = "status", game });

    public static string SignedOut() => Write(new { type = "signed-out" });

    public static string Session(TalkieSession session) => Write(new
    {
        type = "session",
        token = session.Token,
        expiresAt = session.ExpiresAt,
        user = new { id = session.User.Id, username = session.User.Username, displayName = session.User.DisplayName },
    });

    /// <summary>Why no session came.</summary>
    public static string Error(string message) => Write(new { type = "error", message });

    /// <summary>The answer to "go-live-options": what can be captured, what is picked, and whether going live can start now.</summary>
    public static string GoLiveOptions(IReadOnlyList<CaptureOption> options, string preselect, bool busy, bool ok, string wrong,
        bool hasGame, bool signedIn) => Write(new
    {
        type = "go-live-options",
        options = options.Select(o => new { id = o.Id, label = o.Label, group = o.Group }),
        preselect,
        busy,
        ok,
        wrong,
        hasGame,
        signedIn,
    });

    /// <summary>A message from the page, or null for text that is not a JSON object of a known type.</summary>
    public static TalkiePageMessage? FromPage(string json)
    {
        try
        {
            var message = JsonSerializer.Deserialize<TalkiePageMessage>(json, Json);
            return message is not null && FromPageTypes.Contains(message.Type) ? message : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The notice kind a "notify" message names in its mode: "call", "message" or "mention", "info"; else Generic.</summary>
    public static NoticeKind NoticeKindOf(TalkiePageMessage message) => message.Mode switch
    {
        "call" => NoticeKind.Call,
        "message" or "mention" => NoticeKind.Message,
        "info" => NoticeKind.Info,
        _ => NoticeKind.Generic,
    };

    /// <summary>The banner line for the voice room this PC is in, e.g. <c>In voice room "Lobby" · Friends</c>.</summary>
    public static string Banner(TalkiePageMessage voice) =>
        $"In voice room \"{voice.Room}\"" + (voice.Server.Length > 0 ? " · " + voice.Server : "");
}
