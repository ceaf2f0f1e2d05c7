namespace DarkSun.Core.Frontend;

/// <summary>Beveled frames in three styles: raised, sunken, and inset; each
/// is four edge lines around a filled interior.</summary>
public static class GuiBevel
{
    /// <summary>The raised frame: the default border.</summary>
    public const int Raised = 0;

    /// <summary>The sunken frame.</summary>
    public const int Sunken = 1;

    /// <summary>The inset frame.</summary>
    public const int Inset = 2;

    /// <summary>Draws the four edges of the frame and fills its interior with
    /// colors taken from <paramref name="colors"/>; an unknown style draws
    /// nothing. Coordinates are treated as 16-bit values.</summary>
    public static void Draw(int x1, int y1, int x2, int y2, int style,
        GuiColors colors, IGuiWidgetPainter painter)
    {
        ArgumentNullException.ThrowIfNull(colors);
        ArgumentNullException.ThrowIfNull(painter);
        // Truncation wraps like a 16-bit value, so 40000 becomes -25536. Add and Sub wrap the same
        // way: Add(32767, 1) is -32768.
        var x1_ = (short)x1;
        var y1_ = (short)y1;
        var x2_ = (short)x2;
        var y2_ = (short)y2;
        switch (style)
        {
            // An unknown style returns before any line is drawn.
            default:
                return;

            case Raised:
                // Each corner pixel is drawn by exactly one line. For (10,10)-(20,15), the left
                // edge runs y 14..10, the top x 11..19, the right y 10..15 and the bottom x
                // 19..10. The fill covers (11,11)-(19,14).
                painter.Line(x1_, Sub(y2_, 1), x1_, y1_, colors[3]);
                painter.Line(Add(x1_, 1), y1_, Sub(x2_, 1), y1_, colors[3]);
                painter.Line(x2_, y1_, x2_, y2_, colors[0]);
                painter.Line(Sub(x2_, 1), y2_, x1_, y2_, colors[0]);
                painter.FillRect(Add(x1_, 1), Add(y1_, 1), Sub(x2_, 1), Sub(y2_, 1), colors[2]);
                break;

            case Sunken:
                painter.Line(x1_, y2_, x1_, y1_, colors[2]);
                painter.Line(Add(x1_, 1), y1_, x2_, y1_, colors[2]);
                painter.Line(x2_, Add(y1_, 1), x2_, y2_, colors[3]);
                painter.Line(Sub(x2_, 1), y2_, Add(x1_, 1), y2_, colors[3]);
                painter.FillRect(Add(x1_, 1), Add(y1_, 1), Sub(x2_, 1), Sub(y2_, 1), colors[0]);
                break;

            case Inset:
                painter.Line(x1_, y2_, x1_, y1_, colors[0]);
                painter.Line(Add(x1_, 1), y1_, Sub(x2_, 1), y1_, colors[0]);
                painter.Line(x2_, y1_, x2_, y2_, colors[4]);
                painter.Line(Sub(x2_, 1), y2_, Add(x1_, 1), y2_, colors[4]);
                painter.FillRect(Add(x1_, 1), Add(y1_, 1), Sub(x2_, 1), Sub(y2_, 1), colors[1]);
                break;
        }
    }

    private static int Add(int value, int delta) => (short)(value + delta);

    private static int Sub(int value, int delta) => (short)(value - delta);
}
