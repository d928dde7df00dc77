using Microsoft.Web.WebView2.Core;
using SynoNia.Core.Storage;

namespace SynoNia.Services;

/// <summary>
/// The one WebView2 environment the Discord view runs in.
/// </summary>
/// <remarks>
/// It is created once, in its own folder, and every caller gets that same environment.
/// </remarks>
public static class DiscordEnvironment
{
    /// <summary>
    /// The Task itself is cached, so callers that arrive while creation is still running await the
    /// same one.
    /// </summary>
    private static Task<CoreWebView2Environment>? _env;

    /// <summary>The browser's own files, under the app's data folder.</summary>
    public static string Folder => new DataLayout(App.DataDir).DiscordBrowser;

    /// <summary>
    /// The ??= is not atomic: two first calls on different threads could each start a create; the
    /// flag lets page audio play without a click, so call audio is heard.
    /// </summary>
    public static Task<CoreWebView2Environment> GetAsync() => _env ??=
        CoreWebView2Environment.CreateAsync(null, Folder, new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
        });
}
