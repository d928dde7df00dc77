using System.Globalization;
using System.Text.Json;
using SynoNia.Core.Storage;

namespace SynoNia.Core.Drivers;

/// <summary>
/// The driver feed as the app knows it: the copy bundled with the app, or the one last fetched
/// from the download server and kept in the <see cref="DocNames.DriversFeed"/> document,
/// whichever lists the later release.
/// </summary>
public sealed class DriverFeedClient
{
    /// <summary>Where the current feed is published, beside the app's other downloads.</summary>
    public const string FeedUrl = "https://downloads.example/x3d/dl/drivers.json";

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    readonly IDocs _docs;
    readonly Action<string> _log;

    public DriverFeedClient(IDocs docs, Action<string> log)
    {
        _docs = docs;
        _log = log;
    }

    /// <summary>
    /// The newer of the fetched copy and <paramref name="bundled"/>, judged by the latest release
    /// date each lists; the fetched copy wins a tie. Null when neither is there.
    /// </summary>
    public DriverFeed? Current(DriverFeed? bundled)
    {
        var cached = Parse(_docs.Read(DocNames.DriversFeed));
        if (cached is null) return bundled;
        if (bundled is null) return cached;
        return Newest(bundled) > Newest(cached) ? bundled : cached;
    }

    /// <summary>Fetches the feed and keeps it for the next <see cref="Current"/>; a failure is only logged.</summary>
    public async Task Refresh()
    {
        try
        {
            var text = await Http.GetStringAsync(FeedUrl);
            // Only a feed that reads is kept, so a broken download never replaces a good copy.
            if (Parse(text) is { } feed)
                _docs.Write(DocNames.DriversFeed, JsonSerializer.Serialize(feed, Json));
            else
                _log("drivers feed: the download is not a feed");
        }
        catch (Exception ex) { _log("drivers feed: not fetched: " + ex.Message); }
    }

    /// <summary>The feed in <paramref name="json"/>; null for no text or text that is not a feed.</summary>
    public static DriverFeed? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<DriverFeed>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The latest release date in the feed; DateOnly.MinValue when it lists none.</summary>
    static DateOnly Newest(DriverFeed feed) =>
        new[] { feed.Nvidia?.Released }
            .Concat(feed.Amd.Select(a => a.Released))
            .Concat(feed.Bios.Select(b => b.Released))
            .Select(d => DateOnly.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : DateOnly.MinValue)
            .DefaultIfEmpty(DateOnly.MinValue)
            .Max();
}
