using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// The selector squares a creation sheet draws, each with a shadow square
/// offset beneath it.
/// </summary>
public static class SheetMarkers
{
    /// <summary>
    /// Side length added to each corner; the shadow square uses the same length, offset by the
    /// shadow amount on both axes.
    /// </summary>
    private const int Size = 3;
    private const int ShadowInk = 31;

    /// <summary>
    /// Both squares share one shadow offset.
    /// </summary>
    public static void Draw(IWindowCanvas window, int firstX, int firstY,
        int secondX, int secondY, int shadow)
    {
        ArgumentNullException.ThrowIfNull(window);

        Square(window, firstX, firstY, shadow);
        Square(window, secondX, secondY, shadow);
    }

    private static void Square(IWindowCanvas window, int x, int y, int shadow)
    {
        window.FillRectangle((short)x, (short)y, (short)(x + Size), (short)(y + Size), window.ShadeColor);
        // The shadow is filled after the shade square, so an offset smaller than Size leaves it
        // covering part of that square.
        window.FillRectangle((short)(x + shadow), (short)(y + shadow),
            (short)(x + shadow + Size), (short)(y + shadow + Size), ShadowInk);
    }
}
