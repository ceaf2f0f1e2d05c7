using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>
/// The Gui seat of <see cref="IInventoryPresentation"/>. Messages go to the world's screens and are drawn
/// on the inventory window's description control; cell frames, cell items and portraits draw over the
/// open window.
/// </summary>
public sealed partial class GuiInventoryPresentation(GuiInventoryKit kit, GameWorld world) : IInventoryPresentation
{
    private readonly GuiInventoryKit _kit = kit ?? throw new ArgumentNullException(nameof(kit));
    private readonly GameWorld _world = world ?? throw new ArgumentNullException(nameof(world));

    private IInventoryPresentation Screens => _world.Screens;

    /// <summary>The open inventory window's canvas; null while none is open.</summary>
    public GuiWindowCanvas? Window { get; set; }

    /// <summary>The piece index of the item-slot frame.</summary>
    public const int FrameSet = 8;

    /// <summary>
    /// The inner size of an item cell; icons up to 16 by 16 are centred, larger ones clipped.
    /// </summary>
    private const int BoxSize = 16;

    /// <summary>The control of the inventory window the description text draws on.</summary>
    private const int DescriptionControl = 11270;

    public void Message(string text)
    {
        // The screens always get the text; it is drawn only while an inventory window is open.
        Screens.Message(text);
        GuiWindowCanvas? window = Window;
        if (window is not null) _world.HudText.DrawDescription(window, DescriptionControl, text);
    }

    public void DrawCellFrame(int cell, int bitmap)
    {
        GuiWindowCanvas? window = Window;
        // A cell without a rectangle draws nothing.
        if (window is null || !CellRectangles.TryGet(window.Controls, cell, out GuiRectangle target)) return;
        _kit.Pieces.Draw(FrameSet, target.Left, target.Top, bitmap);
    }

    public void DrawCellItem(int cell)
    {
        GuiRectangle target;
        GuiWindowCanvas? window = Window;
        if (window is null) return;
        CellRectangles.TryGet(window.Controls, cell, out target);

        int icon = _world.Inventory.CellIcon(cell);
        // Cells below 4 and an icon of 0 draw no item picture.
        if (cell < 4 || icon == 0 || _kit.Resources.ReadBitmap(icon, firstFrameOnly: false) is not { } bitmap) return;

        int width = bitmap.Width(0), height = bitmap.Height(0);
        short left = (short)target.Left, top = (short)target.Top;
        GuiSurfaceDrawing drawing = _kit.Stack.Drawing;
        // The +1 steps past the frame's edge: a 10 by 12 icon lands at left + 4, top + 3.
        if (width <= BoxSize && height <= BoxSize)
            drawing.DrawBitmap(_kit.Page, (short)(left + ((BoxSize - width) >> 1) + 1), (short)(top + ((BoxSize - height) >> 1) + 1), 0, bitmap.Bitmap, 0);
        else
        {
            // oversized icons clip to the cell
            short clip = drawing.CreateSubSurface(_kit.Page, left + 1, top + 1, left + BoxSize, top + BoxSize);
            // Without a sub-surface the oversized icon is not drawn and no redraw is marked.
            if (clip < 0) return;
            drawing.DrawBitmap(clip, left + 1, top + 1, 0, bitmap.Bitmap, 0);
            drawing.DeleteSurface(clip);
        }

        _kit.Stack.Cursor.RedrawPending = 1;
    }

    public void DrawPortraits(int actor)
    {
        PartyPortraits? portraits = Portraits;
        portraits?.DrawFrame();
        portraits?.DrawPortrait();
    }

    /// <summary>The portrait renderer for the open window.</summary>
    public PartyPortraits? Portraits { get; set; }
}
