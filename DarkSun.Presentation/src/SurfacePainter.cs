/*
 * Draws pixels, filled rectangles, lines and rectangle outlines onto a surface's indexed canvas,
 * clipped to that surface's active window. PutPixel, GetPixel, XorPixel, FillRect and Line start
 * with Begin. Begin selects the surface in the shared GraphicsSurfaces and packs two things: the
 * active window as an inclusive clip box, and the backing view's top-left as the canvas origin.
 * Window coordinates become canvas cells by subtracting that origin, and Plot checks the cell
 * against the canvas size again before writing it and marking it in Covered. Line orders its end
 * points by y and draws horizontal and vertical segments directly. It passes sloped ones to Steep
 * or Shallow, which step an error accumulator and use MulDiv to jump it to where the segment
 * enters the window.
 */
using System;

namespace DarkSun.Presentation;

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
        // The window test is inclusive on all four edges, so a pixel on Right or Bottom is drawn;
        // only the low byte of colour is stored, so 0x1234 plots 0x34.
        Target target = Begin(surface);
        if (x < target.Left || x > target.Right || y < target.Top || y > target.Bottom)
        {
            return;
        }
        Plot(target, x, y, (byte)colour);
    }

    public int GetPixel(short surface, short x, short y)
    {
        Target target = Begin(surface);
        if (x < target.Left || x > target.Right || y < target.Top || y > target.Bottom)
        {
            // 65535 marks a point outside the active window; a point inside the window but outside
            // the canvas returns 0 below, so the two cases can be told apart.
            return 65535;
        }
        int offsetX = x - target.OriginX;
        int column;
        int canvasY = y - target.OriginY;
        column = offsetX;
        int canvasX = column;
        if ((uint)canvasX >= (uint)target.Canvas.Width || (uint)canvasY >= (uint)target.Canvas.Height)
        {
            return 0;
        }
        // Cells are stored row by row: on a 320-wide canvas, canvas point (10, 2) is element 2 *
        // 320 + 10 = 650.
        return target.Canvas.Pixels[canvasY * target.Canvas.Width + canvasX];
    }

    public void XorPixel(short surface, short x, short y, ushort value)
    {
        Target target = Begin(surface);
        if (x < target.Left || x > target.Right || y < target.Top || y > target.Bottom)
        {
            return;
        }
        int offsetX = x - target.OriginX;
        int column;
        int canvasY = y - target.OriginY;
        column = offsetX;
        int canvasX = column;
        if ((uint)canvasX >= (uint)target.Canvas.Width || (uint)canvasY >= (uint)target.Canvas.Height)
        {
            return;
        }
        int index = canvasY * target.Canvas.Width + canvasX;
        // Only the low byte of value is XORed in, and the cell is marked covered even when that
        // byte is zero and the pixel is left unchanged.
        target.Canvas.Pixels[index] = (byte)(target.Canvas.Pixels[index] ^ (byte)value);
        target.Canvas.Covered[index] = true;
    }

    public void FillRect(short surface, short left, short top, short right, short bottom, ushort colour)
    {
        Target target = Begin(surface);
        // Each edge is tested against the window before clamping, so a rectangle wholly left or
        // right of the window returns early; one with left past right after clamping reaches Row
        // in that order and draws nothing.
        if (right < target.Left)
        {
            return;
        }
        int clippedRight = ((right < target.Right) ? right : target.Right);
        if (left > target.Right)
        {
            return;
        }
        int clippedLeft = ((left > target.Left) ? left : target.Left);
        // Rows start at the larger of top and Top and stop after the smaller of bottom and Bottom,
        // so a rectangle with top below bottom, or wholly outside vertically, draws no row.
        int y = ((top > target.Top) ? top : target.Top);
        while (y <= target.Bottom && y <= bottom)
        {
            Row(target, clippedLeft, clippedRight, y, (byte)colour);
            y++;
        }
    }

    /// <summary>The window clip a surface's paint needs, and the canvas it lands on.</summary>
    private readonly record struct Target(IndexedCanvas Canvas, int OriginX, int OriginY, int Left, int Top, int Right, int Bottom) : IEquatable<Target>
    {
        public IndexedCanvas Canvas { get; init; } = Canvas;

        /// <summary>
        /// OriginX and OriginY are the window position of canvas cell (0, 0); Left to Bottom is the
        /// inclusive clip box.
        /// </summary>
        public int OriginX { get; init; } = OriginX;

        public int OriginY { get; init; } = OriginY;

        public int Left { get; init; } = Left;

        public int Top { get; init; } = Top;

        public int Right { get; init; } = Right;

        public int Bottom { get; init; } = Bottom;
    }

    private Target Begin(short surface)
    {
        // The short handle is reinterpreted as unsigned, so -1 becomes 65535; the same value
        // selects the surface and looks up its canvas, and Active and Backing are read after that
        // selection.
        ushort position = (ushort)surface;
        surfaces.Select(position);
        GraphicsSurfaces.SurfaceView active = surfaces.Active;
        GraphicsSurfaces.SurfaceView backing = surfaces.Backing;
        return new Target(canvases.Canvas(position), backing.Left, backing.Top, active.Left, active.Top, active.Right, active.Bottom);
    }

    /// <summary>Plot one pixel, clipped to the surface's canvas.</summary>
    private static void Plot(Target target, int x, int y, byte colour)
    {
        int offsetX = x - target.OriginX;
        int column;
        int canvasY = y - target.OriginY;
        column = offsetX;
        int canvasX = column;
        // The uint casts turn a negative offset into a huge value, so one comparison per axis
        // rejects both sides; -1 becomes 4294967295, which no width reaches.
        if ((uint)canvasX >= (uint)target.Canvas.Width || (uint)canvasY >= (uint)target.Canvas.Height)
        {
            return;
        }
        int index = canvasY * target.Canvas.Width + canvasX;
        target.Canvas.Pixels[index] = colour;
        target.Canvas.Covered[index] = true;
    }

    /// <summary>A horizontal run of plotted pixels.</summary>
    private static void Row(Target target, int from, int to, int y, byte colour)
    {
        // Both ends are inclusive and a run with from greater than to plots nothing; Row only gets
        // Plot's canvas check, so its callers clip from and to against the window first.
        int x = from;
        while (x <= to)
        {
            Plot(target, x, y, colour);
            x++;
        }
    }

    /// <summary>The slope a line is drawn by.</summary>
    private readonly record struct Slope(int XStart, int XEnd, int YStart, int YEnd, int Delta, int Columns, int Rows) : IEquatable<Slope>
    {
        public int XStart { get; init; } = XStart;

        public int XEnd { get; init; } = XEnd;

        public int YStart { get; init; } = YStart;

        public int YEnd { get; init; } = YEnd;

        /// <summary>
        /// Delta is XStart minus XEnd, so a positive value means the walk moves left; Columns is
        /// its absolute value and Rows is YEnd minus YStart, never negative once Line has ordered
        /// the ends.
        /// </summary>
        public int Delta { get; init; } = Delta;

        public bool Leftward => Delta > 0;

        public int Columns { get; init; } = Columns;

        public int Rows { get; init; } = Rows;
    }

    /// <summary>The segment's end points, swapped so the upper is "from".</summary>
    public void Line(short surface, short x1, short y1, short x2, short y2, ushort colour)
    {
        Target target = Begin(surface);
        int fromX = x1;
        int toX = x2;
        int fromY = y1;
        int toY = y2;
        // Points with equal y are swapped too, and afterwards fromY <= toY; for (10, 50) to (20,
        // 5) the walk starts at (20, 5) and ends at (10, 50).
        if (fromY >= toY)
        {
            int oldToX = toX;
            toX = fromX;
            fromX = oldToX;
            int oldToY = toY;
            toY = fromY;
            fromY = oldToY;
        }
        // Vertical rejection uses the ordered ends: a segment starting below Bottom or ending
        // above Top draws nothing.
        if (fromY > target.Bottom || toY < target.Top)
        {
            return;
        }
        int x = ((fromX >= toX) ? fromX : toX);
        int spanLeft;
        int width;
        if (fromX >= toX)
        {
            int smallerX = toX;
            x = fromX;
            width = x;
            spanLeft = smallerX;
        }
        else
        {
            int smallerX = fromX;
            x = toX;
            width = x;
            spanLeft = smallerX;
        }
        // width holds the larger x and spanLeft the smaller; a span wholly outside the window draws
        // nothing.
        if (width < target.Left || spanLeft > target.Right)
        {
            return;
        }
        // For (20, 5) to (10, 50) this gives Delta 10, Columns 10 and Rows 45: a leftward line
        // that goes to Steep because 10 < 45.
        Slope line = new Slope(fromX, toX, fromY, toY, fromX - toX, Math.Abs(fromX - toX), toY - fromY);
        if (line.Rows == 0)
        {
            // With equal y the row already lies between Top and Bottom after the rejection above,
            // so only x needs clamping.
            Row(target, Math.Max(spanLeft, target.Left), Math.Min(width, target.Right), fromY, (byte)colour);
            return;
        }
        if (line.Columns == 0)
        {
            for (int y = Math.Max(fromY, target.Top); y <= Math.Min(toY, target.Bottom); y++)
            {
                Plot(target, fromX, y, (byte)colour);
            }
            return;
        }
        // A 45-degree line, where Columns equals Rows, goes to Shallow.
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
        // Each corner is plotted by two of the four lines, and each Line call selects the surface
        // again through Begin.
        Line(surface, right, top, left, top, colour);
        Line(surface, right, bottom, right, top, colour);
        Line(surface, left, bottom, right, bottom, colour);
        Line(surface, left, top, left, bottom, colour);
    }

    /// <summary>More rows than columns: step down each row, and one column each time the accumulator wraps.</summary>
    private static void Steep(Target target, Slope line, byte colour)
    {
        int columnsLeft = line.Columns;
        int rowsLeft = line.Rows;
        // Half of Rows seeds the accumulator; with Rows 45 and Columns 10 it starts at 22 and
        // first wraps on the third row step, at 52, leaving 7.
        int divisor = rowsLeft >> 1;
        int accumulator = divisor;
        int startX = line.XStart;
        int x;
        int y = line.YStart;
        x = startX;
        // A start above the window skips rows at once: MulDiv gives the columns crossed in those
        // rows and its remainder joins the accumulator. Skipping 9 of 45 rows with 10 columns
        // gives 90 / 45 = 2 columns and remainder 0, so x moves two columns and 36 rows remain.
        if (y < target.Top)
        {
            int skippedRows = target.Top - y;
            rowsLeft -= skippedRows;
            if (rowsLeft < 0)
            {
                return;
            }
            (int skippedColumns, int remainder) = MulDiv(skippedRows, line.Columns, line.Rows, 0);
            x += (line.Leftward ? (-skippedColumns) : skippedColumns);
            columnsLeft -= skippedColumns;
            accumulator += remainder;
            if (accumulator >= line.Rows)
            {
                accumulator -= line.Rows;
                x += (line.Leftward ? (-1) : 1);
                columnsLeft--;
            }
            y = target.Top;
            // If the jump already carried x past the window edge the line heads toward, nothing
            // after it can be visible.
            if (line.Leftward ? (x < target.Left) : (x > target.Right))
            {
                return;
            }
        }
        int entryColumns;
        int columnsOutside;
        if (!line.Leftward)
        {
            int startOutside = target.Left - line.XStart;
            entryColumns = target.Left - x;
            columnsOutside = entryColumns;
            entryColumns = startOutside;
        }
        else
        {
            int startOutside = line.XStart - target.Right;
            entryColumns = x - target.Right;
            columnsOutside = entryColumns;
            entryColumns = startOutside;
        }
        // columnsOutside is measured from the current x, but the entry is computed from XStart, so
        // a line that still starts beside the window is rebuilt from its start. With Columns 10,
        // Rows 45 and 3 entry columns: 135 / 10 = 13 rem 5, and 5 + 22 < 45 keeps 13 rows; 13 * 10
        // + 22 = 152 leaves remainder 17 by 45, so the accumulator becomes 7, rowsToEntry drops by
        // 1 to 12, and 33 rows remain.
        if (columnsOutside > 0)
        {
            rowsLeft = line.Rows;
            columnsLeft = line.Columns - entryColumns;
            (int entryQuotient, int entryRemainder) = MulDiv(entryColumns, line.Rows, line.Columns, 0);
            int rowsToEntry = entryQuotient + ((entryRemainder + divisor >= line.Rows) ? 1 : 0);
            int entryAccumulator = MulDiv(rowsToEntry, line.Columns, line.Rows, divisor).Item2;
            accumulator = entryAccumulator % line.Columns;
            rowsToEntry -= entryAccumulator / line.Columns;
            rowsLeft -= rowsToEntry;
            if (rowsLeft < 0)
            {
                return;
            }
            y = line.YStart + rowsToEntry;
            if (y > target.Bottom)
            {
                return;
            }
            // Delta below zero means a rightward line, which enters at Left; a leftward one enters
            // at Right.
            x = ((line.Delta < 0) ? target.Left : target.Right);
        }
        // endOverhang is zero or negative: it counts the columns by which the end point lies
        // beyond the window, and these come off columnBudget.
        int endOverhang = line.XEnd - target.Left;
        if (endOverhang >= 0)
        {
            endOverhang = Math.Min(target.Right - line.XEnd, 0);
        }
        int columnBudget = columnsLeft + endOverhang;
        // Rows below Bottom come off rowsLeft, so the walk stops on the last visible row.
        if (line.YEnd - target.Bottom > 0)
        {
            rowsLeft -= line.YEnd - target.Bottom;
        }
        while (true)
        {
            Plot(target, x, y, colour);
            // rowsLeft counts steps after the current pixel, so a count of n plots n+1 pixels.
            if (--rowsLeft < 0)
            {
                break;
            }
            y++;
            accumulator += line.Columns;
            if (accumulator >= line.Rows)
            {
                // Each column step spends the budget, so the walk also stops once x would leave
                // the window on the far side.
                if (--columnBudget < 0)
                {
                    break;
                }
                accumulator -= line.Rows;
                x += (line.Leftward ? (-1) : 1);
            }
        }
    }

    /// <summary>At least as many columns as rows: step across each column, and one row each time the accumulator wraps.</summary>
    private static void Shallow(Target target, Slope line, byte colour)
    {
        int columnsLeft = line.Columns;
        // Half of Columns seeds the accumulator, as in Steep with the roles of rows and columns
        // swapped.
        int divisor = columnsLeft >> 1;
        int accumulator = divisor;
        int startX = line.XStart;
        int x;
        int y = line.YStart;
        x = startX;
        // entryColumns is the number of columns before the window is reached from the start, on the
        // side the line approaches from.
        int entryColumns = (line.Leftward ? (x - target.Right) : (target.Left - x));
        if (entryColumns > 0)
        {
            // Skipping 4 of 20 columns on a line with 5 rows: MulDiv gives 20 / 20 = 1 row and
            // remainder 0, and the seeded accumulator of 10 stays below 20, so y moves down one
            // row and 16 columns remain.
            columnsLeft -= entryColumns;
            if (columnsLeft < 0)
            {
                return;
            }
            (int skippedRows, int remainder) = MulDiv(entryColumns, line.Rows, line.Columns, 0);
            y += skippedRows;
            accumulator += remainder;
            if (accumulator >= line.Columns)
            {
                accumulator -= line.Columns;
                y++;
            }
            if (y > target.Bottom)
            {
                return;
            }
            x = (line.Leftward ? target.Right : target.Left);
        }
        // A line still above Top is rebuilt from XStart and YStart. MulDiv finds the columns
        // needed to reach Top; the quotient of entryAccumulator by Rows comes off that count, and
        // its remainder becomes the accumulator. With Columns 20, Rows 5 and Top two rows down: 40
        // / 5 = 8 and 0 + 10 < 20 keeps 8; then 40 + 10 = 50 leaves remainder 10 by 20, so 2 comes
        // off, giving 6 columns and accumulator 0.
        if (y < target.Top)
        {
            int restartX = line.XStart;
            int restartY = line.YStart;
            int restartAccumulator = divisor;
            columnsLeft = line.Columns;
            accumulator = restartAccumulator;
            y = restartY;
            x = restartX;
            (int entryQuotient, int entryRemainder) = MulDiv(target.Top - y, line.Columns, line.Rows, 0);
            int columnsToEntry = entryQuotient + ((entryRemainder + divisor >= line.Columns) ? 1 : 0);
            int entryAccumulator = MulDiv(columnsToEntry, line.Rows, line.Columns, divisor).Item2;
            accumulator = entryAccumulator % line.Rows;
            columnsToEntry -= entryAccumulator / line.Rows;
            columnsLeft -= columnsToEntry;
            if (columnsLeft < 0)
            {
                return;
            }
            x += (line.Leftward ? (-columnsToEntry) : columnsToEntry);
            if (line.Leftward ? (x < target.Left) : (x > target.Right))
            {
                return;
            }
            y = target.Top;
        }
        // Columns by which the end point lies outside the window, on either side, come off columnsLeft.
        if (target.Left - line.XEnd > 0)
        {
            columnsLeft -= target.Left - line.XEnd;
        }
        if (line.XEnd - target.Right > 0)
        {
            columnsLeft -= line.XEnd - target.Right;
        }
        // rowsLeft counts the rows left before Bottom; the walk stops when a row step would pass it.
        int rowsLeft = target.Bottom - y;
        while (true)
        {
            Plot(target, x, y, colour);
            if (--columnsLeft < 0)
            {
                break;
            }
            x += (line.Leftward ? (-1) : 1);
            accumulator += line.Rows;
            if (accumulator >= line.Columns)
            {
                accumulator -= line.Columns;
                y++;
                // A row step past Bottom ends the walk even if columns remain.
                if (--rowsLeft < 0)
                {
                    break;
                }
            }
        }
    }

    /// <summary>A 16-bit multiply and divide: an overflowing quotient is the divide error the original takes.</summary>
    private static (int Quotient, int Remainder) MulDiv(int a, int b, int divisor, int added)
    {
        // Both factors are truncated to unsigned 16 bits, so -1 counts as 65535; the product plus
        // added fits in a uint, and a divisor of zero throws DivideByZeroException from the
        // division.
        uint product = (ushort)a * (uint)(ushort)b + (uint)added;
        uint quotient = product / (ushort)divisor;
        // A quotient above 65535 throws OverflowException; 300 * 300 / 1 = 90000 does.
        if (quotient <= 65535)
        {
            return ((int)quotient, (int)(product % (ushort)divisor));
        }
        throw new OverflowException("The line routine's division overflows 16 bits (a divide error in the original).");
    }
}
