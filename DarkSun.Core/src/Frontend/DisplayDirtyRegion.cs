namespace DarkSun.Core.Frontend;

/// <summary>Copies a changed screen rectangle from the shown page to the
/// working page, widening it to cover the cursor when the two overlap so the
/// cursor's saved background stays consistent.</summary>
public sealed class DisplayDirtyRegion<TBitmap>
    where TBitmap : class
{
    private const short NoSurface = -1;

    private readonly GuiCursor<TBitmap> _cursor;

    private readonly IGuiCursorSurfaces<TBitmap> _surfaces;

    public DisplayDirtyRegion(GuiCursor<TBitmap> cursor, IGuiCursorSurfaces<TBitmap> surfaces)
    {
        _cursor = cursor ?? throw new ArgumentNullException(nameof(cursor));
        _surfaces = surfaces ?? throw new ArgumentNullException(nameof(surfaces));
    }

    /// <summary>When zero, <see cref="Present"/> only flags a pending
    /// redraw.</summary>
    public short Bracket { get; set; }

    /// <summary>Marks the screen rectangle as dirty. With <see cref="Bracket"/>
    /// zero, or the shown and working pages the same, only a redraw is
    /// flagged. Otherwise a rectangle overlapping the cursor is widened to
    /// the cursor's bounds and the cursor is drawn on the working page; the
    /// rectangle is clamped to the screen, the shown page's sub-surface is
    /// copied to the working page's, both sub-surfaces are deleted, and the
    /// cursor is erased from the working page again. A failed sub-surface
    /// creation skips the copy.</summary>
    public void Present(int left, int top, int right, int bottom)
    {
        short left_ = (short)left;
        short top_ = (short)top;
        short right_ = (short)right;
        short bottom_ = (short)bottom;
        // While Bracket is zero, or both pages are one surface, nothing is copied and only
        // RedrawPending is set.
        if (Bracket == 0 || _cursor.ShownPage == _cursor.WorkPage)
        {
            _cursor.RedrawPending = 1;
            return;
        }

        var savedCursor = false;
        if (_cursor.Bitmap is { } cursorBitmap)
        {
            short cursorLeft = _cursor.X;
            // Cursor bounds are inclusive: a 16-pixel-wide image at x 100 spans 100..115.
            short cursorRight = (short)(cursorLeft + _surfaces.BitmapWidth(cursorBitmap, (ushort)_cursor.Frame) - 1);
            short cursorTop = _cursor.Y;
            short cursorBottom = (short)(cursorTop + _surfaces.BitmapHeight(cursorBitmap, (ushort)_cursor.Frame) - 1);
            // Inclusive ranges intersect exactly when one starts inside the other. A rectangle x
            // 0..10 and a cursor x 5..20 overlap; 0..10 and 11..20 do not.
            var xOverlap = (cursorLeft >= left_ && cursorLeft <= right_)
                || (left_ >= cursorLeft && !(left_ > cursorRight));
            var yOverlap = (cursorTop >= top_ && cursorTop <= bottom_)
                || (top_ >= cursorTop && !(top_ > cursorBottom));
            if (xOverlap && yOverlap)
            {
                // Widening makes the copy span the whole on-screen part of the cursor drawn next.
                left_ = Math.Min(left_, cursorLeft);
                top_ = Math.Min(top_, cursorTop);
                right_ = Math.Max(right_, cursorRight);
                bottom_ = Math.Max(bottom_, cursorBottom);
                _cursor.DrawOnPage(_cursor.WorkPage);
                savedCursor = true;
            }
        }

        // Clamping comes after widening, so a cursor partly off screen cannot push the copy past
        // the screen edges.
        left_ = Math.Max(left_, (short)0);
        top_ = Math.Max(top_, (short)0);
        right_ = Math.Min(_cursor.ScreenRight, right_);
        bottom_ = Math.Min(_cursor.ScreenBottom, bottom_);

        // A rectangle wholly off screen, or given inverted, is empty after clamping, and no
        // sub-surface is created.
        if (left_ > right_ || top_ > bottom_)
        {
            return;
        }

        var shown = _surfaces.CreateSubSurface(_cursor.ShownPage, left_, top_, right_, bottom_);
        short work = -1;
        // -1 marks a failed creation. The working sub-surface is only created after the shown one
        // succeeds, and each is deleted only if it exists.
        if (shown != -1)
        {
            work = _surfaces.CreateSubSurface(_cursor.WorkPage, left_, top_, right_, bottom_);
            if (work != -1)
            {
                _surfaces.CopyPixels(work, shown);
            }
        }

        if (shown != -1)
        {
            _surfaces.DeleteSurface(shown);
        }

        if (work != -1)
        {
            _surfaces.DeleteSurface(work);
        }

        if (savedCursor)
        {
            _cursor.EraseOnPage(_cursor.WorkPage);
        }
    }
}
