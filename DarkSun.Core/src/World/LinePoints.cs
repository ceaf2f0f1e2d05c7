namespace DarkSun.Core.World;

/// <summary>
/// Rasterises a line into a caller's word buffer as (x, y) pairs, one point
/// per step along the longer axis, the start left out and the end included.
/// A line that needs more bytes than the buffer allows is refused: its first
/// word is 999. Otherwise a 999 word follows the last point where it fits.
/// </summary>
public sealed class LinePoints
{
    public const ushort Refused = 999;

    private ushort[] _buffer = [];
    private int _capacityBytes;

    /// <summary>The buffer the next lines are written to and the bytes of it that may be used.</summary>
    public void SetBuffer(ushort[] buffer, int capacityBytes)
    {
        _buffer = buffer;
        _capacityBytes = capacityBytes;
    }

    /// <summary>Writes the line from (x1, y1) to (x2, y2) and returns the buffer.</summary>
    public ushort[] Generate(int x1, int y1, int x2, int y2)
    {
        int steps = Math.Max(Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        // Four bytes a point; the buffer itself bounds what fits as well.
        if (steps * 4 > _capacityBytes || steps * 2 > _buffer.Length)
        {
            if (_buffer.Length > 0) _buffer[0] = Refused;
            return _buffer;
        }
        int at = 0;
        Walk(x1, y1, x2, y2, (x, y) =>
        {
            _buffer[at++] = (ushort)x;
            _buffer[at++] = (ushort)y;
            return false;
        });
        if (at < _buffer.Length) _buffer[at] = Refused;
        return _buffer;
    }

    /// <summary>
    /// Visits the points of the line after the start, up to and including the end, stopping
    /// early when the visitor returns true; true when it stopped.
    /// </summary>
    internal static bool Walk(int x1, int y1, int x2, int y2, Func<int, int, bool> visit)
    {
        int dx = Math.Abs(x2 - x1), dy = Math.Abs(y2 - y1);
        int sx = x2 < x1 ? -1 : 1, sy = y2 < y1 ? -1 : 1;
        int steps = Math.Max(dx, dy);
        // Bresenham: the error runs on the minor axis, half a step ahead so points round to the
        // nearest cell.
        int error = steps / 2;
        int x = x1, y = y1;
        for (int step = 0; step < steps; step++)
        {
            error -= Math.Min(dx, dy);
            if (dx >= dy) x += sx; else y += sy;
            if (error < 0)
            {
                error += steps;
                if (dx >= dy) y += sy; else x += sx;
            }
            if (visit(x, y)) return true;
        }
        return false;
    }
}
