using Microsoft.AspNetCore.Builder;

namespace SynoNia.Tests;

/// <summary>Starts the stand-in for the app's servers (stubs/SiteServer) on a free 127.0.0.1 port, with the accounts ann:pw and bob:pw2.</summary>
public static class SiteStandIn
{
    public static async Task<WebApplication> StartAsync()
    {
        var site = SiteServer.Program.Build(["--urls", "http://127.0.0.1:0", "--accounts", "ann:pw,bob:pw2", "--Logging:LogLevel:Default", "Warning"]);
        await site.StartAsync();
        return site;
    }
}
