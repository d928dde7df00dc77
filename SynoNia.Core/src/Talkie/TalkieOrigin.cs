namespace SynoNia.Core.Talkie;

/// <summary>Where the Talkie page lives: the only page the Talkie view shows and listens to.</summary>
public static class TalkieOrigin
{
    public const string Origin = "https://hq.example";
    public const string PagePath = "/talkie/";

    /// <summary>An address on the Talkie page: https, the page's host on its standard port, under /talkie/.</summary>
    public static bool IsTalkiePage(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && IsOrigin(u)
        && u.AbsolutePath.StartsWith(PagePath, StringComparison.Ordinal);

    /// <summary>
    /// The microphone goes to a request from the Talkie origin (WebView2 names the origin, not
    /// the page), and only while the view shows the Talkie page.
    /// </summary>
    public static bool MayUseMicrophone(string? requestUri, string? pageSource) =>
        Uri.TryCreate(requestUri, UriKind.Absolute, out var u) && IsOrigin(u) && IsTalkiePage(pageSource);

    private static bool IsOrigin(Uri u) =>
        u.GetLeftPart(UriPartial.Authority).Equals(Origin, StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort;
}
