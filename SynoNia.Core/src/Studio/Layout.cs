namespace SynoNia.Core.Studio;

/// <summary>
/// Placing layers on the canvas. Sizes of sources are their own pixels, as the engine reports
/// them; a layer shows the source less its crop.
/// </summary>
public static class Layout
{
    /// <summary>Width over height of what the layer shows of a source of this size, after its crop.</summary>
    public static double ContentAspect(SceneItem item, int sourceWidth, int sourceHeight) =>
        Math.Max(1, sourceWidth - item.Crop.Left - item.Crop.Right)
        / (double)Math.Max(1, sourceHeight - item.Crop.Top - item.Crop.Bottom);

    /// <summary>As large as the canvas allows at the source's own shape, centred.</summary>
    public static void Fit(SceneItem item, int sourceWidth, int sourceHeight, int canvasWidth, int canvasHeight)
    {
        var aspect = ContentAspect(item, sourceWidth, sourceHeight);
        item.Width = Math.Min(canvasWidth, canvasHeight * aspect);
        item.Height = item.Width / aspect;
        Center(item, canvasWidth, canvasHeight);
    }

    /// <summary>Gives the layer the shape of its content again, keeping its place and width.</summary>
    public static void FixShape(SceneItem item, double aspect) => item.Height = item.Width / aspect;

    /// <summary>Covers the whole canvas, whatever the source's shape.</summary>
    public static void Stretch(SceneItem item, int canvasWidth, int canvasHeight)
    {
        item.X = 0;
        item.Y = 0;
        item.Width = canvasWidth;
        item.Height = canvasHeight;
    }

    /// <summary>Moves the layer to the middle of the canvas, keeping its size.</summary>
    public static void Center(SceneItem item, int canvasWidth, int canvasHeight)
    {
        item.X = (canvasWidth - item.Width) / 2;
        item.Y = (canvasHeight - item.Height) / 2;
    }

    /// <summary>
    /// Gives the canvas a new size and scales every layer with it. A layer whose source size is
    /// known keeps the shape of its content, centred in the box it scaled to.
    /// </summary>
    public static void Reshape(StudioCollection c, int width, int height, Func<string, (int Width, int Height)?> sourceSize)
    {
        double sx = width / (double)c.Canvas.Width, sy = height / (double)c.Canvas.Height;
        foreach (var item in c.Scenes.SelectMany(s => s.Items))
        {
            item.X *= sx; item.Y *= sy; item.Width *= sx; item.Height *= sy;
            if (sourceSize(item.SourceId) is not { } size) continue;
            var aspect = ContentAspect(item, size.Width, size.Height);
            var (boxX, boxY, boxWidth, boxHeight) = (item.X, item.Y, item.Width, item.Height);
            item.Width = Math.Min(boxWidth, boxHeight * aspect);
            item.Height = item.Width / aspect;
            item.X = boxX + (boxWidth - item.Width) / 2;
            item.Y = boxY + (boxHeight - item.Height) / 2;
        }
        c.Canvas.Width = width;
        c.Canvas.Height = height;
    }
}
