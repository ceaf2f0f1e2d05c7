using System;
using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// A modal popup message window: the text is shown and the window stands until its
/// countdown runs out.
/// </summary>
public sealed class MessageWindow
{
    public const int Template = 10501;

    public const short CountdownStart = 10000;

    private readonly GameWorld _world;
    private readonly ScreenOpenServices _services;
    private readonly PopupWindows _popups;
    private readonly GuiPollMessage _poll;

    public MessageWindow(GameWorld world, ScreenOpenServices services,
        PopupWindows popups, GuiPollMessage poll)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _popups = popups ?? throw new ArgumentNullException(nameof(popups));
        _poll = poll ?? throw new ArgumentNullException(nameof(poll));
    }

    /// <summary>Sets the screen behind the message aside while it stands.</summary>
    public Action? Hold { get; set; }

    /// <summary>Restores the screen behind the message.</summary>
    public Action? Release { get; set; }

    /// <summary>Opens the message window and waits until it closes.</summary>
    public void Show(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A message window that already stands is waited out first.
        if (_popups.Message is { } orphaned)
        {
            // A message that is still standing is run until its countdown reaches zero before the
            // new one opens.
            Run(orphaned);
        }

        _popups.HoldCountdown = 0;

        if (_world.SceneMode != SceneModes.Suspended)
        {
            // The flag is set only when the scene is suspended here, not when it already was.
            _popups.MessageSuspendedScene = 1;
            _world.SuspendScene();
        }

        Hold?.Invoke();
        // Input is flushed so keys pressed earlier cannot reach the new popup.
        _services.Input.FlushInput();

        var window = _services.OpenWindow(Template, 66, 90, _popups.MessageCallback);
        // This is stored even when null, so a failed open does not leave the previous window
        // recorded.
        _popups.Message = window;
        if (window is null)
        {
            // Release runs on every path that ran Hold.
            Release?.Invoke();
            return;
        }

        _world.PartyPresentation.DrawInterfaceBitmap(14, window.X, window.Y, 0);
        _services.Display.Present();

        Release?.Invoke();

        _services.SelectCursor(6001, 1);
        var surface = _services.Canvas(window);

        // An empty description is drawn first to clear the area before the text.
        _world.HudText.DrawDescription(surface, 11270, string.Empty);
        _world.HudText.DrawDescription(surface, 11270, text);
        // Run returns only once Countdown is zero again.
        _popups.Countdown = CountdownStart;
        _services.Dispatcher.SetIdleCallback(_popups.MessageCallback);

        Run(window);
        _popups.CloseMessage();
    }

    /// <summary>The modal wait: polled while the countdown runs, each message handed to the callback.</summary>
    private void Run(GuiOpenWindow window)
    {
        do
        {
            // The stored window is polled while it is set. Messages reach the callback only while
            // Message is non-null.
            if (_poll((_popups.Message ?? window), out var message) == 0
                && _popups.Message is not null)
            {
                _popups.MessageCallback(message);
            }
        }
        while (_popups.Countdown != 0);
    }
}
