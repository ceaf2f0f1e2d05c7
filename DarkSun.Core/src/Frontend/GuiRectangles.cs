namespace DarkSun.Core.Frontend;

/// <summary>
/// Rectangle helpers: clear, set, offset, overlap, intersect, zero test,
/// copy, equality, point containment, range overlap and normalize.
/// </summary>
public static class GuiRectangles
{
    /// <summary>Clears a rectangle (all coordinates zero).</summary>
    public static void Clear(out GuiRectangle rectangle)
        => rectangle = Set(0, 0, 0, 0);

    /// <summary>
    /// Builds a rectangle from the coordinates, word by word.
    /// </summary>
    public static GuiRectangle Set(int left, int top, int right, int bottom) =>
        new(
            unchecked((short)left), unchecked((short)top),
            unchecked((short)right), unchecked((short)bottom));

    /// <summary>Offsets a rectangle, word by word.</summary>
    public static GuiRectangle Offset(in GuiRectangle rectangle, int dx, int dy) =>
        Set(
            rectangle.Left + dx, rectangle.Top + dy,
            rectangle.Right + dx, rectangle.Bottom + dy);

    /// <summary>
    /// Whether the rectangles overlap (touching counts).
    /// </summary>
    public static bool Overlap(in GuiRectangle a, in GuiRectangle b) =>
        a.Right >= b.Left && a.Left <= b.Right
                          && a.Bottom >= b.Top && a.Top <= b.Bottom;

    /// <summary>
    /// Whether the rectangles intersect; on success, the intersection goes to
    /// the output rectangle.
    /// </summary>
    public static bool Intersect(
        in GuiRectangle a,
        in GuiRectangle b,
        ref GuiRectangle output)
    {
        // Horizontal pass: the later left edge and the earlier right edge. For example a = 0..10
        // and b = 5..20 give 5..10. Touching edges (right equal to left) still intersect.
        int left, right;
        if (a.Left >= b.Left)
        {
            if (b.Right < a.Left)
            {
                return false;
            }

            left = a.Left;
            right = b.Right < a.Right ? b.Right : a.Right;
        }
        else
        {
            if (a.Right < b.Left)
            {
                return false;
            }

            left = b.Left;
            right = a.Right < b.Right ? a.Right : b.Right;
        }

        // Output is written before the vertical test, so a false return from the vertical pass
        // leaves output with the new left and right and both vertical words set to 0x8001. Callers
        // must read output only on true.
        const short high = unchecked((short)0x8001);
        output = new GuiRectangle(unchecked((short)left), high, unchecked((short)right), high);
        int top, bottom;
        if (a.Top >= b.Top)
        {
            if (b.Bottom < a.Top)
            {
                return false;
            }

            top = a.Top;
            bottom = b.Bottom < a.Bottom ? b.Bottom : a.Bottom;
        }
        else
        {
            if (a.Bottom < b.Top)
            {
                return false;
            }

            top = b.Top;
            bottom = a.Bottom < b.Bottom ? a.Bottom : b.Bottom;
        }

        output = output with { Top = unchecked((short)top), Bottom = unchecked((short)bottom) };
        return true;
    }

    /// <summary>
    /// Whether the rectangle is all zeros.
    /// </summary>
    public static bool IsZero(GuiRectangle rectangle)
        => (short)rectangle.Left == 0 && (short)rectangle.Top == 0
                                       && (short)rectangle.Right == 0 && (short)rectangle.Bottom == 0;

    /// <summary>Copies a rectangle (a struct copy).</summary>
    public static void Copy(GuiRectangle source, out GuiRectangle destination)
    {
        destination = source;
    }

    /// <summary>
    /// Whether the rectangles are equal, word by word.
    /// </summary>
    public static bool AreEqual(GuiRectangle first, GuiRectangle second)
        => (short)first.Left == (short)second.Left && (short)first.Right == (short)second.Right
                                                   && (short)first.Top == (short)second.Top && (short)first.Bottom == (short)second.Bottom;

    /// <summary>
    /// Whether the rectangle contains the point (inclusive, a signed,
    /// word-sized comparison).
    /// </summary>
    public static bool Contains(GuiRectangle rectangle, int x, int y)
        => (short)rectangle.Left <= (short)x && (short)rectangle.Right >= (short)x
                                             && (short)rectangle.Top <= (short)y && (short)rectangle.Bottom >= (short)y;

    /// <summary>
    /// Whether two rectangles overlap including touching.
    /// </summary>
    public static bool Overlaps(GuiRectangle first, GuiRectangle second)
        => RangeIntersects((short)first.Left, (short)first.Right, (short)second.Left, (short)second.Right)
           && RangeIntersects((short)first.Top, (short)first.Bottom, (short)second.Top, (short)second.Bottom);

    private static bool RangeIntersects(
        short low,
        short high,
        short otherLow,
        short otherHigh)
    {
        // Either end of the other range inside this one, or the other range
        // covering this one.
        if ((otherLow < low || otherLow > high)
            && (otherHigh < low || otherHigh > high)
            && (otherLow > low || otherHigh < high))
        {
            return otherLow <= low && otherHigh >= high;
        }

        return true;
    }

    /// <summary>
    /// Swaps reversed coordinates: the rectangle normalizes in place; 1 when
    /// the rectangle was reversed.
    /// </summary>
    public static int Normalize(ref GuiRectangle rectangle)
    {
        int result = 0;
        (int left, int top, int right, int bottom) = rectangle;
        // Equal coordinates are not reversed; the result is 1 if either axis was swapped.
        if ((short)right < (short)left)
        {
            (left, right) = (right, left);
            result = 1;
        }

        if ((short)top > (short)bottom)
        {
            (top, bottom) = (bottom, top);
            result = 1;
        }

        rectangle = new GuiRectangle(left, top, right, bottom);
        return result;
    }
}
