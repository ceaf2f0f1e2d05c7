using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The panel that shows a short line of text while the program is busy.
/// </summary>
public sealed class BusyLine
{
    /// <summary>The panel's window template.</summary>
    public const int Template = 10501;

    /// <summary>Its screen position.</summary>
    public const int X = 66, Y = 90;

    /// <summary>The frame drawn beneath it.</summary>
    public const int FrameBitmap = 14;

    private readonly GameWorld _world;
    private readonly ScreenOpenServices _services;
    private readonly PopupWindows _popups;

    public BusyLine(GameWorld world, ScreenOpenServices services, PopupWindows popups)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _popups = popups ?? throw new ArgumentNullException(nameof(popups));
    }

    /// <summary>
    /// Open the panel showing <paramref name="text"/>, present it and close it at once.
    /// </summary>
    public void Show(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // When the template cannot be opened, nothing is drawn and nothing is closed.
        var window = _services.OpenWindow(Template, X, Y, _popups.MessageCallback);
        if (window is null)
            return;
        // The frame is drawn before the window's canvas so that the text lands on top of it.
        _world.PartyPresentation.DrawInterfaceBitmap(FrameBitmap, X, Y, 0);
        var canvas = _services.Canvas(window);
        _world.HudText.DrawDescription(canvas, 11270, string.Empty);
        _world.HudText.DrawDescription(canvas, 11270, text);
        _services.Display.Present();
        // The window closes straight after presenting. The line stays on screen only until the
        // next redraw.
        _services.Gui.CloseWindow(window, null);
    }
}
