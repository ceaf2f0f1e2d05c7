using System;

namespace DarkSun.Presentation;

/// <summary>
/// Every drawing call selects its surface first, so it leaves that surface selected in
/// GraphicsSurfaces. Pixels are clipped twice: first against the active window in surface
/// coordinates, then against the canvas after the backing origin is subtracted.
/// </summary>
public sealed class SurfacePainter
{
    private GraphicsSurfaces surfaces;

    private SurfaceCanvases canvases;

    public SurfacePainter(GraphicsSurfaces surfaces, SurfaceCanvases canvases)
    {
        this.surfaces = surfaces;
        this.canvases = canvases;
    }

    public void PutPixel(short surface, short x, short y, ushort colour)
    {
        Target target = Begin(surface);
        if (x < (int)target.Left || x > (int)target.Right || y < (int)target.Top || y > (int)target.Bottom)
        {
            return;
        }
        Plot(target, x, y, (byte)colour);
    }

    public int GetPixel(short surface, short x, short y)
    {
        Target target = Begin(surface);
        if (x < (int)target.Left || x > (int)target.Right || y < (int)target.Top || y > (int)target.Bottom)
        {
            // Outside the window the result is 65535. Inside the window but off the canvas it is
            // 0. A stored pixel is a byte, so it can never equal 65535.
            return 65535;
        }
        int num = x - (int)target.OriginX;
        int num2;
        int num3 = y - (int)target.OriginY;
        num2 = num;
        int num4 = num2;
        // Casting to uint turns a negative offset into a huge value, so one comparison per axis
        // rejects both sides.
        if ((uint)num4 >= (uint)target.Canvas.Width || (uint)num3 >= (uint)target.Canvas.Height)
        {
            return 0;
        }
        return target.Canvas.Pixels[num3 * target.Canvas.Width + num4];
    }

    public void XorPixel(short surface, short x, short y, ushort value)
    {
        Target target = Begin(surface);
        if (x < (int)target.Left || x > (int)target.Right || y < (int)target.Top || y > (int)target.Bottom)
        {
            return;
        }
        int num = x - (int)target.OriginX;
        int num2;
        int num3 = y - (int)target.OriginY;
        num2 = num;
        int num4 = num2;
        if ((uint)num4 >= (uint)target.Canvas.Width || (uint)num3 >= (uint)target.Canvas.Height)
        {
            return;
        }
        int num5 = num3 * target.Canvas.Width + num4;
        target.Canvas.Pixels[num5] = (byte)(target.Canvas.Pixels[num5] ^ (byte)value);
        // As in Plot, Covered is set on every write that lands on the canvas, even when XOR with 0
        // leaves the pixel unchanged.
        target.Canvas.Covered[num5] = true;
    }

    public void FillRect(short surface, short left, short top, short right, short bottom, ushort colour)
    {
        Target target = Begin(surface);
        if (right < (int)target.Left)
        {
            return;
        }
        // Right is clamped to the window here and top two lines down; bottom is clamped only in
        // the loop condition. If the clamped left exceeds the clamped right, Row draws nothing.
        // With a window of 0..319, left -10 and right 400 fill columns 0 through 319.
        int num = ((right < (int)target.Right) ? right : target.Right);
        if (left > (int)target.Right)
        {
            return;
        }
        int num2 = ((left > (int)target.Left) ? left : target.Left);
        int num3 = ((top > (int)target.Top) ? top : target.Top);
        while (num3 <= (int)target.Bottom && num3 <= (int)bottom)
        {
            Row(target, num2, num, num3, (byte)colour);
            num3++;
        }
    }

    /// <summary>The window clip a surface's paint needs, and the canvas it lands on.</summary>
    private readonly record struct Target(IndexedCanvas Canvas, int OriginX, int OriginY, int Left, int Top, int Right, int Bottom) : IEquatable<Target>
    {
        public IndexedCanvas Canvas { get; init; } = Canvas;

        public int OriginX { get; init; } = OriginX;

        public int OriginY { get; init; } = OriginY;

        public int Left { get; init; } = Left;

        public int Top { get; init; } = Top;

        public int Right { get; init; } = Right;

        public int Bottom { get; init; } = Bottom;
    }

    private Target Begin(short surface)
    {
        // A negative handle is read as its 16-bit pattern, so -1 becomes 65535.
        ushort position = (ushort)surface;
        surfaces.Select(position);
        GraphicsSurfaces.SurfaceView active = surfaces.Active;
        GraphicsSurfaces.SurfaceView backing = surfaces.Backing;
        // Paint coordinates are window coordinates. The backing view's Left and Top are the offset
        // to canvas coordinates, and the active view gives the inclusive clip.
        return new Target(canvases.Canvas(position), backing.Left, backing.Top, active.Left, active.Top, active.Right, active.Bottom);
    }

    /// <summary>Plot one pixel, clipped to the surface's canvas.</summary>
    private static void Plot(Target target, int x, int y, byte colour)
    {
        int num = x - (int)target.OriginX;
        int num2;
        int num3 = y - (int)target.OriginY;
        num2 = num;
        int num4 = num2;
        if ((uint)num4 >= (uint)target.Canvas.Width || (uint)num3 >= (uint)target.Canvas.Height)
        {
            return;
        }
        int num5 = num3 * target.Canvas.Width + num4;
        target.Canvas.Pixels[num5] = colour;
        target.Canvas.Covered[num5] = true;
    }

    /// <summary>A horizontal run of plotted pixels.</summary>
    private static void Row(Target target, int from, int to, int y, byte colour)
    {
        int num = from;
        while (num <= to)
        {
            Plot(target, num, y, colour);
            num++;
        }
    }

    /// <summary>The slope a line is drawn by.</summary>
    private readonly record struct Slope(int XStart, int XEnd, int YStart, int YEnd, int Delta, int Columns, int Rows) : IEquatable<Slope>
    {
        public int XStart { get; init; } = XStart;

        public int XEnd { get; init; } = XEnd;

        public int YStart { get; init; } = YStart;

        public int YEnd { get; init; } = YEnd;

        public int Delta { get; init; } = Delta;

        public bool Leftward => Delta > 0;

        public int Columns { get; init; } = Columns;

        public int Rows { get; init; } = Rows;
    }

    /// <summary>The segment's end points, swapped so the upper is "from".</summary>
    public void Line(short surface, short x1, short y1, short x2, short y2, ushort colour)
    {
        Target target = Begin(surface);
        int num = x1;
        int num2 = x2;
        int num3 = y1;
        int num4 = y2;
        // The swap also happens on equal rows. Afterwards y1 <= y2 always holds, so Rows is never
        // negative and both walkers only step downward.
        if (num3 >= num4)
        {
            int num5 = num2;
            num2 = num;
            num = num5;
            int num6 = num4;
            num4 = num3;
            num3 = num6;
        }
        if (num3 > (int)target.Bottom || num4 < (int)target.Top)
        {
            return;
        }
        int x = ((num >= num2) ? num : num2);
        int num7;
        int width;
        if (num >= num2)
        {
            int num8 = num2;
            x = num;
            width = x;
            num7 = num8;
        }
        else
        {
            int num9 = num;
            x = num2;
            width = x;
            num7 = num9;
        }
        // width holds the larger x and num7 the smaller; a span wholly outside the window draws
        // nothing.
        if (width < (int)target.Left || num7 > (int)target.Right)
        {
            return;
        }
        // Delta is start x minus end x, so a positive Delta (Leftward) means x falls as y rises.
        Slope line = new Slope(num, num2, num3, num4, num - num2, Math.Abs(num - num2), num4 - num3);
        // Rows 0 and Columns 0 are handled here because Steep and Shallow divide by both Rows and
        // Columns.
        if (line.Rows == 0)
        {
            Row(target, Math.Max(num7, target.Left), Math.Min(width, target.Right), num3, (byte)colour);
            return;
        }
        if (line.Columns == 0)
        {
            for (int num10 = Math.Max(num3, target.Top); num10 <= Math.Min(num4, target.Bottom); num10++)
            {
                Plot(target, num, num10, (byte)colour);
            }
            return;
        }
        // Lines at exactly 45 degrees, with equal counts, go to Shallow.
        if (line.Columns < line.Rows)
        {
            Steep(target, line, (byte)colour);
            return;
        }
        Shallow(target, line, (byte)colour);
    }

    /// <summary>The rectangle's border, drawn as four lines.</summary>
    public void Outline(short surface, short left, short top, short right, short bottom, ushort colour)
    {
        surfaces.Select((ushort)surface);
        // Each corner is plotted by two lines. Plot overwrites rather than XORs, so the second
        // plot leaves the result unchanged.
        Line(surface, right, top, left, top, colour);
        Line(surface, right, bottom, right, top, colour);
        Line(surface, left, bottom, right, bottom, colour);
        Line(surface, left, top, left, bottom, colour);
    }

    /// <summary>More rows than columns: step down each row, and one column each time the accumulator wraps.</summary>
    private static void Steep(Target target, Slope line, byte colour)
    {
        int num = line.Columns;
        int num2 = line.Rows;
        // The accumulator starts at half of Rows, so column steps fall at midpoints. For 0,0 to
        // 3,10 it runs 5, 8, 11→1, and x steps at rows 2, 5 and 9, ending at x 3 on row 10.
        int divisor = num2 >> 1;
        int num3 = divisor;
        int num4 = line.XStart;
        int num5;
        int num6 = line.YStart;
        num5 = num4;
        // Rows above the window are skipped arithmetically. x advances by skipped × Columns /
        // Rows, the remainder joins the accumulator, and one more step is taken if the accumulator
        // wraps.
        if (num6 < (int)target.Top)
        {
            int num7 = target.Top - num6;
            num2 -= num7;
            if (num2 < 0)
            {
                return;
            }
            (int num8, int num9) = MulDiv(num7, line.Columns, line.Rows, 0);
            num5 += (line.Leftward ? (-num8) : num8);
            num -= num8;
            num3 += num9;
            if (num3 >= line.Rows)
            {
                num3 -= line.Rows;
                num5 += (line.Leftward ? (-1) : 1);
                num--;
            }
            num6 = target.Top;
            // If x has already passed the window's far edge, no visible pixel remains.
            if (line.Leftward ? (num5 < (int)target.Left) : (num5 > (int)target.Right))
            {
                return;
            }
        }
        int num10;
        int num11;
        if (!line.Leftward)
        {
            int num12 = (int)target.Left - (int)line.XStart;
            num10 = (int)target.Left - num5;
            num11 = num10;
            num10 = num12;
        }
        else
        {
            int num13 = line.XStart - (int)target.Right;
            num10 = num5 - (int)target.Right;
            num11 = num10;
            num10 = num13;
        }
        // While x is still outside the window on the approach side, the entry point is recomputed
        // from the line's start, which overrides the top-clip counts. The entry row is rounded
        // with the same half-Rows bias the walk uses, and x is set to the entry edge.
        if (num11 > 0)
        {
            num2 = line.Rows;
            num = line.Columns - num10;
            (int num14, int num15) = MulDiv(num10, line.Rows, line.Columns, 0);
            int num16 = num14 + ((num15 + divisor >= line.Rows) ? 1 : 0);
            int num17 = MulDiv(num16, line.Columns, line.Rows, divisor).Item2;
            num3 = num17 % line.Columns;
            num16 -= num17 / line.Columns;
            num2 -= num16;
            if (num2 < 0)
            {
                return;
            }
            num6 = line.YStart + num16;
            if (num6 > (int)target.Bottom)
            {
                return;
            }
            num5 = ((line.Delta < 0) ? ((int)target.Left) : ((int)target.Right));
        }
        // num18 is zero or negative: it counts the columns by which the end point lies beyond the
        // window, and these come off the column budget num19.
        int num18 = line.XEnd - (int)target.Left;
        if (num18 >= 0)
        {
            num18 = Math.Min((int)target.Right - line.XEnd, 0);
        }
        int num19 = num + num18;
        // Rows past Bottom come off the row count.
        if (line.YEnd - (int)target.Bottom > 0)
        {
            num2 -= line.YEnd - (int)target.Bottom;
        }
        while (true)
        {
            Plot(target, num5, num6, colour);
            // num2 counts steps after the current pixel, so a count of n plots n+1 pixels.
            if (--num2 < 0)
            {
                break;
            }
            num6++;
            num3 += line.Columns;
            if (num3 >= line.Rows)
            {
                if (--num19 < 0)
                {
                    break;
                }
                num3 -= line.Rows;
                num5 += (line.Leftward ? (-1) : 1);
            }
        }
    }

    /// <summary>At least as many columns as rows: step across each column, and one row each time the accumulator wraps.</summary>
    private static void Shallow(Target target, Slope line, byte colour)
    {
        int num = line.Columns;
        // This mirrors Steep with the axes exchanged: the accumulator gains Rows per column, and y
        // steps on each wrap.
        int divisor = num >> 1;
        int num2 = divisor;
        int num3 = line.XStart;
        int num4;
        int num5 = line.YStart;
        num4 = num3;
        // num6 is the number of columns before the window is reached from the start, on the side
        // the line approaches from.
        int num6 = (line.Leftward ? (num4 - (int)target.Right) : ((int)target.Left - num4));
        if (num6 > 0)
        {
            num -= num6;
            if (num < 0)
            {
                return;
            }
            (int num7, int num8) = MulDiv(num6, line.Rows, line.Columns, 0);
            num5 += num7;
            num2 += num8;
            if (num2 >= line.Columns)
            {
                num2 -= line.Columns;
                num5++;
            }
            if (num5 > (int)target.Bottom)
            {
                return;
            }
            num4 = (line.Leftward ? ((int)target.Right) : ((int)target.Left));
        }
        // If y is still above the window, the entry is recomputed from the start with the same
        // rounding as Steep, overriding the side-clip counts.
        if (num5 < (int)target.Top)
        {
            int num9 = line.XStart;
            int num10 = line.YStart;
            int num11 = divisor;
            num = line.Columns;
            num2 = num11;
            num5 = num10;
            num4 = num9;
            (int num12, int num13) = MulDiv((int)target.Top - num5, line.Columns, line.Rows, 0);
            int num14 = num12 + ((num13 + divisor >= line.Columns) ? 1 : 0);
            int num15 = MulDiv(num14, line.Rows, line.Columns, divisor).Item2;
            num2 = num15 % line.Rows;
            num14 -= num15 / line.Rows;
            num -= num14;
            if (num < 0)
            {
                return;
            }
            num4 += (line.Leftward ? (-num14) : num14);
            if (line.Leftward ? (num4 < (int)target.Left) : (num4 > (int)target.Right))
            {
                return;
            }
            num5 = target.Top;
        }
        // Columns by which the end point lies outside the window, on either side, come off num.
        if ((int)target.Left - line.XEnd > 0)
        {
            num -= (int)target.Left - line.XEnd;
        }
        if (line.XEnd - (int)target.Right > 0)
        {
            num -= line.XEnd - (int)target.Right;
        }
        // num16 counts the rows left before Bottom; the walk stops when a row step would pass it.
        int num16 = (int)target.Bottom - num5;
        while (true)
        {
            Plot(target, num4, num5, colour);
            if (--num < 0)
            {
                break;
            }
            num4 += (line.Leftward ? (-1) : 1);
            num2 += line.Rows;
            if (num2 >= line.Columns)
            {
                num2 -= line.Columns;
                num5++;
                if (--num16 < 0)
                {
                    break;
                }
            }
        }
    }

    /// <summary>A 16-bit multiply and divide: an overflowing quotient is the divide error the original takes.</summary>
    private static (int Quotient, int Remainder) MulDiv(int a, int b, int divisor, int added)
    {
        // a, b and divisor are cut to their low 16 bits, and the product plus added fits in uint.
        // For example, MulDiv(3, 10, 4, 0) gives (7, 2). At every call site the divisor is Rows or
        // Columns, both nonzero there.
        uint num = (uint)(ushort)a * (uint)(ushort)b + (uint)added;
        uint num2 = num / (ushort)divisor;
        if (num2 <= 65535)
        {
            return ((int)num2, (int)(num % (ushort)divisor));
        }
        throw new OverflowException("The line routine's division overflows 16 bits (a divide error in the original).");
    }
}
