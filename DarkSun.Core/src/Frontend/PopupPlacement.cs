namespace DarkSun.Core.Frontend;

/// <summary>
/// Where a pop-up goes (<c>POPUP.C</c>, <c>_pop_up_menu</c>). The clamps are the literal 199s against the 200-pixel screen and the
/// 320 right edge.
/// </summary>
public static class PopupPlacement
{
    /// <summary>The screen height the y-clamps hold the pop-up to (the 200-pixel screen).</summary>
    private const int ScreenLimit = 199;

    /// <summary>
    /// The horizontal position (<c>_pop_up_menu</c>, <c>POPUP.C</c>:159). <paramref name="offset"/> is dx;
    /// <paramref name="width"/> the pop-up's width. A pop-up that would pass the right edge goes to the left of the anchor instead.
    /// </summary>
    public static int Horizontal(int x, int offset, int width)
    {
        // x and dx are declared `short` in POPUP.C:115 and the test is done on the narrowed values (COMPLIANCE 6.2, 19.2).
        short position = (short)x;
        short shift = (short)offset;
        short span = (short)width;
        // With x 300, dx 10 and width 40 the sum is 350, which is past 320, so the pop-up goes to
        // 260. The sum is narrowed to 16 bits before the test, so an overflowing sum wraps
        // negative.
        return (short)((short)(position + shift + span) > 320 ? position - span : position + shift);
    }

    /// <summary>
    /// The vertical position (<c>_pop_up_menu</c>, <c>POPUP.C</c>:177), in signed word arithmetic: a pop-up that would rise above the
    /// top edge is clamped to 0, one that would reach the bottom edge is placed to end at it, and otherwise it is centred on the anchor.
    /// </summary>
    public static int Vertical(int anchor, int span, int popup)
    {
        short above = (short)anchor;
        short thickness = (short)span;
        short size = (short)popup;
        // With anchor 5, popup 30 and span 10: 5 - 15 + 5 = -5, so the pop-up is held at the top
        // edge (0).
        if ((short)(above - Half(size)) + Half(thickness) < 0)
        {
            return 0;
        }

        // With anchor 190, popup 30 and span 10: 190 + 15 + 5 = 210, which reaches 199, so the
        // pop-up ends at the bottom (199 - 30 = 169).
        if ((short)((short)(above + Half(size)) + Half(thickness)) >= ScreenLimit)
        {
            return (short)(ScreenLimit - size);
        }

        // With anchor 100, span 10 and popup 30 the pop-up is centred at 100 + 5 - 15 = 90.
        return (short)(above + Half(thickness) - Half(size));
    }

    /// <summary>One half, rounded the way C divides a negative: toward zero (+1 on a negative dividend shifted right by one).</summary>
    private static int Half(short value) => (value + (value < 0 ? 1 : 0)) >> 1;
}
