using Microsoft.AspNetCore.Builder;

namespace SynoNia.Tests;

/// <summary>Starts the stand-in for the app's servers (stubs/SiteServer) on a free 127.0.0.1 port, with the accounts
/// ann:pw and bob:pw2, serving downloads from <paramref name="files"/> when given.</summary>
public static class SiteStandIn
{
    public static async Task<WebApplication> StartAsync(string? files = null)
    {
        var site = SiteServer.Program.Build(["--urls", "http://127.0.0.1:0", "--accounts", "ann:pw,bob:pw2", "--Logging:LogLevel:Default", "Warning",
            .. files is null ? Array.Empty<string>() : ["--files", files]]);
        await site.StartAsync();
        return site;
    }
}
