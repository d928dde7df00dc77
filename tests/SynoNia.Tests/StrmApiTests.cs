using SynoNia.Core.Streaming;

namespace SynoNia.Tests;

public class StrmApiTests
{
    [Fact]
    public async Task Login_and_start_read_the_key_the_page_and_where_to_send()
    {
        using var server = new LocalServer((path, _) => path switch
        {
            "/api/login" => (200, """{"username":"Ann","stream_key":"sk_1","url":"https://site.example/ann"}"""),
            "/api/stream/start" => (200, """{"url":"https://site.example/ann","ingest":{"protocol":"whip","url":"https://in.example/whip","secret":"w1"},"rtmp":{"url":"rtmp://in.example/live","secret":"r1"}}"""),
            _ => (404, "{}"),
        });
        using var http = new HttpClient();
        var api = new StrmApi(http, server.Address + "/");

        var login = await api.LoginAsync("ann", "pw");
        var start = await api.StartAsync(login.StreamKey, "Title", "Game", coStreamTo: "bob", isPrivate: true);

        Assert.Equal(new StrmApi.Login("Ann", "sk_1", "https://site.example/ann"), login);
        Assert.Equal(new IngestTarget(IngestProtocol.Whip, "https://in.example/whip", "w1"), start.Preferred);
        Assert.Equal(new IngestTarget(IngestProtocol.Rtmp, "rtmp://in.example/live", "r1"), start.Rtmp);
        var call = server.Requests[1];
        Assert.Equal("Bearer sk_1", call.Authorization);
        Assert.Contains("\"costream_to\":\"bob\"", call.Body);
        Assert.Contains("\"private\":true", call.Body);
    }

    [Fact]
    public async Task A_refused_account_is_a_401()
    {
        using var server = new LocalServer((_, _) => (401, """{"error":"bad password"}"""));
        using var http = new HttpClient();

        var e = await Assert.ThrowsAsync<StrmApiException>(() => new StrmApi(http, server.Address).LoginAsync("ann", "nope"));
        Assert.Equal(401, e.Status);
        Assert.Contains("bad password", e.Message);
    }

    [Fact]
    public async Task Live_list_and_feedback()
    {
        using var server = new LocalServer((path, _) => path == "/api/live"
            ? (200, """{"channels":[{"slug":"bob","owner":"Bob","private":true,"full":false},{"owner":"no slug"}]}""")
            : (200, """{"id":42}"""));
        using var http = new HttpClient();
        var api = new StrmApi(http, server.Address);

        Assert.Equal([new LiveChannel("bob", "Bob", true, false)], await api.LiveAsync());
        Assert.Equal(42, await api.SendFeedbackAsync(null, "bug", " It broke. ", "a@b.example", "2.0"));
        Assert.Null(server.Requests[1].Authorization);
        Assert.Contains("\"message\":\"It broke.\"", server.Requests[1].Body);
    }
}
