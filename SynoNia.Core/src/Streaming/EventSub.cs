using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SynoNia.Core.Streaming;

/// <summary>
/// The information each event kind carries. For anonymous gifts and cheers
/// the parser puts "Anonymous" in place of the user name. The "kind" property names the event
/// in JSON, so an event reaches the studio's overlays with its fields.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(FollowEvent), "follow")]
[JsonDerivedType(typeof(SubEvent), "sub")]
[JsonDerivedType(typeof(GiftEvent), "gift")]
[JsonDerivedType(typeof(ResubEvent), "resub")]
[JsonDerivedType(typeof(CheerEvent), "cheer")]
[JsonDerivedType(typeof(RaidEvent), "raid")]
[JsonDerivedType(typeof(ChatEvent), "chat")]
[JsonDerivedType(typeof(ChatDeleteEvent), "chatDelete")]
[JsonDerivedType(typeof(ChatClearEvent), "chatClear")]
[JsonDerivedType(typeof(ChatClearUserEvent), "chatClearUser")]
public abstract record TwitchEvent;

public sealed record FollowEvent(string User) : TwitchEvent;

public sealed record SubEvent(string User, string Tier, bool IsGiftDelivery)
    : TwitchEvent;

public sealed record GiftEvent(string User, int Amount, string Tier) : TwitchEvent;

public sealed record ResubEvent(string User, int Months, string Message)
    : TwitchEvent;

public sealed record CheerEvent(string User, int Bits, string Message) : TwitchEvent;

public sealed record RaidEvent(string FromUser, int Viewers) : TwitchEvent;

/// <summary>
/// A chat message as Twitch delivers it: fragments that are either text or an
/// emote reference, with the emote's CDN id so the gallery can show the real
/// thing.
/// </summary>
public sealed record ChatEvent(
    string MessageId, string User, string Color,
    IReadOnlyList<string> Badges, IReadOnlyList<ChatPart> Parts) : TwitchEvent;

public sealed record ChatPart(string Text, string? EmoteId);
public sealed record ChatDeleteEvent(string MessageId) : TwitchEvent;
public sealed record ChatClearEvent : TwitchEvent;
public sealed record ChatClearUserEvent(string User) : TwitchEvent;

/// <summary>
/// A decoded EventSub frame. A notification carries one of the information
/// types above together with its subscription type.
/// </summary>
public abstract record EventSubMessage;

public sealed record Welcome(string SessionId, int KeepaliveSeconds) : EventSubMessage;

/// <summary>
/// Nothing in a keepalive but the fact of it.
/// </summary>
public sealed record Keepalive : EventSubMessage;

public sealed record Reconnect(string Url) : EventSubMessage;

public sealed record Notification(TwitchEvent Event, string Type) : EventSubMessage;

public sealed record Revocation(string Type, string Status) : EventSubMessage;

public sealed record Unknown : EventSubMessage;

/// <summary>
/// Decodes one EventSub frame into a typed message, switching on the
/// metadata's message type.
///
/// Anything that does not decode to a shape we know comes back Unknown rather
/// than throwing, because the socket stays open either way and an exception
/// here would read as a lost connection when there is nothing wrong with it.
/// </summary>
public static class EventSubParser
{
    public static EventSubMessage Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A frame without metadata throws KeyNotFoundException here, and that also comes back
            // as Unknown.
            var meta = root.GetProperty("metadata");
            var kind = Str(meta, "message_type");
            // A missing payload leaves a default element, so Str and Int fall back to their
            // defaults, and GetProperty on it throws InvalidOperationException, which the catch
            // turns into Unknown.
            var payload = root.TryGetProperty("payload", out var p) ? p : default;

            switch (kind)
            {
                case "session_welcome":
                {
                    var session = payload.GetProperty("session");
                    // A keepalive timeout that is missing, not a number, or outside Int32 comes
                    // back as 10.
                    return new Welcome(Str(session, "id"),
                        Int(session, "keepalive_timeout_seconds", 10));
                }

                case "session_keepalive":
                    return new Keepalive();

                case "session_reconnect":
                {
                    var session = payload.GetProperty("session");
                    return new Reconnect(Str(session, "reconnect_url"));
                }

                case "revocation":
                {
                    var type = Str(meta, "subscription_type");
                    // The status is empty when the payload has no subscription object.
                    var status = payload.TryGetProperty("subscription", out var sub)
                        ? Str(sub, "status")
                        : "";
                    return new Revocation(type, status);
                }

                case "notification":
                {
                    var type = Str(meta, "subscription_type");
                    // Event is null when the payload has no event or the type is not one Event
                    // maps, so a Notification can carry a null Event alongside its Type.
                    var ev = payload.TryGetProperty("event", out var e) ? Event(type, e) : null;
                    return new Notification(ev!, type);
                }

                default:
                    return new Unknown();
            }
        }
        catch (Exception ex) when (ex is JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            return new Unknown();
        }
    }

    /// <summary>One event's type decoded into the information it
    /// carries; null for a type we are not subscribed to.</summary>
    static TwitchEvent? Event(string type, JsonElement e)
    {
        // Anonymous gifts withhold the gifter, and a withheld name is a blank
        // rather than absent, so the substitution has to catch both.
        string Name(string field) => Bool(e, "is_anonymous") || Str(e, field).Length == 0
            ? "Anonymous" : Str(e, field);

        // Only gift and cheer use Name; the other kinds keep a blank user name as blank.
        return type switch
        {
            "channel.follow"
                => new FollowEvent(Str(e, "user_name")),

            "channel.subscribe"
                => new SubEvent(Str(e, "user_name"), Str(e, "tier"),
                                Bool(e, "is_gift")),

            "channel.subscription.gift"
                => new GiftEvent(Name("user_name"), Int(e, "total", 1),
                                 Str(e, "tier")),

            "channel.subscription.message"
                => new ResubEvent(Str(e, "user_name"),
                                  Int(e, "cumulative_months", 1),
                                  e.TryGetProperty("message", out var m)
                                  && m.ValueKind == JsonValueKind.Object
                                      ? Str(m, "text") : ""),

            "channel.cheer"
                => new CheerEvent(Name("user_name"), Int(e, "bits", 0),
                                  Str(e, "message")),

            "channel.raid"
                => new RaidEvent(Str(e, "from_broadcaster_user_name"),
                                 Int(e, "viewers", 0)),

            "channel.chat.message"
                => Chat(e),

            "channel.chat.message_delete"
                => new ChatDeleteEvent(Str(e, "message_id")),

            "channel.chat.clear"
                => new ChatClearEvent(),

            "channel.chat.clear_user_messages"
                => new ChatClearUserEvent(Str(e, "target_user_login")),

            _ => null
        };
    }

    /// <summary>Badges as "set/id" strings and the message's fragments with
    /// the emote's CDN id, which is what lets the gallery show the real
    /// emote rather than the name typed around it.</summary>
    static ChatEvent Chat(JsonElement e)
    {
        // Each badge becomes "set_id/id", for example set_id "subscriber" and id "12" give
        // "subscriber/12". A missing field leaves its side blank.
        var badges = new List<string>();
        if (e.TryGetProperty("badges", out var bs) && bs.ValueKind == JsonValueKind.Array)
            foreach (var b in bs.EnumerateArray())
                badges.Add(Str(b, "set_id") + "/" + Str(b, "id"));

        var parts = new List<ChatPart>();
        if (e.TryGetProperty("message", out var msg)
         && msg.ValueKind == JsonValueKind.Object)
        {
            if (msg.TryGetProperty("fragments", out var frags)
             && frags.ValueKind == JsonValueKind.Array)
            {
                foreach (var f in frags.EnumerateArray())
                {
                    // Only a fragment typed "emote" that has an emote object gets an id. An empty
                    // id is stored as null, so that fragment renders as plain text.
                    var emote = Str(f, "type") == "emote"
                             && f.TryGetProperty("emote", out var em)
                             && em.ValueKind == JsonValueKind.Object
                        ? Str(em, "id") : null;
                    parts.Add(new ChatPart(Str(f, "text"),
                        string.IsNullOrEmpty(emote) ? null : emote));
                }
            }
            else parts.Add(new ChatPart(Str(msg, "text"), null));
        }

        // Badges and parts are empty lists, never null, when the message lacks them.
        return new ChatEvent(Str(e, "message_id"), Str(e, "chatter_user_name"),
            Str(e, "color"), badges, parts);
    }

    /// <summary>
    /// Never null: a missing property, a non-string value or a non-object element all give "".
    /// </summary>
    static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// A value that is not an Int32, such as 1.5 or 3000000000, gives the fallback. So a gift with
    /// no usable total counts as 1, and a cheer with no usable bits counts as 0.
    /// </summary>
    static int Int(JsonElement e, string name, int fallback)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n
            : fallback;

    /// <summary>
    /// Only the JSON literal true counts, so the string "true" reads as false.
    /// </summary>
    static bool Bool(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.True;
}

/// <summary>
/// What is subscribed to. Every subscription names the broadcaster's user id.
/// </summary>
public static class EventSubSubscriptions
{
    /// <summary>
    /// One subscription per event kind, as (type, version, condition) -- what
    /// the create request needs.
    /// </summary>
    public static IReadOnlyList<(string Type, string Version, string Condition)>
        For(string userId, bool alerts, bool chat)
    {
        // Alert subscriptions come before chat ones; with both flags false the list is empty.
        var list = new List<(string, string, string)>();
        if (alerts)
        {
            // Follow version 2 names the broadcaster as its own moderator.
            // Raid is the "to" side, since the raiding channel is who is at
            // the door.
            list.Add(("channel.follow", "2", Cond(
                ("broadcaster_user_id", userId), ("moderator_user_id", userId))));
            // These four alert kinds need only the broadcaster id.
            foreach (var t in new[] { "channel.subscribe", "channel.subscription.gift",
                                      "channel.subscription.message", "channel.cheer" })
                list.Add((t, "1", Cond(("broadcaster_user_id", userId))));
            list.Add(("channel.raid", "1", Cond(("to_broadcaster_user_id", userId))));
        }
        if (chat)
        {
            // Delete and clear share the message subscription's condition.
            foreach (var t in new[] { "channel.chat.message", "channel.chat.message_delete",
                                      "channel.chat.clear", "channel.chat.clear_user_messages" })
                list.Add((t, "1", Cond(
                    ("broadcaster_user_id", userId), ("user_id", userId))));
        }
        return list;
    }

    /// <summary>
    /// Builds a flat object of string values, for example (("a","1"),("b","2")) gives
    /// {"a":"1","b":"2"}. JsonObject rejects a repeated key with an exception.
    /// </summary>
    internal static string Cond(params (string, string)[] kv)
        => new JsonObject(kv.Select(x => KeyValuePair.Create<string, JsonNode?>(
            x.Item1, System.Text.Json.Nodes.JsonValue.Create(x.Item2)))).ToJsonString();

    /// <summary>The create-subscription request body. The session id binds
    /// the subscription to this socket.</summary>
    public static string Body(string type, string version, string conditionJson, string sessionId)
        => new JsonObject
        {
            ["type"] = type,
            ["version"] = version,
            ["condition"] = JsonNode.Parse(conditionJson),
            ["transport"] = new JsonObject
            {
                ["method"] = "websocket",
                ["session_id"] = sessionId
            }
        }.ToJsonString();
}
