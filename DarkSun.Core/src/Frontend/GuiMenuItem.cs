/*
 * One menu entry: its name and bounds are required, and every other field defaults to zero or
 * null.
 */
namespace DarkSun.Core.Frontend;

public sealed record GuiMenuItem(
    string Name,
    GuiRectangle Bounds,
    ushort Flags = 0,
    uint SubmenuLink = 0,
    GuiMenu? Submenu = null,
    ushort CommandId = 0,
    byte Hotkey = 0,
    uint BitmapId = 0,
    object? Bitmap = null);
