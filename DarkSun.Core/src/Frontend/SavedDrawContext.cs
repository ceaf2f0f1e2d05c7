using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// The bitmap routines' page-context parameters (<c>BITMAP.C</c> <c>union screen_def</c>): the page's <i>global</i> offset on the
/// screen - the drawing functions decode their X arguments against it, so pieces drawn in the save window land at
/// window-relative x = piece x - <see cref="OriginX"/> - and the clip the drawing is trimmed to. The globals the drawing functions
/// read, rewritten whenever a different window is open; the port keeps them in one per-draw context instead.
/// </summary>
public sealed class SavedDrawContext
{
    /// <summary>The page's left edge in global screen bytes.</summary>
    public short OriginX { get; set; }

    /// <summary>The page's top edge in global screen rows.</summary>
    public short OriginY { get; set; }

    /// <summary>The clip the page was given.</summary>
    public GuiRegion Clip { get; } = new();
}
