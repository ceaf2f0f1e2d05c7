using System.Globalization;
using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Presentation.Gui.Interface;

/// <summary>The combat bubbles over the view: a damage number, or the target's mark, drawn over an
/// actor's sprite, held on screen for a while and then taken off again.</summary>
public sealed class CombatBubbles
{
    /// <summary>How long a bubble stays up: forty ticks, as the presentation's fallback holds.</summary>
    private const int HoldTicks = 40;

    private readonly GameWorld _world;
    private readonly CombatBackground _background;
    private readonly GuiArt _art;
    private readonly Action _present;
    private readonly Action<int> _wait;
    private readonly int _page;

    public CombatBubbles(GameWorld world, GraphicsSurfaces surfaces, SurfaceCanvases canvases,
        CombatBackground background, GuiArt art, Action present, Action<int> wait, int page)
    {
        ArgumentNullException.ThrowIfNull(surfaces);
        ArgumentNullException.ThrowIfNull(canvases);
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _background = background ?? throw new ArgumentNullException(nameof(background));
        _art = art ?? throw new ArgumentNullException(nameof(art));
        _present = present ?? throw new ArgumentNullException(nameof(present));
        _wait = wait ?? throw new ArgumentNullException(nameof(wait));
        _page = page;
    }

    /// <summary>The window the bubbles are drawn through; without one, a bubble only takes its time.</summary>
    public IWindowCanvas? Window { get; set; }

    /// <summary>The shift an actor is drawn with on top of its sprite origin (the host's smoothing).</summary>
    public Func<int, (int X, int Y)>? DrawnShift { get; set; }

    /// <summary>The damage number, centred on the target's sprite.</summary>
    public void Number(short damage, short target, ushort mask)
    {
        string text = damage.ToString(CultureInfo.InvariantCulture);
        Show(target, Window?.TextWidth(text) ?? 0, _art.Font.Height, (window, left, top) =>
            window.DrawText(text, left - window.Left, top - window.Top, window.TextColor, window.ShadeColor));
    }

    /// <summary>The target's mark: a frame around its sprite.</summary>
    public void Icon(short slot)
    {
        (sbyte width, sbyte height) = _world.Actors.BitmapSize(slot);
        Show(slot, width, height, (window, left, top) =>
        {
            int x0 = left - window.Left, y0 = top - window.Top, x1 = x0 + width - 1, y1 = y0 + height - 1;
            window.FillRectangle(x0, y0, x1, y0, window.TextColor);
            window.FillRectangle(x0, y1, x1, y1, window.TextColor);
            window.FillRectangle(x0, y0, x0, y1, window.TextColor);
            window.FillRectangle(x1, y0, x1, y1, window.TextColor);
        });
    }

    /// <summary>Draws a width-by-height bubble centred on the actor's sprite as it is shown, presents it,
    /// holds it and puts the view back.</summary>
    private void Show(short actor, int width, int height, Action<IWindowCanvas, int, int> draw)
    {
        if (Window is not { } window || width <= 0 || height <= 0)
        {
            _wait(HoldTicks);
            return;
        }

        (short originX, short originY) = _world.Actors.SpriteOrigin(actor);
        (sbyte spriteWidth, sbyte spriteHeight) = _world.Actors.BitmapSize(actor);
        (int shiftX, int shiftY) = DrawnShift?.Invoke(actor) ?? (0, 0);
        var view = _world.Engine.View;
        int left = originX - view.X + shiftX + (spriteWidth - width) / 2;
        int top = originY - view.Y + shiftY + (spriteHeight - height) / 2;
        _background.Save(_page, left, top, left + width - 1, top + height - 1);
        draw(window, left, top);
        _present();
        _wait(HoldTicks);
        _background.Restore();
        _present();
    }
}
