using System.IO;
using SynoNia.Core.Drivers;

namespace SynoNia.Services;

/// <summary>
/// Finds the driver feed that ships with the app (drivers-feed.json): beside the program, or
/// else a copy in the data folder.
/// </summary>
public static class DriverFeedBundleLocator
{
    public const string FileName = "drivers-feed.json";

    /// <summary>The first bundled feed that reads; null when there is none.</summary>
    public static DriverFeed? Read(string dataDir)
    {
        foreach (var dir in new[] { AppContext.BaseDirectory, dataDir })
        {
            var path = Path.Combine(dir, FileName);
            try
            {
                if (File.Exists(path) && DriverFeedClient.Parse(File.ReadAllText(path)) is { } feed)
                    return feed;
            }
            catch (IOException) { }   // locked or unreadable: try the next place
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }
}
