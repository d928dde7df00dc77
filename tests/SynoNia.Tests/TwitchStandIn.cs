using Microsoft.AspNetCore.Builder;

namespace SynoNia.Tests;

/// <summary>Starts the stand-in for Twitch (stubs/TwitchServer) on a free 127.0.0.1 port with the accounts Ann and Bob,
/// and approves a sign-in there as a user does, with its /activate form.</summary>
public static class TwitchStandIn
{
    public static async Task<WebApplication> StartAsync()
    {
        var twitch = TwitchServer.Program.Build(["--urls", "http://127.0.0.1:0", "--accounts", "Ann,Bob", "--Logging:LogLevel:Default", "Warning"]);
        await twitch.StartAsync();
        return twitch;
    }

    public static async Task ApproveAsync(WebApplication twitch, string userCode, string account)
    {
        using var http = new HttpClient();
        using var answer = await http.PostAsync(twitch.Urls.Single() + "/activate",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = userCode, ["account"] = account }));
        answer.EnsureSuccessStatusCode();
    }
}
