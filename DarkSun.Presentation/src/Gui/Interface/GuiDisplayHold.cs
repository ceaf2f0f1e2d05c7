/*
 * Hides the cursor during a display change: Hold erases it and locks drawing and erasing, and
 * Release unlocks and redraws it once Count reaches zero. Around wraps an action in both, even if
 * it throws.
 */
using System;
using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui.Interface;

public sealed class GuiDisplayHold<TBitmap> where TBitmap : class
{
    private readonly GuiCursor<TBitmap> _cursor;

    public GuiDisplayHold(GuiCursor<TBitmap> cursor)
    {
        _cursor = cursor ?? throw new ArgumentNullException(nameof(cursor));
    }

    public sbyte Count { get; private set; }

    public void Hold()
    {
        // A Hold while already held does nothing, so Count never goes above 1.
        if (Count != 0)
        {
            return;
        }

        _cursor.Erase();
        _cursor.DrawLocked = 1;
        _cursor.EraseLocked = 1;
        Count++;
    }

    public void Release(bool force)
    {
        Count = force ? (sbyte)0 : (sbyte)(Count - 1);
        // Release with nothing held goes from -1 back to 0 and still redraws the cursor.
        if (Count < 0)
        {
            Count = 0;
        }

        if (Count != 0)
        {
            return;
        }

        _cursor.PageFlipping = 1;
        _cursor.DrawLocked = 0;
        _cursor.EraseLocked = 0;
        _cursor.Draw();
    }

    public void Around(Action open)
    {
        ArgumentNullException.ThrowIfNull(open);

        Hold();
        try
        {
            open();
        }
        finally
        {
            // Skips the release if open already released the hold.
            if (Count != 0)
            {
                Release(true);
            }
        }
    }
}
