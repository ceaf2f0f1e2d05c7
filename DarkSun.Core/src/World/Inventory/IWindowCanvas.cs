using DarkSun.Core.Frontend;

namespace DarkSun.Core.World.Inventory;

/// <summary>The renderer of the seven window bodies: the fill colour, the printf-style text
/// formatter (ITEM.C <c>FormatString2</c>), the centred windows and the list controls.</summary>
public interface IWindowCanvas
{
    /// <summary>
    /// Left and Top place the window; PointerPosition is measured from this same corner.
    /// </summary>
    int Left { get; }
    int Top { get; }
    GuiControls Controls { get; }
    GuiColors Colors { get; }

    /// <summary>The colour the text is drawn in (EXT.C <c>0x2051</c>).</summary>
    int TextColor { get; }

    /// <summary>The colour the shadow is drawn in, and the level figure's background.</summary>
    int ShadeColor { get; }

    /// <summary>The pointer, relative to the window's own top-left (INPUT.C:2548's
    /// event struct minus <c>DrawWindow2</c>'s argument).</summary>
    (int X, int Y) PointerPosition();

    /// <summary>Segment 5E0C's <c>UserCall39</c>.</summary>
    void SetMode(int mode);

    /// <summary>Segment 40D1's <c>UserDraw0</c>.</summary>
    void FillRectangle(int left, int top, int right, int bottom, int color);

    /// <summary>Segment 431C <c>offset_19D90_FormatString2</c>. The <c>%C</c> directives of a
    /// message (the party portrait windows' <c>%C%C%C%C%I%s</c>, the item ones' <c>%C%C%C%s</c>)
    /// apply to what follows.</summary>
    void FormatText(int x, int y, string format, params object[] arguments);

    /// <summary>Segment 40D1's <c>UserDraw1</c> – a string's width without a device context.</summary>
    int TextWidth(string text);

    /// <summary>Segment 4E9A's <c>UserCall25</c>: copies the drawn region to the window framebuffer.</summary>
    void Present(int left, int top, int right, int bottom);

    /// <summary>Segment 4F81's <c>UserCall45</c>: the window's full region to its framebuffer.</summary>
    void Redraw();

    /// <summary>Segment 573A's <c>SetControlText</c>, by control id.</summary>
    void SetControlText(int control, string text);

    /// <summary>Segment 573A's <c>SetTextBox</c>.</summary>
    void SetTextBox(int control, string text);

    /// <summary>Segment 5194's <c>RefreshDialogControl</c>.</summary>
    void Refresh();

    /// <summary>The colour subsequent text is drawn in. The default is unsupported because a
    /// window's colour reaches its canvas through <see cref="TextColor"/>.</summary>
    void SetTextColor(int color) => throw new NotSupportedException(
        "The window does not take a text colour of its own.");

    /// <summary>Full-depth colour text.</summary>
    void DrawText(string text, int x, int y, int foreground, int background)
        => FormatText(x, y, ColouredTextFormat, 0, 255, 254, foreground, 20, background, text);

    /// <summary>
    /// DrawText passes six values and then the text against these %C directives, so editing this
    /// string changes how every DrawText argument list is consumed.
    /// </summary>
    public const string ColouredTextFormat = "%C%C%C%s";
}
