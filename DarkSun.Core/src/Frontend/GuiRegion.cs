namespace DarkSun.Core.Frontend;

/// <summary>
/// A region as a rectangle list: a fixed array of at most 16 rectangles with
/// a count and a bounding rectangle. Every operation that would exceed 16
/// rectangles fails with -1; the others recompute the bounding rectangle.
/// </summary>
public sealed class GuiRegion
{
    /// <summary>The rectangle-list capacity.</summary>
    public const int Capacity = 16;

    private readonly GuiRectangle[] _rectangles = new GuiRectangle[Capacity];

    /// <summary>
    /// The rectangle count.
    /// </summary>
    public ushort Count { get; private set; }

    /// <summary>The bounding rectangle.</summary>
    public GuiRectangle Bounds { get; set; }

    /// <summary>Restores the record fields; the slot array is sliced to its
    /// capacity.</summary>
    internal void Restore(ushort count, ReadOnlySpan<GuiRectangle> slots)
    {
        Count = count;
        // Slots must hold at least 16 rectangles or Slice throws; the count is taken as given, and
        // Bounds is not touched.
        slots.Slice(0, Capacity).CopyTo(_rectangles);
    }

    /// <summary>One rectangle slot.</summary>
    public GuiRectangle this[int slot] => _rectangles[slot];

    /// <summary>
    /// Removes all rectangles: the count, the bounding rectangle and all 16
    /// slots.
    /// </summary>
    public int Clear()
    {
        Count = 0;
        Bounds = default;
        Array.Clear(_rectangles);
        return 0;
    }

    /// <summary>Adds a rectangle, failing when the capacity is
    /// reached.</summary>
    public int Add(GuiRectangle rectangle)
    {
        // Count never exceeds 16; a full region is left unchanged and reports -1.
        if (Count >= Capacity)
        {
            return -1;
        }

        _rectangles[Count] = rectangle;
        Count++;
        return 0;
    }

    /// <summary>
    /// Resets the region to one rectangle: the count becomes 1 and the
    /// bounding rectangle follows.
    /// </summary>
    public int SetToRectangle(GuiRectangle rectangle)
    {
        if (Clear() == -1)
        {
            return -1;
        }

        // The count is set after Clear, so the bounds are recomputed from this single rectangle.
        Count = 1;
        _rectangles[0] = rectangle;
        return GuiRegionBounds.Recompute(this);
    }

    /// <summary>
    /// The pairwise rectangle intersection.
    /// </summary>
    public static int Intersect(GuiRegion first, GuiRegion second, GuiRegion output)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        ArgumentNullException.ThrowIfNull(output);
        // A fresh scratch region lets output be the same object as first or second, and leaves
        // output untouched when -1 is returned.
        var scratch = new GuiRegion();
        GuiRectangle intersection = default;
        // Every pair is tried, so the result can hold up to first.Count × second.Count rectangles.
        // For example, 5 × 4 overlapping pairs is 20, which exceeds 16 and fails.
        for (int a = 0; first.Count > a; a++)
        {
            for (int b = 0; second.Count > b; b++)
            {
                if (GuiRectangles.Intersect(
                        first._rectangles[a], second._rectangles[b], ref intersection)
                    && scratch.Add(intersection) == -1)
                {
                    return -1;
                }
            }
        }

        return Finish(scratch, output);
    }

    /// <summary>
    /// The region intersected with one rectangle; rectangles that do not fit
    /// the capacity are dropped, and it never fails.
    /// </summary>
    public static int IntersectRectangle(
        GuiRegion region,
        GuiRectangle rectangle,
        GuiRegion output)
    {
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(output);
        var scratch = new GuiRegion();
        GuiRectangle intersection = default;
        for (int index = 0; region.Count > index; index++)
        {
            if (GuiRectangles.Intersect(
                    region._rectangles[index], rectangle, ref intersection))
            {
                // The Add result is ignored: after 16 pieces the rest are dropped silently and 0
                // is still returned.
                scratch.Add(intersection);
            }
        }

        Finish(scratch, output);
        return 0;
    }

    /// <summary>
    /// The region translated.
    /// </summary>
    public static int Translate(
        GuiRegion region,
        int dx,
        int dy,
        GuiRegion output)
    {
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(output);
        GuiRegion scratch = new();
        Copy(region, scratch);
        for (int index = 0; index < scratch.Count; index++)
        {
            // Offsets wrap at 16 bits, as in GuiRectangles.Offset.
            scratch._rectangles[index] = GuiRectangles.Offset(
                scratch._rectangles[index], dx, dy);
        }

        Finish(scratch, output);
        return 0;
    }

    /// <summary>
    /// The region with one rectangle cut out: a zero cut copies unchanged;
    /// -1 on a full capacity.
    /// </summary>
    public static int SubtractRectangle(
        GuiRegion region,
        GuiRectangle rectangle,
        GuiRegion output)
    {
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(output);
        // An all-zero rectangle counts as no cut at all, even though inclusive coordinates would
        // make it a pixel at the origin.
        if (GuiRectangles.IsZero(rectangle))
        {
            Copy(region, output);
            return 0;
        }

        var scratch = new GuiRegion();
        GuiRectangle intersection = default;
        for (int index = 0; region.Count > index; index++)
        {
            GuiRectangle part = region._rectangles[index];
            // A part the cut misses is kept whole.
            if (!GuiRectangles.Intersect(part, rectangle, ref intersection))
            {
                if (scratch.Add(part) == -1)
                {
                    // Returning here leaves output untouched; the scratch work is discarded.
                    return -1;
                }
            }
            else if (!GuiRectangles.AreEqual(part, intersection))
            {
                // The cut is the part's own intersection, so it lies inside the part. One part can
                // become up to four pieces, adding up to three to the count.
                foreach (GuiRectangle rest in Remainder(part, intersection))
                {
                    if (scratch.Add(rest) == -1)
                    {
                        return -1;
                    }
                }
            }
        }

        return Finish(scratch, output);
    }

    /// <summary>
    /// The region with a region cut out: each cut rectangle subtracted in
    /// turn, then the bounds recomputed; -1 on a full capacity, or an
    /// unchanged copy for an empty cut region.
    /// </summary>
    public static int SubtractRegion(GuiRegion region, GuiRegion cut, GuiRegion output)
    {
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(cut);
        ArgumentNullException.ThrowIfNull(output);
        if (cut.IsEmpty())
        {
            Copy(region, output);
            return 0;
        }

        GuiRegion scratch = new();
        // Subtracting in place is allowed because SubtractRectangle builds into its own scratch
        // before copying to its output.
        Copy(region, scratch);
        for (int index = 0; cut.Count > index; index++)
        {
            if (SubtractRectangle(
                    scratch, cut._rectangles[index], scratch) == -1)
            {
                // Any failure discards the partial result and leaves output unchanged.
                return -1;
            }
        }

        GuiRegionBounds.Recompute(scratch);
        CopyRegion(scratch, scratch);
        Copy(scratch, output);
        return 0;
    }

    /// <summary>
    /// The region with one rectangle united: cut it out first, then add it.
    /// </summary>
    public static int UnionRectangle(
        GuiRegion region,
        GuiRectangle rectangle,
        GuiRegion output)
    {
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(output);
        if (GuiRectangles.IsZero(rectangle))
        {
            Copy(region, output);
            return 0;
        }

        var scratch = new GuiRegion();
        Copy(region, scratch);
        // The new rectangle is cut out first, so once it is added it overlaps none of the kept
        // pieces. Either step can fail on capacity.
        if (SubtractRectangle(scratch, rectangle, scratch) == -1
            || scratch.Add(rectangle) == -1)
        {
            return -1;
        }

        return Finish(scratch, output);
    }

    // The common tail of every operation: recompute the bounds, copy to the
    // output region, and report success.
    private static int Finish(GuiRegion scratch, GuiRegion output)
    {
        // The Recompute result (0 or 1) is dropped; success is always 0.
        GuiRegionBounds.Recompute(scratch);
        Copy(scratch, output);
        return 0;
    }

    // The rectangles of (whole minus cut), in order: the piece above the cut,
    // the pieces left and right of it, and the piece below it, leaving out
    // those the cut's shared edges make empty.
    private static IEnumerable<GuiRectangle> Remainder(
        GuiRectangle whole,
        GuiRectangle cut)
    {
        static GuiRectangle Rect(int left, int top, int right, int bottom) =>
            GuiRectangles.Set(left, top, right, bottom);

        // Coordinates are inclusive, so each piece stops one short of the cut. For example, whole
        // (0,0,9,9) and cut (3,3,5,5) give (0,0,9,2), (0,3,2,5), (6,3,9,5) and (0,6,9,9). Each
        // branch leaves out the pieces a shared edge would make empty.
        int left = Word(whole.Left);
        int top = Word(whole.Top);
        int right = Word(whole.Right);
        int bottom = Word(whole.Bottom);
        int cutLeft = Word(cut.Left);
        int cutTop = Word(cut.Top);
        int cutRight = Word(cut.Right);
        int cutBottom = Word(cut.Bottom);
        int firstCutLeft = cutLeft - 1;
        int lastCutRight = cutRight + 1;
        int firstCutTop = cutTop - 1;
        int lastCutBottom = cutBottom + 1;
        bool leftEqual = left == cutLeft;
        bool topEqual = top == cutTop;
        bool rightEqual = right == cutRight;
        bool bottomEqual = bottom == cutBottom;
        // The branches test shared edges; whole equal to cut never gets here, because the caller
        // skips parts the cut covers completely.
        if (leftEqual && topEqual)
        {
            if (rightEqual)
            {
                yield return Rect(left, lastCutBottom, right, bottom);
            }
            else if (bottomEqual)
            {
                yield return Rect(lastCutRight, top, right, bottom);
            }
            else
            {
                yield return Rect(lastCutRight, cutTop, right, cutBottom);
                yield return Rect(left, lastCutBottom, right, bottom);
            }
        }
        else if (rightEqual && topEqual)
        {
            if (bottomEqual)
            {
                yield return Rect(left, top, firstCutLeft, bottom);
            }
            else
            {
                yield return Rect(left, top, firstCutLeft, cutBottom);
                yield return Rect(left, lastCutBottom, right, bottom);
            }
        }
        else if (rightEqual && bottomEqual)
        {
            if (leftEqual)
            {
                yield return Rect(left, top, right, firstCutTop);
            }
            else
            {
                yield return Rect(left, top, right, firstCutTop);
                yield return Rect(left, cutTop, firstCutLeft, cutBottom);
            }
        }
        else if (leftEqual && bottomEqual)
        {
            yield return Rect(left, top, right, firstCutTop);
            yield return Rect(lastCutRight, cutTop, right, bottom);
        }
        else if (topEqual)
        {
            if (bottomEqual)
            {
                yield return Rect(left, top, firstCutLeft, bottom);
                yield return Rect(lastCutRight, top, right, bottom);
            }
            else
            {
                yield return Rect(left, cutTop, firstCutLeft, cutBottom);
                yield return Rect(lastCutRight, cutTop, right, cutBottom);
                yield return Rect(left, lastCutBottom, right, bottom);
            }
        }
        else if (rightEqual)
        {
            if (leftEqual)
            {
                yield return Rect(left, top, right, firstCutTop);
                yield return Rect(left, lastCutBottom, right, bottom);
            }
            else
            {
                yield return Rect(left, top, right, firstCutTop);
                yield return Rect(left, cutTop, firstCutLeft, cutBottom);
                yield return Rect(left, lastCutBottom, right, bottom);
            }
        }
        else if (bottomEqual)
        {
            yield return Rect(left, top, right, firstCutTop);
            yield return Rect(left, cutTop, firstCutLeft, cutBottom);
            yield return Rect(lastCutRight, cutTop, right, bottom);
        }
        else if (leftEqual)
        {
            yield return Rect(left, top, right, firstCutTop);
            yield return Rect(lastCutRight, cutTop, right, cutBottom);
            yield return Rect(left, lastCutBottom, right, bottom);
        }
        else
        {
            yield return Rect(left, top, right, firstCutTop);
            yield return Rect(left, cutTop, firstCutLeft, cutBottom);
            yield return Rect(lastCutRight, cutTop, right, cutBottom);
            yield return Rect(left, lastCutBottom, right, bottom);
        }
    }

    /// <summary>
    /// Values are truncated to signed words so that comparisons match the stored shorts.
    /// </summary>
    private static int Word(int value) => unchecked((short)value);

    /// <summary>
    /// Copies a region's fields and rectangle slots (one sixteen-slot block
    /// copy).
    /// </summary>
    public static int Copy(GuiRegion source, GuiRegion destination)
    {
        // A null region on either side copies nothing and still returns 0.
        if (source is null || destination is null)
        {
            return 0;
        }

        destination.Count = source.Count;
        destination.Bounds = source.Bounds;
        // All 16 slots are copied, including stale ones beyond Count.
        Array.Copy(source._rectangles, destination._rectangles, Capacity);
        return 0;
    }

    /// <summary>
    /// Copies a region onto the destination (as <see cref="Copy"/>).
    /// </summary>
    public static void CopyRegion(GuiRegion source, GuiRegion destination)
    {
        Copy(source, destination);
    }

    /// <summary>
    /// Whether the region is empty: every rectangle is all zeros.
    /// </summary>
    public bool IsEmpty()
    {
        // A zero count is empty, and so is a nonzero count whose rectangles are all zero.
        for (int index = 0; Count > index; index++)
        {
            if (!GuiRectangles.IsZero(_rectangles[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether a point is inside any of the region's rectangles.
    /// </summary>
    public bool Contains(int x, int y)
    {
        for (int index = 0; Count > index; index++)
        {
            if (GuiRectangles.Contains(_rectangles[index], x, y))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether any region rectangle touches the rectangle.
    /// </summary>
    public bool Touches(GuiRectangle rectangle)
    {
        for (int index = 0; Count > index; index++)
        {
            // Inclusive: a shared edge counts as touching.
            if (GuiRectangles.Overlap(_rectangles[index], rectangle))
            {
                return true;
            }
        }

        return false;
    }
}
