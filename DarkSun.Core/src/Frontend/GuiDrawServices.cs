namespace DarkSun.Core.Frontend
{
    /// <summary>
    /// Everything a draw callback reaches the display, the cursor, the
    /// palette, and the widgets through.
    /// </summary>
    public sealed record GuiDrawServices(
        IGuiDrawContext Context,
        IGuiCursor Cursor,
        GuiColors Colors,
        IGuiWidgetPainter Shapes,
        IGuiTextPainter Text);
}
