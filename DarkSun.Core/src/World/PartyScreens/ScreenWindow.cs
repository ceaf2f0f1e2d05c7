/*
 * Draws bitmaps for the party window through the world's party presentation, adding the window's
 * Left and Top so callers pass window-relative coordinates. List icons go to the top-left corner
 * of a list control's rectangle, whose id is the first list control plus the index. If Controls is
 * null, that rectangle stays default and the icon lands at the window origin.
 */
namespace DarkSun.Core.World.PartyScreens;
using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;

public sealed class ScreenWindow
{
    public const int FirstListControl = 11213;
    public const byte AtPoint = 0;
    public const byte OnePixelIn = 1;
    public ScreenWindow(GameWorld world) { World = world ?? throw new ArgumentNullException(nameof(world)); }
    public GameWorld World { get; }
    public GuiControls? Controls { get; set; }
    public int Left { get; set; }
    public int Top { get; set; }
    public IPieceBitmap? Frames { get; set; }
    private IPartyPresentation Presentation => World.PartyPresentation;

    public static GuiRectangle ControlRectangle(
        GuiControls? window, int control, int baseControl)
    {
        GuiRectangle rectangle = default;
        window?.GetRectangle(unchecked((ushort)(control + baseControl)),
            out rectangle);
        return rectangle;
    }

    public static int QueryRectangle(
        GuiControls? window, int control, ref GuiRectangle rectangle)
    {
        if (window == null
            || window.GetRectangle(control, out GuiRectangle value) != 0)
        {
            // Returns -1 when there is no window or GetRectangle reports nonzero, leaving the
            // caller's rectangle unchanged.
            return -1;
        }
        rectangle = value;
        return 0;
    }

    public void DrawPresented(
        byte mode, object? bitmap, int x, int y, int frame)
    {
        Draw(mode, bitmap, x, y, frame, present: true);
    }

    public void DrawQuietly(
        byte mode, object? bitmap, int x, int y, int frame)
    {
        Draw(mode, bitmap, x, y, frame, present: false);
    }

    public void DrawListIcon(
        byte mode, object? bitmap, int index, int frame, bool present)
    {
        GuiRectangle spot = ControlRectangle(Controls, index,
            FirstListControl);
        Draw(mode, bitmap, spot.Left, spot.Top, frame, present);
    }

    private void Draw(byte mode, object? bitmap, int x, int y,
        int frame, bool present)
    {
        // Mode 1 shifts both axes one pixel inward; for example, x 10 with Left 20 draws at 31.
        // Any other unknown mode gives -1 and nothing is drawn.
        int adjust = mode switch { 
            AtPoint => 0,
            OnePixelIn => 1,
            _ => -1,
        };
        if (adjust < 0) { return; }
        Presentation.DrawBitmap(bitmap, unchecked((short)(x + Left + adjust)),
            unchecked((short)(y + Top + adjust)), frame, present);
    }
}
