/*
 * Tests the Talkie bridge. TalkieMessages turns JSON posted from the page into typed messages.
 * TalkieOrigin decides which addresses count as the Talkie page and may use the microphone.
 * TalkieApi talks to the local site with a session opened from a stream key. The parsing cases
 * pair each known message type with bad inputs that must give null, and the API test runs in
 * order: log in through StrmApi, open a session, start and mark a voice-room stream, list it, then
 * meet a refusal.
 */
using SynoNia.Core.Notifications;
using SynoNia.Core.Streaming;
using SynoNia.Core.Talkie;

namespace SynoNia.Tests;

public class TalkieTests
{
    [Theory]
    [InlineData("""{"type":"need-session","fresh":true}""", "need-session")]
    [InlineData("""{"type":"ready"}""", "ready")]
    [InlineData("""{"type":"open-discord","guildId":"81384788765712384"}""", "open-discord")]
    [InlineData("""{"type":"show-talkie"}""", "show-talkie")]
    [InlineData("""{"type":"sign-out","mode":"switch"}""", "sign-out")]
    [InlineData("""{"type":"status","mode":"busy"}""", "status")]
    [InlineData("""{"type":"unread","unread":true}""", "unread")]
    [InlineData("""{"type":"voice","connected":true,"room":"Lobby","channelId":7,"muted":true}""", "voice")]
    [InlineData("""{"type":"notify","title":"Ana","body":"hi","peer":4,"quiet":true,"mode":"call"}""", "notify")]
    [InlineData("""{"type":"go-live-options"}""", "go-live-options")]
    [InlineData("""{"type":"go-live","mode":"start","capture":"game"}""", "go-live")]
    [InlineData("""{"type":"copy","text":"invite"}""", "copy")]
    [InlineData("""{"type":"launch-missiles"}""", null)]
    [InlineData("""{"title":"no type"}""", null)]
    [InlineData("""{"type":"notify","title":null}""", null)]
    [InlineData("""{"type":"ready" """, null)]
    [InlineData("""["ready"]""", null)]
    [InlineData("null", null)]
    public void FromPage_reads_each_known_type_and_refuses_the_rest(string json, string? type) =>
        Assert.Equal(type, TalkieMessages.FromPage(json)?.Type);

    [Fact]
    public void FromPage_carries_the_fields_and_equal_voice_states_compare_equal()
    {
        var voice = TalkieMessages.FromPage("""{"type":"voice","connected":true,"room":"Lobby","server":"Friends","channelId":7,"deaf":true}""")!;
        // TalkiePageMessage compares by value, and fields absent from the JSON keep their
        // defaults.
        Assert.Equal(new TalkiePageMessage { Type = "voice", Connected = true, Room = "Lobby", Server = "Friends", ChannelId = 7, Deaf = true }, voice);

        var notify = TalkieMessages.FromPage("""{"type":"notify","title":"Ana","peer":4,"mode":"call"}""")!;
        Assert.Equal(4, notify.Peer);
        // A notify with mode call maps to NoticeKind.Call.
        Assert.Equal(NoticeKind.Call, TalkieMessages.NoticeKindOf(notify));
        Assert.Equal("invite", TalkieMessages.FromPage("""{"type":"copy","text":"invite"}""")!.CopyText);
    }

    [Theory]
    [InlineData("https://hq.example/talkie/", true)]
    [InlineData("https://hq.example/talkie/#room/4", true)]
    [InlineData("https://HQ.example/talkie/home", true)]
    [InlineData("https://hq.example/", false)]
    [InlineData("https://hq.example/talkies", false)]
    [InlineData("http://hq.example/talkie/", false)]
    [InlineData("https://hq.example:444/talkie/", false)]
    [InlineData("https://hq.example.net/talkie/", false)]
    [InlineData(null, false)]
    public void Only_the_talkie_page_is_the_talkie_page(string? uri, bool expected) =>
        Assert.Equal(expected, TalkieOrigin.IsTalkiePage(uri));

    [Theory]
    [InlineData("https://hq.example", "https://hq.example/talkie/", true)]
    [InlineData("https://hq.example/talkie/", "https://hq.example/talkie/", true)]
    [InlineData("https://other.example", "https://hq.example/talkie/", false)]
    [InlineData("https://hq.example", "https://hq.example/account/", false)]
    public void Microphone_only_for_the_talkie_origin_on_the_talkie_page(string request, string page, bool expected) =>
        Assert.Equal(expected, TalkieOrigin.MayUseMicrophone(request, page));

    [Fact]
    public async Task Api_gets_a_session_for_the_key_streams_into_a_voice_room_and_throws_the_status_of_a_refusal()
    {
        await using var site = await SiteStandIn.StartAsync();
        using var http = new HttpClient();
        // TalkieApi needs the stream key from a StrmApi login first.
        var key = (await new StrmApi(http, site.Urls.Single()).LoginAsync("ann", "pw")).StreamKey;
        var api = new TalkieApi(http, site.Urls.Single());

        var session = await api.SessionAsync(key);
        Assert.Equal(new TalkieUser(1, "ann", "ann"), session.User);
        // A new session counts as fresh at the current time.
        Assert.True(session.IsFresh(DateTimeOffset.UtcNow));
        Assert.Equal(IngestProtocol.Whip, (await api.StreamStartAsync(session.Token, 7)).Protocol);
        await api.StreamStateAsync(session.Token, 7, live: true);
        // Once marked live, room 7 appears in the listing as voice-7.
        Assert.Equal([new LiveChannel("voice-7", "ann", true, false)], await api.LiveAsync(session.Token));

        // An unknown token is refused with 401, and the exception message is the site's text as
        // is.
        var refused = await Assert.ThrowsAsync<StrmApiException>(() => api.UnreadAsync("stale"));
        Assert.Equal(401, refused.Status);
        Assert.Equal("session expired", refused.Message);
    }
}
