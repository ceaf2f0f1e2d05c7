using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// Paints the Select Save Game dialog's page - the piece the dialog-create presets and the manager materialises for its paint
/// callback - onto its dock surfaces through the bitmap pieces manager. The page's font, colours and textbox were applied to the
/// dock-surface controls; this draws the page backdrop so the buttons and text sit on the window instead of on black. Runs under the
/// dock's draw-context scope, so the dock-surface font and textbox state stay intact.
/// </summary>
public sealed class SaveDialogPaint(PieceBitmaps pieces)
{
    /// <summary><c>PG_SAVELOAD_BACKGROUND</c> (<c>GPG/PG310.GPG</c>), the page's full-window backdrop.</summary>
    public const int Backdrop = 17;

    /// <summary>
    /// A null pieces manager is rejected when the object is built, not on the first paint.
    /// </summary>
    private readonly PieceBitmaps _pieces = pieces ?? throw new ArgumentNullException(nameof(pieces));

    /// <summary>
    /// Draws the backdrop at the dock surface's window origin (<paramref name="windowX"/>, <paramref name="windowY"/>): the page
    /// covers the whole client area.
    /// </summary>
    public int Paint(int windowX, int windowY)
    {
        // The backdrop is drawn at the window origin because the page covers the whole client
        // area. The buttons and text are drawn by their own controls.
        _pieces.Draw(Backdrop, windowX, windowY, 0);
        return 0;
    }
}
