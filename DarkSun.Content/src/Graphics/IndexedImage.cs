namespace DarkSun.Content.Graphics;

/// <summary>
/// An indexed bitmap drawn from spans, one scanline at a time.
/// </summary>
public sealed class IndexedImage
{
    /// <summary>
    /// An empty image.
    /// </summary>
    public IndexedImage(int width, int height)
    {
        Width = width;
        Height = height;

        // Row-major: pixel (row, column) is at row × Width + column.
        Pixels = new byte[width * height];
        Covered = new bool[width * height];
    }

    /// <summary>
    /// The width of the image.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// The height of the image.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// Palette index per pixel, row after row.
    /// </summary>
    public byte[] Pixels { get; }

    /// <summary>
    /// Whether a span covered each pixel.
    /// </summary>
    public bool[] Covered { get; }

    /// <summary>
    /// Draws a span.
    /// </summary>
    public void Draw(BitmapSpan span)
    {
        // A span longer than the rest of its row continues onto the next row; one running past
        // Pixels makes CopyTo throw.
        int target = span.Row * Width + span.Column;

        span.Pixels.CopyTo(Pixels, target);
        // Covered tells a drawn index 0 from a pixel no span touched.
        Covered.AsSpan(target, span.Pixels.Length).Fill(true);
    }
}
