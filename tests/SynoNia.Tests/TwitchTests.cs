using System.Net.WebSockets;
using SynoNia.Core.Streaming;
using SynoNia.Streaming.Twitch;

namespace SynoNia.Tests;

/// <summary>The app's Twitch calls against the stand-in (stubs/TwitchServer), pointed at it as the TwitchUrl setting does.</summary>
public class TwitchTests
{
    [Fact]
    public async Task Connect_WaitsForTheCodeToBeApproved_ThenKeepsTheUser_AndA401AsksToConnectAgain()
    {
        using var dir = new TempDir();
        await using var twitch = await TwitchStandIn.StartAsync();
        dir.File("settings.json", $$"""{ "TwitchUrl": "{{twitch.Urls.Single()}}" }""");
        var s = AppJobTests.Build(dir);
        var shown = new TaskCompletionSource<TwitchDeviceCode>();
        // ConnectAsync hands the device code to its callback and finishes only after approval, so
        // the code is awaited here while the connect task keeps running.
        var connecting = s.Stream.Twitch.ConnectAsync(shown.SetResult, CancellationToken.None);
        var code = await shown.Task;
        var client = new TwitchClient(new HttpClient(), "YOUR_TWITCH_CLIENT_ID");

        var beforeApproval = await client.PollDeviceAsync(code, CancellationToken.None);
        await TwitchStandIn.ApproveAsync(twitch, code.UserCode, "ann");
        await connecting.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(DevicePollState.Pending, beforeApproval.State);
        Assert.Equal(("ann", "Ann"), (s.Stream.Profile.TwitchLogin, s.Stream.Profile.TwitchName));
        Assert.NotEmpty(s.Stream.Profile.TwitchUserId);
        await Assert.ThrowsAsync<TwitchSignInNeededException>(() => client.GetUserAsync("stale", CancellationToken.None));
    }

    [Fact]
    public async Task AFollowMadeAtTwitch_ReachesTheEventClientAsAFollowEvent()
    {
        await using var twitch = await TwitchStandIn.StartAsync();
        TwitchClient.PointAt(twitch.Urls.Single());
        using var http = new HttpClient();
        var client = new TwitchClient(http, "YOUR_TWITCH_CLIENT_ID");
        var code = await client.StartDeviceAsync(CancellationToken.None);
        await TwitchStandIn.ApproveAsync(twitch, code.UserCode, "bob");
        // Polling after the approval returns tokens, hence the null-forgiving operator.
        var access = (await client.PollDeviceAsync(code, CancellationToken.None)).Tokens!.AccessToken;
        var user = await client.GetUserAsync(access, CancellationToken.None);
        var events = new TwitchEventClient(() => new ClientWebSocket(), http, "YOUR_TWITCH_CLIENT_ID", _ => Task.FromResult(access),
            user.Id, alerts: true, chat: false, TwitchClient.HelixBase, TwitchClient.EventSubUrl);
        var connected = new TaskCompletionSource();
        var heard = new TaskCompletionSource<TwitchEvent>();
        events.State += state => { if (state == "connected") connected.TrySetResult(); };
        events.Event += e => heard.TrySetResult(e);
        using var stop = new CancellationTokenSource();
        var running = events.RunAsync(stop.Token);
        // The follow is posted only after the client reports connected, so it is not sent before
        // the socket is up.
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        using var made = await http.PostAsync(twitch.Urls.Single() + "/events", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["type"] = "channel.follow", ["broadcaster_user_id"] = user.Id, ["user_name"] = "Carol",
        }));

        Assert.Equal(new FollowEvent("Carol"), await heard.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        stop.Cancel();
        // ThrowsAnyAsync also accepts derived exceptions such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
    }
}
