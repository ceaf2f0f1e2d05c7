using System;

namespace DarkSun.Core.Cinematics;

// The transitions between frames: dissolve, block dissolve and the
// palette fades.

/// <summary>
/// The opcodes that change the palette or fill the screen between
/// frames.
/// </summary>
public sealed class MovieTransition
{
    private readonly Movie _movie;
    private readonly ITransitionVideo _video;
    private readonly IMovieHost _host;

    /// <summary>
    /// Initialises a new instance of the <see cref="MovieTransition"/>
    /// class.
    /// </summary>
    /// <param name="movie">
    /// The movie the transition belongs to.
    /// </param>
    /// <param name="video">
    /// The video service.
    /// </param>
    /// <param name="host">
    /// The host services.
    /// </param>
    public MovieTransition(Movie movie, ITransitionVideo video, IMovieHost host)
    {
        _movie = movie;
        _video = video;
        _host = host;
    }

    private ushort Operand(int index) => _movie.Operand(index);

    /// <summary>
    /// How a transition reports that it ran to completion.
    /// </summary>
    /// <returns>
    /// The uninterrupted value.
    /// </returns>
    public static int Succeed() => 1;

    /// <summary>
    /// Dissolve: copies pixels from surface one to surface zero in a
    /// pseudo-random order.
    /// </summary>
    /// <returns>
    /// The uninterrupted value.
    /// </returns>
    public int Dissolve()
    {
        MovieState state = _movie.State;
        bool collided = false;
        uint written = 0;
        uint sequence = 1;
        state.LastTick = state.Ticks;
        // undersample is only passed on to FinishTimed.
        ushort undersample = Operand(1);

        // Seventeen-bit sequence, capped at 75000 writes.
        while (!collided && written < 75000)
        {
            if (_movie.Poll() == 0)
            {
                return _movie.ReportError(0x12000A);
            }

            // The low 9 bits give x (0 to 511) and the bits above give y. The first step from 1
            // gives 0x12000, which is x 0 and y 144.
            var y = (short)(sequence >> 9);
            var x = (short)(sequence & 0x1FF);

            // A sequence that escapes the screen is skipped rather than
            // being wrapped.
            if (y < 200 && x < 320)
            {
                int pixel = _video.GetPixel(1, x, y);
                _video.PutPixel(0, x, y, pixel);
                written++;
            }

            // Shift right, and when a 1 bit falls out, xor with 0x12000. The value never becomes 0
            // and stays within 17 bits.
            sequence = (sequence & 1) != 0
                ? (sequence >> 1) ^ 0x12000
                : sequence >> 1;

            // The walk ends on returning to the start value 1, or at the write cap if that comes
            // first.
            if (sequence == 1)
            {
                collided = true;
            }
        }

        // Only one flip, after all the pixels have been copied.
        _movie.FlipPages();

        return _movie.FinishTimed(undersample, 0x12000A);
    }

    /// <summary>
    /// Block dissolve: the same kind of sequence, but it selects a cell
    /// of the screen and copies it rather than a single pixel.
    /// </summary>
    /// <returns>
    /// The uninterrupted value.
    /// </returns>
    public int BlockDissolve()
    {
        MovieState state = _movie.State;
        bool collided = false;
        uint sequence = 1;
        state.LastTick = state.Ticks;
        // cellWidth and cellHeight must be nonzero, because the divisions below throw
        // DivideByZeroException on zero.
        ushort cellWidth = Operand(1);
        ushort cellHeight = Operand(2);
        ushort undersample = Operand(3);

        int snapshot = _video.CreateSurface(new ScreenRect(0, 0, 319, 199));

        if (snapshot == -1)
        {
            return _movie.ReportError(0x13000C);
        }

        // Only whole cells are counted. 16 by 10 cells give 20 columns and 10 rows; 48-pixel cells
        // give six columns covering 288 pixels, and the last 32 pixels are left to the final
        // refill.
        ushort columns = (ushort)(320 / cellWidth);
        ushort rows = (ushort)(200 / cellHeight);
        ushort[] leftOf = new ushort[columns];
        ushort[] topOf = new ushort[rows];
        ushort at = 0;
        for (int column = 0; column < columns; column++)
        {
            leftOf[column] = at;
            at = (ushort)(at + cellWidth);
        }

        at = 0;
        for (int row = 0; row < rows; row++)
        {
            topOf[row] = at;
            at = (ushort)(at + cellHeight);
        }

        // The snapshot is taken before surface 1 is overwritten with surface 0, so it still holds
        // the picture being dissolved in.
        _video.CopySurface(1, snapshot);

        // One copy before the sequence starts.
        _video.CopySurface(0, 1);

        while (!collided)
        {
            if (_movie.Poll() == 0)
            {
                _video.ReleaseSurface(snapshot);
                return _movie.ReportError(0x13000A);
            }

            // The low 8 bits pick the column and the bits above pick the row, so only columns
            // below 256 and rows below 128 can be chosen; other values are skipped.
            ushort column = (ushort)(sequence & 0xFF);
            ushort row = (ushort)(sequence >> 8);
            if (column < columns && row < rows)
            {
                CopyArea(
                    snapshot,
                    1,
                    (short)leftOf[column],
                    (short)topOf[row],
                    (short)cellWidth,
                    (short)cellHeight);

                // One flip for each cell.
                _movie.FlipPages();

                // After the flip, the cell is copied from surface 0 back into surface 1, so both
                // carry it before the next cell is drawn.
                CopyArea(
                    0,
                    1,
                    (short)leftOf[column],
                    (short)topOf[row],
                    (short)cellWidth,
                    (short)cellHeight);
            }

            // The same shift-and-xor step as in Dissolve, with 0x6000 giving a 15-bit sequence.
            sequence = (sequence & 1) != 0
                ? (sequence >> 1) ^ 0x6000
                : sequence >> 1;

            if (sequence == 1)
            {
                collided = true;
            }
        }

        // The remainder of the page is refilled from the snapshot.
        _video.CopySurface(snapshot, 1);
        _movie.FlipPages();
        _video.ReleaseSurface(snapshot);

        return _movie.FinishTimed(undersample, 0x12000A);
    }

    /// <summary>
    /// Copies a rectangle from one surface to another, falling back to
    /// the copy of whole surfaces when either rectangle will not open.
    /// </summary>
    /// <param name="source">
    /// The surface the rectangle is copied out of.
    /// </param>
    /// <param name="destination">
    /// The surface the rectangle is copied into.
    /// </param>
    /// <param name="x">
    /// The horizontal position the rectangle starts at on both
    /// surfaces.
    /// </param>
    /// <param name="y">
    /// The vertical position the rectangle starts at on both surfaces.
    /// </param>
    /// <param name="width">
    /// The width of the rectangle in pixels.
    /// </param>
    /// <param name="height">
    /// The height of the rectangle in pixels.
    /// </param>
    public void CopyArea(
        int source,
        int destination,
        short x,
        short y,
        short width,
        short height)
    {
        // The same rectangle is used on both surfaces.
        var fromRect = new ScreenRect(
            x,
            y,
            (short)(x + width - 1),
            (short)(y + height - 1));
        // Right and Bottom are inclusive: x 16 and width 16 give columns 16 to 31.
        int src = _video.CreateSubSurface(source, fromRect);
        int dst = _video.CreateSubSurface(destination, fromRect);

        // Whole-surface copy; only the sub-surface that was made is freed.
        if (src == -1 || dst == -1)
        {
            _video.CopySurface(source, destination);
            if (dst != -1)
            {
                _video.ReleaseSurface(dst);
            }
            if (src != -1)
            {
                _video.ReleaseSurface(src);
            }
            return;
        }

        _video.CopySurface(src, dst);
        _video.ReleaseSurface(dst);
        _video.ReleaseSurface(src);
    }

    /// <summary>
    /// Palette fade: steps a range of palette entries one unit at a
    /// time towards a colour until all of them have reached it.
    /// </summary>
    /// <returns>
    /// The uninterrupted value.
    /// </returns>
    public int PaletteFade()
    {
        MovieState state = _movie.State;
        state.LastTick = state.Ticks;
        ushort first = Operand(1);
        ushort last = Operand(2);
        ushort red = Operand(3);
        ushort green = Operand(4);
        ushort blue = Operand(5);
        ushort undersample = Operand(6);

        // The clamps come before the swap, so the range always lies within the 256 entries and
        // index <= last cannot wrap the ushort.
        if (first > 255)
        {
            first = 255;
        }

        if (last > 255)
        {
            last = 255;
        }

        if (last < first)
        {
            (first, last) = (last, first);
        }

        // Colour operands are divided by four to the palette's scale, so 255 becomes 63.
        red >>= 2;
        green >>= 2;
        blue >>= 2;

        // The palette is read back once; later passes step this copy and do not read the host
        // again.
        byte[] palette = ReadPalette();
        bool reached = false;
        while (!reached)
        {
            if (_movie.Poll() == 0)
            {
                return _movie.ReportError(0x15000A);
            }

            // Each pass moves every entry in the range by one unit and writes it out, so an entry
            // 53 units away takes 53 passes.
            for (ushort index = first; index <= last; index++)
            {
                palette[index * 3] = Approach(palette[index * 3], red);
                palette[(index * 3) + 1] =
                    Approach(palette[(index * 3) + 1], green);
                palette[(index * 3) + 2] =
                    Approach(palette[(index * 3) + 2], blue);

                _host.WritePaletteEntry(
                    index,
                    palette[index * 3],
                    palette[(index * 3) + 1],
                    palette[(index * 3) + 2]);
            }

            // The fade ends only when every entry in the range has reached the target.
            reached = true;
            for (ushort index = first; index <= last; index++)
            {
                if (palette[index * 3] != red
                    || palette[(index * 3) + 1] != green
                    || palette[(index * 3) + 2] != blue)
                {
                    reached = false;
                    break;
                }
            }
        }

        return _movie.FinishTimed(undersample, 0x12000A);
    }

    // One step towards the target, one unit either way and no more.
    private static byte Approach(byte value, ushort target)
    {
        if (value == target)
        {
            return value;
        }

        return value < target ? (byte)(value + 1) : (byte)(value - 1);
    }

    // Reads the whole palette back from the host.
    private byte[] ReadPalette()
    {
        var palette = new byte[256 * 3];
        for (int index = 0; index < 256; index++)
        {
            (byte red, byte green, byte blue) = _host.ReadPaletteEntry(index);
            palette[index * 3] = red;
            palette[(index * 3) + 1] = green;
            palette[(index * 3) + 2] = blue;
        }

        return palette;
    }

    // Steps each entry halfway (rounding down) toward the target. The
    // target must be exactly 768 bytes; any other size is an error.
    /// <summary>
    /// Cross-fades from the palette currently on the screen towards a
    /// named one, by halving the difference each step.
    /// </summary>
    /// <returns>
    /// The uninterrupted value.
    /// </returns>
    public int PaletteCrossFade()
    {
        MovieState state = _movie.State;
        state.LastTick = state.Ticks;
        ushort number = Operand(1);
        ushort undersample = Operand(2);

        byte[] target = _host.ReadPalette(number);

        // A missing palette, or one of any length other than 768 bytes, is reported before
        // anything is written.
        if (target is null || target.Length != 256 * 3)
        {
            return _movie.ReportError(0x37000F);
        }

        byte[] palette = ReadPalette();
        bool reached = false;
        while (!reached)
        {
            if (_movie.Poll() == 0)
            {
                return _movie.ReportError(0x37000A);
            }

            for (int index = 0; index < 256; index++)
            {
                for (int component = 0; component < 3; component++)
                {
                    int at = index * 3 + component;
                    if (palette[at] != target[at])
                    {
                        // (19 + 20) >> 1 is 19, so without the snap below a value one under the
                        // target would never move. From 10 towards 20 the values run 15, 17, 18,
                        // 19, then 20.
                        int halfway = (target[at] + palette[at]) >> 1;
                        palette[at] = palette[at] == halfway
                            || target[at] == halfway
                            ? target[at]
                            : (byte)halfway;
                    }
                }

                _host.WritePaletteEntry(
                    index,
                    palette[index * 3],
                    palette[(index * 3) + 1],
                    palette[(index * 3) + 2]);
            }

            // The loop ends once all 768 bytes match the target.
            reached = palette.AsSpan().SequenceEqual(target);
        }

        return _movie.FinishTimed(undersample, 0x12000A);
    }
}
