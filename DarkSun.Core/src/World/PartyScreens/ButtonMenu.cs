using DarkSun.Core.Frontend;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The services a button menu runs out of.
/// </summary>
public sealed record ButtonMenuServices(
    GameWorld World,
    PopupWindows Popups,
    PopupButtonMenu Menu,
    GuiManager Gui,
    GuiManagerServices Services,
    GuiDispatcher Dispatcher,
    InputQueue Input,
    IGuiMessageSource Source,
    IWindowTemplates Templates,
    Func<GuiOpenWindow, int, int, int> Place,
    Action<int, int> SelectCursor,
    IPartyPresentation Presentation,
    Action<int> SetInputMode,
    Func<uint>? FreeMemory = null,
    Action<int>? Fatal = null);

/// <summary>
/// A popup menu of up to three buttons under a title, with an optional cancel
/// button; it runs its own message loop until one is chosen.
/// </summary>
public sealed class ButtonMenu(ButtonMenuServices services)
{
    /// <summary>The cancel control.</summary>
    public const int CancelControl = 10308;

    /// <summary>The title label.</summary>
    public const int TitleControl = 14004;

    /// <summary>The window with three large buttons.</summary>
    public const int LargeWindow = 14000;

    /// <summary>The window with three small buttons.</summary>
    public const int SmallWindow = 14001;

    /// <summary>The first button control of the large and the small window.</summary>
    public const int LargeButtons = 14001, SmallButtons = 14005;

    /// <summary>The longest title shown.</summary>
    public const int TitleLimit = 20;

    /// <summary>The cursor a menu is shown with.</summary>
    public const int DefaultCursor = 6001;

    /// <summary>The free memory thresholds and the message when the popup cannot open.</summary>
    private const int LowMemory = 2112, SmallWindowMemory = 11552, NoRoomMessage = 980;

    /// <summary>
    /// Mode 4 is set only while the title label is written. Every other step of the menu runs in
    /// mode 5.
    /// </summary>
    private const int Buttons = 3, InputModeText = 4, InputModePopup = 5;

    private readonly ButtonMenuServices _services = services ?? throw new ArgumentNullException(nameof(services));

    /// <summary>The menu's position.</summary>
    public short X { get; set; }
    public short Y { get; set; }

    /// <summary>
    /// Run a menu: open the window, show the title and the labels, and run popup
    /// messages until one of its buttons is chosen. An empty label hides its button.
    /// Returns the chosen button — 1 to 3, or 0 for Cancel — or the status of a
    /// failed show or activate.
    /// </summary>
    public int Run(int x, int y, string title, int cancel, params string[] labels)
    {
        ArgumentNullException.ThrowIfNull(title);
        // For example, a 25-character title keeps its first 20 characters.
        if (title.Length > TitleLimit)
            title = title[..TitleLimit];
        X = (short)x;
        Y = (short)y;

        var popups = _services.Popups;
        var gui = _services.Gui;
        var services = _services.Services;

        _services.Input.FlushInput();
        // Clear any outstanding popup message first.
        if (popups.Message is not null)
            popups.CloseMessage();

        // The button control ids depend on which window OpenPopup managed to open: 14005 to 14007
        // for the small window, 14001 to 14003 for the large one.
        int buttons = OpenPopup() == SmallWindow ? SmallButtons : LargeButtons;
        _services.SelectCursor(DefaultCursor, 1);

        _services.Dispatcher.SetIdleCallback(null);
        // When no cancel is offered, the cancel control gets state 1, the same state an empty
        // button gets.
        _services.Menu.CancelRefused = cancel == 0;
        var window = popups.Popup;
        window?.Controls.SetState(CancelControl, _services.Menu.CancelRefused ? 1 : 0);
        for (int i = 0; i < Buttons; i++)
        {
            string? label = i < labels.Length ? labels[i] : null;
            // The hotkey is the low byte of the label's first character. An empty or missing label
            // has no hotkey.
            _services.Menu.Hotkeys[i] = label is { Length: > 0 } ? (byte)label[0] : (byte)0;
            if (string.IsNullOrEmpty(label))
            {
                window?.Controls.SetState(buttons + i, 1);
                Label(window, buttons + i, string.Empty);
            }
            else
            {
                window?.Controls.SetState(buttons + i, 0);
                Label(window, buttons + i, label);
            }
        }
        // The title is blanked before the window is shown and written only afterwards, in text
        // input mode.
        Label(window, TitleControl, string.Empty);
        GuiWindowCallbacks.SetBeforeControlsCallback(window, popup =>
            PopupCallbacks.DrawBackdrop(_services.Presentation, popup.X, popup.Y));

        _services.SetInputMode(InputModePopup);
        int showStatus = gui.ShowWindow(window);
        // The window is activated only when showing it succeeded.
        if (showStatus == 0)
            showStatus = gui.ActivateWindow(window);
        _services.SetInputMode(InputModeText);
        Label(window, TitleControl, title);
        _services.SetInputMode(InputModePopup);
        services.Display.Present();

        // The loop runs until the menu's Answer leaves -1. A message is handed on only when the
        // modal run returns 0.
        do
        {
            if (GuiModal.Run(_services.Source, window?.MessageCallback, out var message) == 0)
                _services.Menu.Callback(message);
        }
        while (_services.Menu.Answer == -1);

        short answer = _services.Menu.Answer;
        // Answers 1 to 3 map to the first to third button, so answer 2 in the small window is
        // control 14006. Answer 0 maps to the cancel control.
        int button = answer != 0 ? buttons + answer - 1 : CancelControl + answer;
        // Each state change is presented on its own, so both states reach the screen.
        window?.Controls.SetState(button, 4);
        services.Display.Present();
        window?.Controls.SetState(button, 5);
        services.Display.Present();

        popups.ClosePopup();
        var screen = popups.ActiveScreenWindow;
        if (screen is not null)
        {
            gui.ShowWindow(screen);
            services.Display.Present();
        }
        // A failed show or activate still runs the message loop, but its status is returned in
        // place of the answer.
        return showStatus == 0 ? answer : showStatus;
    }

    /// <summary>
    /// Open the popup — the large menu where free memory is roomy, the small one
    /// below that — and clear its buttons. The scene is suspended first unless it is
    /// already a popup scene; with too little memory, or when the popup cannot be
    /// read or placed, the fatal handler is called.
    /// </summary>
    public int OpenPopup()
    {
        int window = LargeWindow;
        int buttons = LargeButtons;
        // Scene mode 2 is already a popup scene and is not suspended again.
        if (_services.World.SceneMode != 2)
        {
            // Remember that a popup suspended the scene.
            _services.Popups.PopupSuspendedScene = 1;
            _services.World.SuspendScene();
        }
        // Without a memory probe, memory counts as unlimited and the large window is used.
        uint memory = _services.FreeMemory?.Invoke() ?? uint.MaxValue;
        // Below 2112 bytes the popup is fatal. From 2112 to 11551 the small window opens, and from
        // 11552 up the large one.
        if (memory >= LowMemory)
        {
            if (memory < SmallWindowMemory)
            {
                window = SmallWindow;
                buttons = SmallButtons;
            }
            _services.Popups.Popup = _services.Templates.Read(window);
            var popup = _services.Popups.Popup;
            if (popup is not null && _services.Place(popup, X, Y) == 0)
            {
                popup.Controls.SetState(CancelControl, 0);
                for (int i = 0; i < Buttons; i++)
                {
                    Label(popup, buttons + i, string.Empty);
                    popup.Controls.SetState(buttons + i, 1);
                }
                return window;
            }
        }

        (_services.Fatal ?? (message => throw new ScriptFatalException($"Fatal error, message 0x{message:X}: the popup could not be opened.")))(NoRoomMessage);
        return window;
    }

    /// <summary>
    /// Set a button's label through the GUI services.
    /// </summary>
    private void Label(GuiOpenWindow? window, int control, string text)
    {
        var services = _services.Services;
        window?.SetButtonLabel(control, text, services.Draw,
            services.Interaction.Target as GuiControlRecord, services.Errors);
    }
}
