using DarkSun.Core.World.Inventory;

namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>
/// An inventory piece bitmap wrapping a cached bitmap; drawing blits onto the kit's page, and the clipped
/// paint draws through a sub-surface of the clip rectangle.
/// </summary>
public sealed class GuiPieceBitmap(GuiInventoryKit kit, GuiBitmap bitmap, int frames) : IPieceBitmap
{
    private readonly GuiInventoryKit _kit = kit ?? throw new ArgumentNullException(nameof(kit));

    public GuiBitmap Bitmap { get; } = bitmap ?? throw new ArgumentNullException(nameof(bitmap));

    public int Frames { get; } = frames;

    /// <summary>
    /// The unsigned compare also rejects negative frames; an out-of-range frame reads -1.
    /// </summary>
    public int Width(int frame) => (uint)frame < (uint)Frames ? Bitmap.Width((uint)frame) : -1;

    public int Height(int frame) => (uint)frame < (uint)Frames ? Bitmap.Height((uint)frame) : -1;

    public void Draw(int x, int y, int frame)
    {
        // An out-of-range frame draws nothing.
        if ((uint)frame < (uint)Frames) _kit.Stack.Drawing.DrawBitmap(_kit.Page, x, y, 0, Bitmap, (uint)frame);
    }

    public void DrawClipped(int x, int y, int frame, int left, int top, int right, int bottom)
    {
        GuiSurfaceDrawing drawing = _kit.Stack.Drawing;
        short clip = drawing.CreateSubSurface(_kit.Page, left, top, right, bottom);
        if (clip < 0) { Draw(x, y, frame); return; }             // a refused clip draws unclipped
        if ((uint)frame < (uint)Frames) drawing.DrawBitmap(clip, x, y, 0, Bitmap, (uint)frame);
        // The sub-surface is deleted on every path that created it, frame in range or not.
        drawing.DeleteSurface(clip);
    }
}
