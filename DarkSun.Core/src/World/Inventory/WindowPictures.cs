namespace DarkSun.Core.World.Inventory;

/// <summary>
/// Paints the shared screen background, the container panel, and the first
/// pictures of the two action buttons (<c>FUN_3594_61d2</c>,
/// <c>FUN_3d05_73f8</c>/<c>762f</c>).
/// </summary>
public sealed class WindowPictures
{
    /// <summary>The full backdrop picture, suppressed while the portrait click animation runs.</summary>
    public const int ScreenBackground = 1;

    /// <summary>The container panel picture.</summary>
    public const int ContainerPicture = 9;

    /// <summary>The first action button's first picture.</summary>
    public const int ActionFirstPicture = 10;

    /// <summary>The second action button's first picture.</summary>
    public const int ActionSecondPicture = 16;

    /// <summary>
    /// All four pictures go through this one packed-bitmap drawer, always in mode 0.
    /// </summary>
    private readonly PieceBitmaps _pieces;

    /// <summary>Initialises the picture drawers.</summary>
    /// <param name="world">The game.</param>
    /// <param name="pieces">The packed-bitmap drawer.</param>
    public WindowPictures(GameWorld world, PieceBitmaps pieces)
    {
        _pieces = pieces ?? throw new ArgumentNullException(nameof(pieces));
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>Gets the game.</summary>
    public GameWorld World { get; }

    /// <summary>Paints the full backdrop at the origin mode 0, unless click animation owns the screen.</summary>
    /// <returns>Always 0 (the AX return value).</returns>
    public int DrawScreenBackground()
    {
        // While the portrait click animation runs, the backdrop is skipped so it does not paint
        // over the animation. The return value is 0 either way.
        if (!World.Screens.PortraitClickRunning)
        {
            _pieces.Draw(ScreenBackground, 0, 0, 0);
        }

        return 0;
    }

    /// <summary>Paints the container panel picture 9 at a supplied canvas origin.</summary>
    /// <param name="left">The supplied left origin.</param>
    /// <param name="top">The supplied top origin.</param>
    /// <returns>Always 0 (the AX return value).</returns>
    public int DrawContainerPicture(int left, int top)
    {
        // The picture number is fixed, and left and top pass through unchanged.
        _pieces.Draw(ContainerPicture, left, top, 0);
        return 0;
    }

    /// <summary>Paints the first action button's first-half picture at a canvas origin.</summary>
    /// <param name="left">The button's horizontal origin.</param>
    /// <param name="top">The button's vertical origin.</param>
    /// <returns>Always 0 (the AX return value).</returns>
    public int DrawActionFirst(int left, int top)
    {
        // Only the first picture of the first button is drawn here.
        _pieces.Draw(ActionFirstPicture, left, top, 0);
        return 0;
    }

    /// <summary>Paints the second action button's first-half picture at a canvas origin.</summary>
    /// <param name="left">The button's horizontal origin.</param>
    /// <param name="top">The button's vertical origin.</param>
    /// <returns>Always 0 (the AX return value).</returns>
    public int DrawActionSecond(int left, int top)
    {
        // The same applies to the second button, with picture 16.
        _pieces.Draw(ActionSecondPicture, left, top, 0);
        return 0;
    }
}
