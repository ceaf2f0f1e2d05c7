using System.Buffers.Binary;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The scrolling window onto the map.
/// </summary>
public sealed class Viewport {
    /// <summary>
    /// The view width in pixels.
    /// </summary>
    public const int Width = 320;

    /// <summary>
    /// The view height in pixels.
    /// </summary>
    public const int Height = 200;

    /// <summary>
    /// The map width in pixels.
    /// </summary>
    public const int MapWidth = 2048;

    /// <summary>
    /// The map height in pixels.
    /// </summary>
    public const int MapHeight = 1568;

    /// <summary>
    /// These are the farthest origins that keep the whole view on the map: 1728 across and 1368
    /// down.
    /// </summary>
    private const int LastOriginX = MapWidth - Width;
    private const int LastOriginY = MapHeight - Height;

    private readonly ActorTable _actors;
    private readonly IRequestHost _host;

    /// <summary>
    /// Initializes a viewport over the given engine services.
    /// </summary>
    /// <param name="actors">The actor table, for reading who to center on.</param>
    /// <param name="host">The renderer, for the actual scroll.</param>
    public Viewport(ActorTable actors, IRequestHost host) {
        _actors = actors;
        _host = host;
    }

    /// <summary>
    /// Gets the map coordinate of the view's left edge.
    /// </summary>
    public short X { get; set; }

    /// <summary>
    /// Gets the map coordinate of the view's top edge.
    /// </summary>
    public short Y { get; set; }

    /// <summary>
    /// Gets how far animation moves the view at once.
    /// </summary>
    public short ScrollStep { get; set; }

    /// <summary>
    /// Gets the scroll a move requested and no object command has yet run.
    /// </summary>
    public short Pending { get; set; }

    /// <summary>
    /// Gets the creation of a new object image at a map position, returning its handle.
    /// </summary>
    /// <remarks>
    /// Null until the world is wired up; the renderer creates the image then.
    /// </remarks>
    public Func<int, int, int, int>? Creator { get; set; }

    /// <summary>
    /// Gets the removal of an object image by its visible index.
    /// </summary>
    public Action<int>? Remover { get; set; }

    /// <summary>
    /// Whether a point is strictly inside the view.
    /// </summary>
    public bool ContainsStrictly(int x, int y) {
        // Edges are excluded and compare as 16-bit values, so a point on X or Y itself is outside.
        return (short)x > X && (short)(X + Width) > (short)x
            && (short)y > Y && (short)(Y + Height) > (short)y;
    }

    /// <summary>
    /// Points the view at an actor.
    /// </summary>
    /// <param name="actor">The actor in the active table.</param>
    /// <param name="redraw">Whether to redraw; zero scrolls without painting.</param>
    public void CenterOn(int actor, int redraw) {
        (ushort x, ushort y) = _actors.CachedPosition(actor);

        // The origin is half a view back from the target, rounded down to a multiple of 8, then
        // clamped. x = 1003 gives 843, then 840. x = 100 gives -60, then -64, then 0. x = 2000
        // gives 1840, then 1728.
        X = Clamp((short)(x - Width / 2) & -8, LastOriginX);
        Y = Clamp((short)(y - Height / 2) & -8, LastOriginY);
        ScrollStep = 8;

        // Only a value whose low 16 bits are 1 redraws, so 2 or -1 do not.
        if ((short)redraw == 1) {
            Redraw();
        }

        // Cleared after the move, so a pending scroll never outlives a recentering.
        Pending = 0;
    }

    /// <summary>
    /// Sets where the view is centered.
    /// </summary>
    /// <param name="x">The map x-coordinate to center on.</param>
    /// <param name="y">The map y-coordinate to center on.</param>
    /// <param name="redraw">Whether to redraw; zero scrolls without painting.</param>
    public void SetCamera(int x, int y, int redraw) {
        X = Clamp((short)(x - Width / 2) & -8, LastOriginX);
        Y = Clamp((short)(y - Height / 2) & -8, LastOriginY);
        ScrollStep = 8;

        if ((short)redraw == 1) {
            Redraw();
        }

        Pending = 0;
    }

    /// <summary>
    /// Gets the bitmap cache that is brought up to date before each redraw.
    /// </summary>
    public ViewportCaches? Caches { get; set; }

    /// <summary>
    /// Redraws the view, bringing the bitmaps for what it shows into the renderer's
    /// cache first.
    /// </summary>
    public void Redraw() {
        // Bitmaps are acquired before the renderer paints, so what the view shows is in its cache.
        // With no Caches, the view paints as it is.
        Caches?.Acquire(X, Y);
        _host.RedrawView();
    }

    /// <summary>
    /// Creates a new subject image at a map position, animates it, and removes it
    /// again.
    /// </summary>
    /// <param name="template">The template to create an image of.</param>
    /// <param name="x">The map x-coordinate.</param>
    /// <param name="y">The map y-coordinate.</param>
    /// <param name="force">Whether to go ahead even when the point is off view.</param>
    public void CreateAnimateRemove(int template, int x, int y, int force) {
        bool visible = ContainsStrictly(x, y);

        // Off view and not forced, no image is created at all.
        if (!visible && (short)force == 0) {
            return;
        }

        // A wired-up Creator takes the place of the renderer's own creation.
        int image = Creator?.Invoke((short)template, (short)x, (short)y)
                    ?? _host.CreateView((short)template, (short)x, (short)y);

        // A negative handle means no image was made, so nothing is animated or removed.
        if (image <= -1) {
            return;
        }

        // A forced image off view brings the view to it, redrawn, before it animates.
        if (!visible) {
            CenterOn(image, 1);
        }

        _host.AnimateView(image);
        // The image is animated, then removed through its visible index, then released. With no
        // Remover it is only released.
        Remover?.Invoke(_actors.VisibleIndex(image));
        _host.ReleaseView();
    }

    /// <summary>
    /// Negative origins become 0, and those past last become last.
    /// </summary>
    private static short Clamp(int origin, int last) {
        return (short)(origin < 0 ? 0 : (origin > last ? last : origin));
    }
}
