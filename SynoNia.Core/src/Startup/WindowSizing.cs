namespace SynoNia.Core.Startup;

/// <summary>
/// The sizes of the program's window.
/// </summary>
public static class WindowSizing
{
    public const double MinWidth = 1280;
    public const double MinHeight = 800;

    /// <summary>
    /// The size of a first open of the window, in device-independent units:
    /// a large share of the working area of the screen it opens on, at least
    /// the smallest size the window will hold and no bigger than that
    /// working area.
    /// </summary>
    public static (double Width, double Height) FirstStart(double workWidth, double workHeight)
    {
        // The minimum never exceeds the working area: a width of 1000 gives 1000, and 2560 gives
        // 2176.
        var width = Math.Min(workWidth, Math.Max(Math.Min(MinWidth, workWidth), Math.Round(workWidth * 0.85)));
        // With a height of 1080 this gives 950, above the 800 minimum.
        var height = Math.Min(workHeight, Math.Max(Math.Min(MinHeight, workHeight), Math.Round(workHeight * 0.88)));
        return (width, height);
    }
}
