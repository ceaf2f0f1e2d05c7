using DarkSun.Core.Frontend;
using System;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The pop-up, game menu and message windows of the party screens.
///
/// Each window remembers whether it suspended the scene when it opened; closing such
/// a window refreshes the display, resumes the scene and presents the screen.
/// </summary>
public sealed class PopupWindows
{
    /// <summary>The input mode set when the pop-up window closes.</summary>
    public const int SceneInputMode = 4;
    /// <summary>
    /// Only the value 1 resumes the scene on close. Any other value leaves it suspended.
    /// </summary>
    private const short SuspendedScene = 1;

    /// <summary>The key codes below which a key holds the message, and the mask that
    /// takes the modifier bit off a key.</summary>
    private const ushort HoldKeyLimit = 9;
    /// <summary>
    /// The mask clears bit 0x0800. For example, 0x0803 &amp; 0xF7FF = 3, which is below 9 and
    /// counts down one tick instead of closing.
    /// </summary>
    private const ushort ModifierMask = 0xF7FF;
    private readonly GameWorld _world;
    private readonly GuiManager _gui;
    private readonly GuiDispatcher _dispatcher;
    private readonly IGuiDisplay _display;
    private readonly Action<int> _setInputMode;

    public PopupWindows(GameWorld world,
                        GuiManager gui, GuiDispatcher dispatcher, IGuiDisplay display,
                        Action<int> setInputMode)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _gui = gui ?? throw new ArgumentNullException(nameof(gui));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _display = display ?? throw new ArgumentNullException(nameof(display));
        _setInputMode = setInputMode ?? throw new ArgumentNullException(nameof(setInputMode));
    }

    /// <summary>
    /// Gets or sets the pop-up window.
    /// </summary>
    public GuiOpenWindow? Popup { get; set; }

    /// <summary>
    /// Gets or sets whether the scene is suspended while the pop-up window is open.
    /// </summary>
    public short PopupSuspendedScene { get; set; }

    /// <summary>
    /// Gets or sets the game menu window.
    /// </summary>
    public GuiOpenWindow? GameMenu { get; set; }

    /// <summary>
    /// Gets or sets whether the scene is suspended while the game menu window is open.
    /// </summary>
    public short GameMenuSuspendedScene { get; set; }

    /// <summary>
    /// Gets or sets the message window.
    /// </summary>
    public GuiOpenWindow? Message { get; set; }

    /// <summary>
    /// Gets or sets whether the scene is suspended while the message window is open.
    /// </summary>
    public short MessageSuspendedScene { get; set; }

    /// <summary>
    /// Gets or sets the window the scene's screen is shown in.
    /// </summary>
    public GuiOpenWindow? ActiveScreenWindow { get; set; }

    /// <summary>
    /// Gets or sets whether a held key keeps the message from counting down.
    /// </summary>
    public short HoldCountdown { get; set; }

    /// <summary>
    /// Gets or sets the ticks a message waits on the screen before it disappears on its
    /// own; a key or a control ends it straight away.
    /// </summary>
    public short Countdown { get; set; }

    /// <summary>
    /// Closes the pop-up window: the window, and the suspension when the window
    /// suspended the scene.
    /// </summary>
    public void ClosePopup()
    {
        // The input mode is set back even when no pop-up window is open.
        _setInputMode(SceneInputMode);
        _gui.CloseWindow(Popup, null);
        Popup = null;
        if (PopupSuspendedScene == SuspendedScene) LeaveScene();
        // Cleared after resuming, so a second close does not resume the scene again.
        PopupSuspendedScene = 0;
    }

    /// <summary>
    /// Closes the message window: the countdowns and the idle callback, then the
    /// window and the suspension when the window suspended the scene. The scene's
    /// window is then shown again.
    /// </summary>
    public void CloseMessage()
    {
        // With no message window nothing is reset, not even the countdowns.
        if (Message is null) return;

        HoldCountdown = 0;
        Countdown = 0;
        // The countdowns are reset and the idle callback removed before the window goes.
        _dispatcher.SetIdleCallback(null);
        _gui.CloseWindow(Message, null);
        Message = null;
        if (MessageSuspendedScene == SuspendedScene) LeaveScene();
        // The scene's window is shown only after the scene has resumed.
        if (ActiveScreenWindow is not null)
        {
            _gui.ShowWindow(ActiveScreenWindow);
            _display.Present();
        }
        MessageSuspendedScene = 0;
    }

    /// <summary>
    /// Closes the game menu and its screen's frames, then the window and the suspension
    /// when the window has suspended the scene.
    /// </summary>
    public void CloseGameMenu()
    {
        // Item details close even when no game menu is open.
        if (_world.ItemUse.DetailsOpen) _world.ItemUse.CloseDetails();
        if (GameMenu is null) return;

        // The frames were loaded for the menu's screen.
        _world.ScreenWindow.Frames = null;
        _gui.CloseWindow(GameMenu, null);
        // The screen window is the menu's, so a later CloseMessage has no screen window to show
        // again.
        ActiveScreenWindow = GameMenu = null;
        if (GameMenuSuspendedScene == SuspendedScene) LeaveScene();
        GameMenuSuspendedScene = 0;
    }

    /// <summary>
    /// Answers the messages of the message window.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <returns>The window event.</returns>
    public int MessageCallback(GuiMessage message)
    {
        switch (message.Event)
        {
            case GuiEvent.Close:
                CloseMessage();
                return WindowResult.Closed;

            case GuiEvent.Key:
            {
                var key = (ushort)message.KeyWord;
                // Key words 0 to 8 hold the message and close nothing.
                if (key < HoldKeyLimit)
                {
                    // A hold key keeps the message up.
                    HoldCountdown = 1;
                    return WindowResult.Continue;
                }

                HoldCountdown = 0;
                // Such a key with the modifier bit counts down one tick and leaves the message
                // open.
                if ((key & ModifierMask) < HoldKeyLimit)
                {
                    Countdown--;
                    return WindowResult.Continue;
                }

                // Any other key closes the message straight away.
                return CloseOnInput();
            }

            case GuiEvent.Control:
                return CloseOnInput();

            default:
                // Idle ticks close the message once the countdown has reached zero. A countdown
                // already at zero closes on the next tick.
                if (Countdown == 0)
                {
                    CloseMessage();
                    return WindowResult.Closed;
                }

                // While a key is held nothing counts down.
                if (HoldCountdown == 0) Countdown--;
                return WindowResult.Continue;
        }
    }

    private int CloseOnInput()
    {
        Countdown = 0;
        CloseMessage();
        return WindowResult.Closed;
    }

    /// <summary>
    /// Refreshes the display, resumes the scene and presents the screen.
    /// </summary>
    private void LeaveScene()
    {
        _gui.RefreshDisplay();
        _world.ResumeScene();
        _display.Present();
    }
}
