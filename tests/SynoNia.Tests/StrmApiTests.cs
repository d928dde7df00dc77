/*
 * Runs StrmApi over a real HttpClient against a local site started for each test. The first test
 * walks one session in order: two logins, a private start, a co-stream start aimed at the first
 * account, a live listing, a stop and a feedback post. The second test checks that a refused login
 * throws StrmApiException carrying the HTTP status and the site's own words.
 */
using SynoNia.Core.Streaming;

namespace SynoNia.Tests;

public class StrmApiTests
{
    [Fact]
    public async Task Sign_in_go_live_privately_take_a_co_stream_seat_stop_and_send_feedback()
    {
        await using var site = await SiteStandIn.StartAsync();
        using var http = new HttpClient();
        // The base address gets a trailing slash here but not in the second test, so both forms
        // must work.
        var api = new StrmApi(http, site.Urls.Single() + "/");

        var ann = await api.LoginAsync("ann", "pw");
        var bob = await api.LoginAsync("bob", "pw2");
        var start = await api.StartAsync(ann.StreamKey, "Title", "Game", isPrivate: true);
        await api.StartAsync(bob.StreamKey, "Title", "Game", coStreamTo: "ann");

        Assert.Equal(ann.Url, start.Url);
        Assert.Equal(IngestProtocol.Whip, start.Preferred?.Protocol);
        Assert.Equal(IngestProtocol.Rtmp, start.Rtmp?.Protocol);
        // Although both accounts started, the listing holds one channel for the first account, and
        // after its stop the listing is empty.
        Assert.Equal([new LiveChannel("ann", "ann", true, false)], await api.LiveAsync());
        await api.StopAsync(ann.StreamKey, null);
        Assert.Empty(await api.LiveAsync());
        // Feedback text with surrounding spaces is accepted, and the call returns 1.
        Assert.Equal(1, await api.SendFeedbackAsync(ann.StreamKey, "bug", " It broke. ", null, "2.0"));
    }

    [Fact]
    public async Task A_wrong_password_is_a_401_with_the_sites_words()
    {
        await using var site = await SiteStandIn.StartAsync();
        using var http = new HttpClient();

        var e = await Assert.ThrowsAsync<StrmApiException>(() => new StrmApi(http, site.Urls.Single()).LoginAsync("ann", "nope"));
        Assert.Equal(401, e.Status);
        Assert.Contains("Wrong name or password", e.Message);
    }
}
