using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace DarkSun.Host.Sdl;

/// <summary>
/// An integer rectangle in logical pixels, top-left anchored.
/// </summary>
internal readonly record struct LauncherRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Right and Bottom are exclusive: the last column inside is Right - 1.
    /// </summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>True when the point lies inside the rectangle (right/bottom exclusive).</summary>
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;

    /// <summary>True when this rectangle overlaps the other in ink.</summary>
    public bool Intersects(LauncherRect other) =>
        Width > 0 && Height > 0 && other.Width > 0 && other.Height > 0 &&
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    /// <summary>True when this rectangle contains the other entirely.</summary>
    public bool Holds(LauncherRect other) =>
        other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;

    /// <summary>
    /// The rectangle grown (negative) or shrunk (positive) by <paramref name="by"/>
    /// on every side — the design's padding and border maths in one place.
    /// </summary>
    public LauncherRect Inset(int by) => new(X + by, Y + by, System.Math.Max(0, Width - 2 * by), System.Math.Max(0, Height - 2 * by));

    /// <summary>The rectangle shifted, unchanged in size.</summary>
    public LauncherRect Offset(int dx, int dy) => new(X + dx, Y + dy, Width, Height);
}

/// <summary>
/// A decoded picture — the launcher's painted art, from PNGs embedded at build
/// time. Pixels are straight (non-premultiplied) ARGB, row-major, top row first.
/// </summary>
internal sealed class LauncherImage
{
    /// <param name="argb">
    /// Exactly <c>width × height</c> pixels, each <c>0xAARRGGBB</c> — the same
    /// layout <see cref="LauncherPng.Read"/> produces.
    /// </param>
    public LauncherImage(int width, int height, uint[] argb)
    {
        // The array is kept as given, not copied.
        Width = width;
        Height = height;
        _pixels = argb;
    }

    private readonly uint[] _pixels;
    public int Width { get; }
    public int Height { get; }
    /// <summary>The pixel at <paramref name="x"/>,<paramref name="y"/> as <c>0xAARRGGBB</c>.</summary>
    public uint At(int x, int y) => _pixels[y * Width + x];
}

/// <summary>
/// The few combinations of two opaque colours the launcher paints with.
/// </summary>
internal static class LauncherColours
{
    /// <summary>
    /// The <paramref name="over"/> colour letting <paramref name="under"/> show
    /// through and <paramref name="alpha"/> (0–255) of its own — the translucent
    /// fills the designs lay over parchment.
    /// </summary>
    public static uint Mix(uint under, uint over, int alpha)
    {
        // Out-of-range alpha is clamped, so -5 mixes in nothing of over and 300 gives over alone.
        var a = (uint)System.Math.Clamp(alpha, 0, 255);
        var inverse = 255 - a;
        // Adding 127 before dividing by 255 rounds to nearest. With under 200, over 100 and alpha
        // 64: (200·191 + 100·64 + 127) / 255 = 175.
        uint Channel(int shift) =>
            (((under >> shift) & 0xFF) * inverse + ((over >> shift) & 0xFF) * a + 127) / 255;

        // The result is always opaque; the alpha bytes of both inputs are ignored.
        return (Channel(16) << 16) | (Channel(8) << 8) | Channel(0) | 0xFF000000;
    }

    /// <summary>
    /// A colour lifted towards white by <paramref name="amount"/>, or pushed
    /// towards black when it is negative — the lighter border and stronger border
    /// halves the designs use in place of true alpha.
    /// </summary>
    public static uint Shade(uint colour, double amount)
    {
        // An amount of 0.2 mixes in white at alpha 51. Beyond ±1 the alpha clamps to 255 in Mix.
        var target = amount >= 0 ? 0xFFFFFF : 0x000000;
        return Mix(colour, (uint)target, (int)Math.Round(System.Math.Abs(amount) * 255));
    }

    /// <summary>The <paramref name="from"/> colour moved <paramref name="t"/> of the way to <paramref name="to"/>.</summary>
    public static uint Lerp(uint from, uint to, double t) =>
        Mix(from, to, (int)System.Math.Round(System.Math.Clamp(t, 0, 1) * 255));
}

/// <summary>
/// A draw surface the launcher paints onto in UI units, backed by a 32-bit ARGB
/// pixel buffer. All drawing clips to the surface.
/// </summary>
internal sealed class LauncherCanvas
{
    /// <summary>
    /// A supplied buffer is drawn into directly, so its owner sees every change.
    /// </summary>
    public LauncherCanvas(int width, int height, uint[]? pixels = null)
    {
        Width = width;
        Height = height;
        // A surface never written to is all zero — transparent.
        Pixels = pixels ?? new uint[width * height];
    }

    /// <summary>The surface's width in UI units.</summary>
    public int Width { get; }

    /// <summary>The surface's height in UI units.</summary>
    public int Height { get; }

    /// <summary>The surface's ARGB pixels, row-major.</summary>
    public uint[] Pixels { get; }

    /// <summary>Paints the whole surface one opaque colour.</summary>
    public void Clear(uint colour) =>
        System.Array.Fill(Pixels, colour | 0xFF000000u);

    /// <summary>Fills a rectangle with a solid colour.</summary>
    public void Fill(LauncherRect r, uint colour)
    {
        // Clip keeps every span inside the buffer. Fill ignores the colour's alpha byte and writes
        // opaque.
        var c = Clip(r);
        for (var y = c.Y; y < c.Bottom; y++)
            Pixels.AsSpan(y * Width + c.X, c.Width).Fill(colour | 0xFF000000u);
    }

    /// <summary>
    /// Fills a rectangle by colour at <em>rectangle-local</em> coordinates — the
    /// launcher's gradients and pass bands, which are authored per panel.
    /// </summary>
    public void Paint(LauncherRect r, Func<int, int, uint> colourAt)
    {
        // colourAt receives coordinates relative to the unclipped rectangle, so a panel at X = -10
        // starts its first visible column at local x 10.
        var c = Clip(r);
        for (var y = c.Y; y < c.Bottom; y++)
        {
            var row = y * Width;
            for (var x = c.X; x < c.Right; x++)
                Pixels[row + x] = colourAt(x - r.X, y - r.Y) | 0xFF000000u;
        }
    }

    /// <summary>
    /// Blends a colour over one pixel with an alpha (0–255) — the translucent
    /// fills the designs lay over the parchment and the shadows bleed into it.
    /// </summary>
    public void Blend(int x, int y, uint colour, int alpha)
    {
        // The unsigned casts reject negatives in the same compare: x = -1 becomes 4294967295,
        // which is never below Width.
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height || alpha <= 0)
            return;
        ref var pixel = ref Pixels[y * Width + x];
        // Full alpha overwrites outright and skips the mix. The colour's own alpha byte is ignored
        // either way.
        pixel = alpha >= 255 ? colour | 0xFF000000u : LauncherColours.Mix(pixel, colour, alpha);
    }

    /// <summary>
    /// Blends a colour across a rectangle with an alpha — CSS' <c>rgba()</c> fills,
    /// which the designs use wherever wood or shadow must show through.
    /// </summary>
    public void Tint(LauncherRect r, uint colour, int alpha)
    {
        var c = Clip(r);
        for (var y = c.Y; y < c.Bottom; y++)
            for (var x = c.X; x < c.Right; x++)
                Blend(x, y, colour, alpha);
    }

    /// <summary>
    /// Fills a horizontal run of pixels with an alpha.
    /// </summary>
    public void HLine(int x, int y, int length, uint colour, int alpha = 255)
    {
        for (var dx = 0; dx < length; dx++)
            Blend(x + dx, y, colour, alpha);
    }

    /// <summary>
    /// Fills a rounded rectangle, anti-aliased at its edges, by colour per
    /// rectangle-local row — the launcher's rounded panels, buttons and pills.
    /// </summary>
    /// <remarks>
    /// Coverage is measured with the standard rounded-rectangle distance function.
    /// The radius is clamped to half the rectangle's shorter side. With
    /// <paramref name="thickness"/> zero the fill is solid; with a positive one it's
    /// a band that many pixels wide inside the edge, which draws a border without
    /// also covering its centre.
    /// </remarks>
    public void Round(LauncherRect r, int radius, Func<int, uint> colourAt, int thickness = 0, int opacity = 255)
    {
        // A 40×20 rectangle with radius 15 uses 10, which makes its ends semicircles.
        radius = System.Math.Min(radius, System.Math.Min(r.Width, r.Height) / 2);
        var c = Clip(r);
        var cx = r.Width / 2.0; var cy = r.Height / 2.0;
        var ox = r.X + cx; var oy = r.Y + cy; // the rectangle's centre, in surface space
        for (var py = c.Y; py < c.Bottom; py++)
        {
            // The colour is computed once per row, from the row's offset to the unclipped
            // rectangle's top.
            var colour = colourAt(py - r.Y);
            for (var px = c.X; px < c.Right; px++)
            {
                // The pixel's distance beyond the rounded rectangle's own edge:
                // positive outside, negative within, zero on the boundary.
                var dx = System.Math.Abs(px + 0.5 - ox) - (cx - radius);
                // Measured from the pixel's centre (the + 0.5). dx and dy are positive only past
                // the inner rectangle inset by the radius, where the corner arcs begin.
                var dy = System.Math.Abs(py + 0.5 - oy) - (cy - radius);
                var distance = System.Math.Sqrt(
                    System.Math.Max(dx, 0) * System.Math.Max(dx, 0) +
                    System.Math.Max(dy, 0) * System.Math.Max(dy, 0)) +
                    System.Math.Min(System.Math.Max(dx, dy), 0) - radius;
                // Solid: ink where the pixel is less than half a pixel outside the
                // edge. Band: additionally clear everything deeper than the band.
                var coverage = System.Math.Clamp(
                    thickness == 0 ? 0.5 - distance : System.Math.Min(0.5 - distance, distance + thickness + 0.5),
                    0d, 1d);
                // Truncated, so a pixel centred on the edge (distance 0, coverage 0.5) gets alpha
                // 127 at full opacity. With thickness 2, distance -1 gives min(1.5, 1.5), full
                // ink, and distance -3 gives min(3.5, -0.5), none.
                var alpha = (int)(coverage * opacity);
                if (alpha > 0)
                    Blend(px, py, colour, alpha);
            }
        }
    }

    /// <summary>One colour across the whole rounded rectangle.</summary>
    public void Round(LauncherRect r, int radius, uint colour, int thickness = 0, int opacity = 255) =>
        Round(r, radius, _ => colour, thickness, opacity);

    /// <summary>
    /// The rounded rectangle's shadow — a few alpha-blended black bands, each a
    /// rounded rectangle spread further out and fainter, so the shadow is a soft
    /// falloff around the panel rather than a hard silhouette.
    /// </summary>
    /// <param name="dy">
    /// How far the shadow falls below the rectangle; negative raises it.
    /// </param>
    /// <param name="strength">
    /// The opacity (0–255) the bands are scaled from; the innermost band is the
    /// strongest.
    /// </param>
    public void Shadow(LauncherRect r, int radius, int spread, int dy, int strength)
    {
        // Bands are drawn outermost first, and each inner one blends over those before it, so the
        // shadow darkens towards the panel. A spread of zero or less draws nothing, so the
        // division by spread below never sees zero.
        for (var s = spread; s >= 1; s--)
        {
            var band = new LauncherRect(r.X - s, r.Y - s + dy, r.Width + 2 * s, r.Height + 2 * s);
            // Integer maths, dividing first: strength 60 with spread 3 gives 20 per step, and band
            // opacities 10, 20, 30 from outside in. A strength below spread truncates to 0, and
            // the floor of 1 leaves each band at alpha 1 only where fully covered.
            Round(band, radius + s, 0x000000, opacity: System.Math.Max(1, strength / spread * (spread - s + 1) / 2));
        }
    }

    /// <summary>
    /// Copies an image scaled into a rectangle, bilinearly sampled.
    /// </summary>
    /// <param name="opacity">0–1, multiplied into the picture's own alpha.</param>
    /// <param name="source">
    /// The part of the image to show, or <see langword="null"/> for all of it —
    /// what a CSS <c>background-position</c> crop does.
    /// </param>
    public void Image(LauncherImage image, LauncherRect target, double opacity = 1, LauncherRect? source = null)
    {
        var src = source ?? new LauncherRect(0, 0, image.Width, image.Height);
        // An empty target or crop returns early, which is how NineSlice skips strips of zero size.
        if (target.Width <= 0 || target.Height <= 0 || src.Width <= 0 || src.Height <= 0)
            return;

        var clipped = Clip(target);
        // Target pixel origin in source space (centre-of-pixel sampling).
        var scaleX = src.Width / (double)target.Width;
        var scaleY = src.Height / (double)target.Height;

        for (var y = clipped.Y; y < clipped.Bottom; y++)
        {
            // Maps the target pixel's centre into the crop. A 100-pixel crop drawn into 50 pixels
            // samples position 0.5 for the first pixel, between source columns 0 and 1. Clamping
            // to the crop keeps samples from reading pixels outside it.
            var fy = System.Math.Clamp((y - target.Y + 0.5) * scaleY - 0.5, 0, src.Height - 1) + src.Y;
            // At the crop's last row y1 equals y0, so the sample repeats the edge row instead of
            // indexing past the crop.
            var y0 = (int)fy; var y1 = System.Math.Min(y0 + 1, src.Bottom - 1); var ty = fy - y0;
            for (var x = clipped.X; x < clipped.Right; x++)
            {
                var fx = System.Math.Clamp((x - target.X + 0.5) * scaleX - 0.5, 0, src.Width - 1) + src.X;
                var x0 = (int)fx; var x1 = System.Math.Min(x0 + 1, src.Right - 1); var tx = fx - x0;

                var (a, r, g, b) = Bilinear(image, x0, x1, y0, y1, tx, ty);
                // opacity scales the sampled alpha. Blend then skips pixels at 0 and overwrites at
                // 255 or above.
                Blend(x, y, (uint)((r << 16) | (g << 8) | b), (int)System.Math.Round(a * opacity));
            }
        }
    }

    /// <summary>
    /// Draws a picture stretched to a rectangle keeping four unstretched borders —
    /// nine-slice scaling, which is how the design's panels grow to content size:
    /// the corner curves and the engraved edges keep their pixel size while the
    /// wood texture fills the middle. CSS' <c>border-image: fill</c>.
    /// </summary>
    /// <param name="slice">The four border insets in image pixels: left, top, right, bottom.</param>
    public void NineSlice(LauncherImage image, (int Left, int Top, int Right, int Bottom) slice, LauncherRect target)
    {
        // Borders wider than the target squash rather than overlap.
        int left = System.Math.Min(slice.Left, target.Width / 2), right = System.Math.Min(slice.Right, target.Width / 2);
        // A picture with no top or bottom border has no rows to keep unstretched.
        var top = slice is { Top: 0, Bottom: 0 } ? 0 : System.Math.Min(slice.Top, target.Height / 2);
        var bottom = slice is { Top: 0, Bottom: 0 } ? 0 : System.Math.Min(slice.Bottom, target.Height / 2);

        // Source strip edges and target strip edges, three each way.
        int[] sx = [0, slice.Left, image.Width - slice.Right, image.Width];
        int[] sy = [0, slice.Top, image.Height - slice.Bottom, image.Height];
        // Source edges use the image's insets, while target edges use the clamped ones. A left
        // inset of 20 on a 30-wide target becomes 15, so the 20-pixel border is squeezed into 15.
        int[] dx = [target.X, target.X + left, target.Right - right, target.Right];
        int[] dy = [target.Y, target.Y + top, target.Bottom - bottom, target.Bottom];

        // Each cell is cropped to its own strip, so bilinear sampling never blends across a guide.
        // Strips of zero size draw nothing: slice (0, 0, 0, 0) draws only the centre.
        for (var row = 0; row < 3; row++)
            for (var col = 0; col < 3; col++)
            {
                var from = new LauncherRect(sx[col], sy[row], sx[col + 1] - sx[col], sy[row + 1] - sy[row]);
                var to = new LauncherRect(dx[col], dy[row], dx[col + 1] - dx[col], dy[row + 1] - dy[row]);
                Image(image, to, source: from);
            }
    }

    /// <summary>
    /// Two-dimensional linear interpolation of a picture's four nearest pixels at
    /// a fractional position whose integer parts are grid coordinates.
    /// </summary>
    /// <returns>The sampled <c>(alpha, red, green, blue)</c>, 0–255.</returns>
    private static (int A, int R, int G, int B) Bilinear(LauncherImage image, int x0, int x1, int y0, int y1,
        double tx, double ty)
    {
        double a = 0, r = 0, g = 0, b = 0;
        // Colours are weighted by alpha, so a transparent pixel's colour doesn't bleed in. Opaque
        // red beside transparent white at tx 0.5 gives alpha 128 and pure red, not pink.
        void Add(uint p, double w)
        {
            var alpha = ((p >> 24) & 0xFF) * w;
            a += alpha;
            r += ((p >> 16) & 0xFF) * alpha;
            g += ((p >> 8) & 0xFF) * alpha;
            b += (p & 0xFF) * alpha;
        }

        Add(image.At(x0, y0), (1 - tx) * (1 - ty));
        Add(image.At(x1, y0), tx * (1 - ty));
        Add(image.At(x0, y1), (1 - tx) * ty);
        Add(image.At(x1, y1), tx * ty);
        // A fully transparent neighbourhood returns zero rather than dividing by zero.
        return a <= 0 ? (0, 0, 0, 0)
            : ((int)System.Math.Round(a), (int)System.Math.Round(r / a), (int)System.Math.Round(g / a), (int)System.Math.Round(b / a));
    }

    /// <summary>The rectangle clipped to the surface.</summary>
    private LauncherRect Clip(LauncherRect r)
    {
        var x = System.Math.Max(0, r.X); var y = System.Math.Max(0, r.Y);
        var right = System.Math.Min(Width, r.Right); var bottom = System.Math.Min(Height, r.Bottom);
        // Widths and heights never go negative; a rectangle wholly off the surface clips to zero
        // size.
        return new LauncherRect(x, y, System.Math.Max(0, right - x), System.Math.Max(0, bottom - y));
    }
}
