/*
 * Holds the host's display settings and turns them into geometry. DisplayOptions picks the
 * starting window scale. DisplayLayout fits the game's source picture into a window, maps window
 * points back to source pixels, and sizes the opening window. Destination and ToSource work as a
 * pair, because mouse positions must be mapped through the same rectangle the picture was drawn
 * into.
 */
namespace DarkSun.Host.Sdl;

internal readonly record struct DisplayOptions(bool Fullscreen, int Scale, bool IntegerScaling, bool Linear, bool AspectCorrect)
{
    public static DisplayOptions Default => new(false, 0, false, false, false);

    public int OpeningScaleOverride { get; init; }

    /// <summary>
    /// Scale wins, then the override, and 3 is the fallback; for example Scale 0 with an override
    /// of 2 gives 2.
    /// </summary>
    public int OpeningScale => Scale > 0 ? Scale : OpeningScaleOverride > 0 ? OpeningScaleOverride : 3;
}

internal static class DisplayLayout
{
    /// <summary>Fits the logical picture into the drawable area without changing its pixel aspect.</summary>
    public static (int X, int Y, int Width, int Height) Destination(int windowWidth, int windowHeight,
        int sourceWidth, int sourceHeight, DisplayOptions options)
    {
        if (windowWidth <= 0 || windowHeight <= 0 || sourceWidth <= 0 || sourceHeight <= 0)
            return (0, 0, Math.Max(1, windowWidth), Math.Max(1, windowHeight));
        // Aspect correction stretches the height by 6/5. For example 320×200 in a 1280×960 window
        // gives a logical height of 240, a scale of min(4, 4) = 4, and a 1280×960 result at (0,
        // 0).
        double logicalHeight = options.AspectCorrect ? sourceHeight * 6d / 5d : sourceHeight;
        double scale = Math.Min(windowWidth / (double)sourceWidth, windowHeight / logicalHeight);
        if (options.Scale > 0) scale = Math.Min(scale, options.Scale);
        // Only scales of at least 1 are floored; the small epsilon keeps a value such as
        // 2.9999999999 from dropping to 2.
        if (options.IntegerScaling && scale >= 1) scale = Math.Floor(scale + 1e-9);
        int width = Math.Clamp((int)Math.Round(sourceWidth * scale), 1, windowWidth);
        int height = Math.Clamp((int)Math.Round(logicalHeight * scale), 1, windowHeight);
        return ((windowWidth - width) / 2, (windowHeight - height) / 2, width, height);
    }

    public static (int X, int Y) ToSource(int windowX, int windowY, (int X, int Y, int Width, int Height) destination,
        int sourceWidth, int sourceHeight)
    {
        // Points outside the drawn rectangle are clamped to the nearest edge pixel of the source.
        int x = (int)Math.Floor((windowX - destination.X) * (double)sourceWidth / destination.Width);
        int y = (int)Math.Floor((windowY - destination.Y) * (double)sourceHeight / destination.Height);
        return (Math.Clamp(x, 0, sourceWidth - 1), Math.Clamp(y, 0, sourceHeight - 1));
    }

    public static (int Width, int Height) OpeningSize(int sourceWidth, int sourceHeight, DisplayOptions options)
    {
        int scale = options.OpeningScale;
        int height = options.AspectCorrect ? sourceHeight * 6 / 5 : sourceHeight;
        return (sourceWidth * scale, height * scale);
    }
}
