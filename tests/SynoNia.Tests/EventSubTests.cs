/*
 * Tests EventSubParser and EventSubSubscriptions. Frames built by Frame are parsed into records,
 * and the records' ToString text is compared, so renaming or reordering record members changes
 * these expectations. Notifications map by subscription type to event records, and the
 * subscription list and request body are checked against the JSON they produce.
 */
using System.Text.Json.Nodes;
using Xunit;
using SynoNia.Core.Streaming;

namespace SynoNia.Tests;

public class EventSubTests
{
    /// <summary>
    /// Wraps a payload in the metadata an EventSub frame carries, with the subscription type
    /// defaulting to channel.follow.
    /// </summary>
    static string Frame(string type, string payload, string sub = "channel.follow") =>
        $$"""{"metadata":{"message_type":"{{type}}","subscription_type":"{{sub}}"},"payload":{{payload}}}""";

    /// <summary>
    /// A keepalive of 3000000000, past the int range, falls back to 10 seconds. A welcome without a
    /// session is Unknown, and a revocation without a status keeps an empty Status.
    /// </summary>
    [Theory]
    [InlineData("session_welcome", """{"session":{"id":"s1","keepalive_timeout_seconds":30}}""", "Welcome { SessionId = s1, KeepaliveSeconds = 30 }")]
    [InlineData("session_welcome", """{"session":{"id":"s1","keepalive_timeout_seconds":3000000000}}""", "Welcome { SessionId = s1, KeepaliveSeconds = 10 }")]
    [InlineData("session_welcome", "{}", "Unknown { }")]
    [InlineData("session_keepalive", "{}", "Keepalive { }")]
    [InlineData("session_reconnect", """{"session":{"reconnect_url":"wss://r"}}""", "Reconnect { Url = wss://r }")]
    [InlineData("revocation", """{"subscription":{"status":"authorization_revoked"}}""", "Revocation { Type = channel.follow, Status = authorization_revoked }")]
    [InlineData("revocation", "{}", "Revocation { Type = channel.follow, Status =  }")]
    [InlineData("mystery", "{}", "Unknown { }")]
    public void Parse_decodes_each_message_type(string type, string payload, string expected) =>
        Assert.Equal(expected, EventSubParser.Parse(Frame(type, payload)).ToString());

    /// <summary>
    /// Text that is not JSON, or a frame with no metadata, gives Unknown rather than throwing.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{"payload":{}}""")]
    public void Parse_gives_Unknown_for_a_broken_frame(string json) =>
        Assert.IsType<Unknown>(EventSubParser.Parse(json));

    /// <summary>
    /// Anonymous gifts and gifts with an empty name show as Anonymous, and a missing total counts
    /// as 1. A cheer's is_anonymous given as the string true keeps the name, and bits of 1.5 read
    /// as 0. An empty follower name stays empty, and an unmapped type such as channel.ban keeps its
    /// Type with a null Event.
    /// </summary>
    [Theory]
    [InlineData("channel.subscription.gift", """{"user_name":"bob","is_anonymous":true,"tier":"1000"}""", "GiftEvent { User = Anonymous, Amount = 1, Tier = 1000 }")]
    [InlineData("channel.subscription.gift", """{"user_name":"","total":5,"tier":"2000"}""", "GiftEvent { User = Anonymous, Amount = 5, Tier = 2000 }")]
    [InlineData("channel.cheer", """{"user_name":"amy","is_anonymous":"true","bits":1.5,"message":"hi"}""", "CheerEvent { User = amy, Bits = 0, Message = hi }")]
    [InlineData("channel.follow", """{"user_name":""}""", "FollowEvent { User =  }")]
    [InlineData("channel.subscription.message", """{"user_name":"cy","cumulative_months":7,"message":{"text":"yo"}}""", "ResubEvent { User = cy, Months = 7, Message = yo }")]
    [InlineData("channel.raid", """{"from_broadcaster_user_name":"r","viewers":42}""", "RaidEvent { FromUser = r, Viewers = 42 }")]
    [InlineData("channel.ban", "{}", null)]
    public void Parse_maps_a_notification_to_its_event(string sub, string ev, string? expected)
    {
        var n = Assert.IsType<Notification>(EventSubParser.Parse(Frame("notification", $$"""{"event":{{ev}}}""", sub)));
        Assert.Equal(sub, n.Type);
        Assert.Equal(expected, n.Event?.ToString());
    }

    [Fact]
    public void Parse_reads_chat_badges_and_emote_fragments()
    {
        const string ev = """
            {"message_id":"m1","chatter_user_name":"u","badges":[{"set_id":"subscriber","id":"12"},{"set_id":"vip"}],
             "message":{"text":"hi Kappa x","fragments":[{"type":"text","text":"hi "},
               {"type":"emote","text":"Kappa","emote":{"id":"25"}},{"type":"emote","text":"x","emote":{"id":""}}]}}
            """;
        var chat = (ChatEvent)((Notification)EventSubParser.Parse(Frame("notification", $$"""{"event":{{ev}}}""", "channel.chat.message"))).Event;
        // Badges join set_id and id with a slash, which is left trailing when id is missing. An
        // emote fragment with an empty id becomes a plain part.
        Assert.Equal(["subscriber/12", "vip/"], chat.Badges);
        Assert.Equal([new ChatPart("hi ", null), new ChatPart("Kappa", "25"), new ChatPart("x", null)], chat.Parts);

        // Without fragments the whole text becomes one plain part, and without badges the list is
        // empty.
        var plain = (ChatEvent)((Notification)EventSubParser.Parse(Frame("notification", """{"event":{"message":{"text":"plain"}}}""", "channel.chat.message"))).Event;
        Assert.Empty(plain.Badges);
        Assert.Equal([new ChatPart("plain", null)], plain.Parts);
    }

    [Fact]
    public void Subscriptions_list_alerts_then_chat_with_their_conditions()
    {
        // With both on, six alert subscriptions come first and four chat ones follow. Follow is
        // version 2 and needs the moderator id, raid is keyed on to_broadcaster_user_id, and every
        // chat subscription adds user_id.
        var all = EventSubSubscriptions.For("42", alerts: true, chat: true);
        Assert.Equal(10, all.Count);
        Assert.Equal(("channel.follow", "2", """{"broadcaster_user_id":"42","moderator_user_id":"42"}"""), all[0]);
        Assert.Equal(("channel.raid", "1", """{"to_broadcaster_user_id":"42"}"""), all[5]);
        Assert.All(all.Skip(6), s => Assert.Equal("""{"broadcaster_user_id":"42","user_id":"42"}""", s.Condition));
        // Alerts alone are exactly the first six, and with both off the list is empty.
        Assert.Equal(all.Take(6), EventSubSubscriptions.For("42", true, false));
        Assert.Empty(EventSubSubscriptions.For("42", false, false));
    }

    [Fact]
    public void Body_nests_the_condition_and_binds_the_session()
    {
        // The condition text becomes a nested object, and the transport is a websocket bound to
        // the session id.
        var body = JsonNode.Parse(EventSubSubscriptions.Body("channel.cheer", "1", """{"broadcaster_user_id":"42"}""", "sess"))!;
        Assert.Equal("42", (string?)body["condition"]!["broadcaster_user_id"]);
        Assert.Equal("websocket", (string?)body["transport"]!["method"]);
        Assert.Equal("sess", (string?)body["transport"]!["session_id"]);
    }
}
