using DarkSun.Content.Gff;
using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;
using DarkSun.Persistence;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui;
using DarkSun.Core.Text;
using System;
using System.Collections.Generic;

namespace DarkSun.Host.Sdl;

/// <summary>The save and load dialog (window 3009), laid out on the same GUI stack the inventory dialogs use.</summary>
internal sealed class SaveMenuWindow : ISaveMenuScreen, ISaveMenuServices
{
    private readonly GuiStack _stack;
    private readonly SaveDialogPaint _paint;
    private GuiOpenWindow? _window;
    private SaveMenu? _menu;
    /// <summary>
    /// The game paused under a save; it stays null for a load, so the preference, message and leave
    /// services touch no world then.
    /// </summary>
    private GameSession? _suspended;
    // Where the dialog sits on the picture.
    private (int X, int Y, int Width, int Height) _frame;
    private SdlInput? _pointer;
    /// <summary>
    /// The global handler that was in place before this dialog routed keys, put back on close.
    /// </summary>
    private Func<GuiMessage, int>? _previousGlobal;
    /// <summary>
    /// Keeps the handler chain one deep: set on routing, cleared on close.
    /// </summary>
    private bool _routing;

    /// <summary>The window's resource id.</summary>
    public const int Template = 3009;

    /// <summary>The bitmap number of the dialog's backdrop picture.</summary>
    private const int BackdropBitmap = 3009;

    /// <summary>The GUI input mode set while the dialog is open.</summary>
    private const int InputMode = 4;

    /// <summary>Where the window is placed on the picture.</summary>
    private const int WindowX = 0, WindowY = 10;

    /// <summary>The icon the first of the two icon buttons shows when the dialog loads.</summary>
    private const int LoadIcon = 6030;

    /// <summary>Creates the dialog on a new GUI stack built over the art's resources.</summary>
    /// <param name="art">The archives the dialog's art comes from.</param>
    public SaveMenuWindow(GuiArt art, string saveFolder, string pathPrefix = "")
        : this(GuiStack.Create(new GuiGameResources((art ?? throw new ArgumentNullException(nameof(art))).Resource, null),
            new GuiStackOptions(Fatal: Fatal)), saveFolder, pathPrefix) { }

    /// <summary>
    /// A GUI failure throws instead of letting the dialog carry on half built.
    /// </summary>
    private static void Fatal(int message) => throw new InvalidOperationException($"The save window's GUI failed (message 0x{message:X}).");

    /// <summary>Creates the dialog on an existing GUI stack.</summary>
    /// <param name="saveFolder">Where the save files live.</param>
    public SaveMenuWindow(GuiStack stack, string saveFolder, string pathPrefix = "")
    {
        _stack = stack ?? throw new ArgumentNullException(nameof(stack));
        Slots = new SaveSlots(saveFolder);
        PathPrefix = pathPrefix;
        _paint = new SaveDialogPaint(new PieceBitmaps(new Backdrop(stack)));
    }

    /// <summary>
    /// Only piece 17 has a picture, the window's own bitmap; every other piece reads as null.
    /// </summary>
    private sealed class Backdrop(GuiStack stack) : IPieceBitmapSource
    {
        public IPieceBitmap? Read(int index) =>
            index is 17 ? stack.Inventory.Resources.ReadBitmap(Template, false) : null;
    }

    /// <summary>Where the save files live by default: the DSUN_SAVES folder when set, otherwise a folder under the user's local application data.</summary>
    public static string DefaultFolder() =>
        Environment.GetEnvironmentVariable("DSUN_SAVES") is { Length: > 0 } file ? file :
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DarkSunRewrite", "saves");

    /// <summary>The prefix put before the save files' names.</summary>
    public string PathPrefix { get; }

    /// <summary>The save slots in the save folder.</summary>
    public SaveSlots Slots { get; }

    /// <summary>Whether the dialog is open.</summary>
    public bool Active => _menu?.IsOpen ?? false;

    /// <summary>The dialog's own state machine, once the dialog has been opened.</summary>
    public SaveMenu? Menu => _menu;

    /// <summary>The stack the dialog draws through.</summary>
    public GuiStack Stack => _stack;

    /// <summary>The open window, if any.</summary>
    public GuiOpenWindow? Window => _window;

    /// <summary>The status line the picture prints.</summary>
    public string Status { get; private set; } = "";

    /// <summary>Called with the path of the saved game to load.</summary>
    public Action<string>? LoadRequested { get; set; }

    /// <summary>Fires when the dialog closes either way: `true` for a load (the caller's frame is stale now), `false` for a cancel.</summary>
    public Action<bool>? Finished { get; set; }

    /// <summary>Whether the caller has asked the dialog to stop.</summary>
    public bool Stopped { get; set; }

    /// <summary>Opens the dialog over a live game: a save needs one to save.</summary>
    public bool Open(GameSession? session, bool load)
    {
        // A save refuses without a game, but a load may open with none.
        if (!load && session is null) { Status = "there is no game to save"; return false; }
        // An earlier window is closed and the previous global handler restored before anything is
        // rebuilt.
        CloseWindow();
        // Only a save suspends the scene; Left resumes it.
        _suspended = !load ? session : null;
        _suspended?.World.SuspendScene();
        // The load callback hands the path to LoadRequested and reports success; the CHARSAVE.GFF
        // path exists only when a game is running.
        var backend = new SaveMenuDisk(Slots, session?.World, session?.World.Regions.Banks as RegionBanks,
            (_, path) => { LoadRequested?.Invoke(path); return true; }, PathPrefix,
            session is { } live ? System.IO.Path.Combine(live.Folder, "CHARSAVE.GFF") : null);
        var window = _stack.Resources.Read(Template);
        if (window is null) { Abandon(); Status = "the game has no window 3009"; return false; }
        // The menu exists before the window's callback is set, since the callback forwards to it.
        _menu = new SaveMenu(backend, this, this);
        _stack.SetInputMode(InputMode);
        // Draw copies only this rectangle, at the window's placement and the body's size.
        _frame = (WindowX, WindowY, window.Body.Width, window.Body.Height);
        // Both calls return zero on success.
        if (_stack.Opener.Place(window, WindowX, WindowY) != 0 || GuiWindowCallbacks.SetMessageCallback(window, Callback) != 0)
        { Abandon(); Status = "the window could not be built"; return false; }
        _window = window;
        // Keys are routed only once the window is built.
        RouteKeys();
        // The backdrop paints under the window before its controls, so the window moves it too.
        GuiWindowCallbacks.SetBeforeControlsCallback(window, over => _paint.Paint(over.X, over.Y));
        // In load mode the two icon buttons 2056 and 2057 show icons 6030 and 6031.
        if (load)
        {
            _window.SetButtonIcon(2056, LoadIcon, _stack.Resources, _stack.Services.Draw, null, _stack.Errors);
            _window.SetButtonIcon(2057, 6031, _stack.Resources, _stack.Services.Draw, null, _stack.Errors);
        }
        _menu.Open(load);
        _stack.CursorImages.Select(6001, 1);
        Status = load ? "load: pick a game" : "save: pick a slot and type a caption";
        return true;
    }

    /// <summary>Resumes the scene a failed open suspended.</summary>
    private void Abandon()
    {
        if (_suspended is { } session) { _suspended = null; session.World.ResumeScene(); }
    }

    /// <summary>Moves the pointer, finishing the hover.</summary>
    public void Move(int x, int y)
    {
        // Unlike Click and Key, this runs even while the dialog is closed.
        Pointer.Move(x, y);
        GuiInputPump.Run(_stack);
    }

    /// <summary>Presses and releases one button on a picture point.</summary>
    public void Click(int x, int y, bool right)
    {
        if (!Active) return;
        // SDL's button numbers: 1 is the left button, 3 the right.
        byte button = right ? (byte)3 : (byte)1;
        // The move comes first so the press and release land on the point being clicked.
        Pointer.Move(x, y); Pointer.Button(button, true, x, y); Pointer.Button(button, false, x, y);
        GuiInputPump.Run(_stack);
    }

    /// <summary>Passes a key to the dialog, when it has a key word for it.</summary>
    public void Key(int symbol)
    {
        // Keys with no key word never reach the dialog.
        if (!Active || SdlInput.KeyWordOf(symbol) is not { } word) return;
        Pointer.KeyWord(word);
        GuiInputPump.Run(_stack);
    }

    /// <summary>
    /// Made on first use, over the stack's input.
    /// </summary>
    private SdlInput Pointer => _pointer ??= new SdlInput(_stack.Input);

    /// <summary>The scancode the dialog responds to, or none.</summary>
    internal static ushort? Word(int symbol) => SdlInput.KeyWordOf(symbol);

    /// <summary>Copies the dialog's area of the GUI screen onto the canvas and marks it covered.</summary>
    public void Draw(IndexedCanvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        if (_window is null) return;
        // The cursor is taken off before the copy and put back after, so the copied pixels hold
        // the dialog without it.
        _stack.Cursor.EraseIfPagesAgree();
        var rect = _stack.Screen;
        var (areaX, areaY, areaWidth, areaHeight) = _frame;
        // Clipped to the canvas; the screen is indexed with its own width, so the frame must lie
        // inside it.
        for (var y = areaY; y < areaY + areaHeight && y < canvas.Height; y++)
            for (var x = areaX; x < areaX + areaWidth && x < canvas.Width; x++)
            { canvas.Pixels[y * canvas.Width + x] = rect.Pixels[y * rect.Width + x]; canvas.Covered[y * canvas.Width + x] = true; }
        _stack.Cursor.DrawIfPagesAgree();
    }

    private int Callback(GuiMessage message)
    {
        // Messages that arrive before the first open are answered with zero.
        if (_menu is null) return 0;
        if (message[0] == GuiEvent.Control) Status = $"click: control {message[1]}";
        return _menu.Callback(message);
    }

    /// <summary>Routes key events to the dialog while it is open; every other message goes to the previous global handler.</summary>
    private void RouteKeys()
    {
        if (_routing) return; // one chain: an open again reuses it
        _routing = true;
        _previousGlobal = _stack.Dispatcher.GlobalHandler;
        _stack.Dispatcher.SetGlobalHandler(message =>
            message[0] is GuiEvent.Key && Active ? Callback(message) : _previousGlobal?.Invoke(message) ?? 0);
    }

    private void CloseWindow()
    {
        // The previous handler is restored before the window closes.
        if (_routing) { _routing = false; _stack.Dispatcher.SetGlobalHandler(_previousGlobal); }
        if (_window is { } window)
        {
            // The field is cleared first, so anything the close sets off sees no open window.
            _window = null;
            _stack.Manager.CloseWindow(window, null);
        }
    }

    void ISaveMenuScreen.Opened(bool load)
    {
        if (_window is { } window)
        {
            _stack.Manager.ShowWindow(window);
            _stack.KeyTarget.Window = window;
            _stack.Display.Present();
        }
    }

    void ISaveMenuScreen.Closed() => CloseWindow();

    void ISaveMenuScreen.ControlState(int control, int state)
    {
        // A failed state change leaves the button undrawn.
        if (_window is not { } window || window.Controls.SetState(control, state) != 0) return;
        _stack.RedrawShownButton(window, control);
    }

    /// <summary>
    /// Slot buttons are numbered from 2059, so slot 1 is control 2060.
    /// </summary>
    void ISaveMenuScreen.SlotText(int slot, string caption) =>
        _window?.SetButtonLabel(2059 + slot, caption, _stack.Services.Draw,
            _stack.Interaction.Target as GuiControlRecord, _stack.Errors);

    void ISaveMenuScreen.SetEditText(string text)
    {
        if (_window is { } window)
            _stack.Manager.SetEditText(window, 4001, System.Text.Encoding.Latin1.GetBytes(text));
    }

    string ISaveMenuScreen.GetEditText()
    {
        if (_window is not { } window) return "";
        // At most 44 bytes are read into 45, so the last byte stays zero and the caption ends at
        // the first zero.
        var buffer = new byte[45];
        if (_stack.Manager.GetEditText(window, 4001, buffer, 44) != 0) return "";
        var length = Array.IndexOf<byte>(buffer, 0);
        return System.Text.Encoding.Latin1.GetString(buffer, 0, length < 0 ? buffer.Length : length);
    }

    void ISaveMenuScreen.FocusEdit()
    {
        if (_window is { } window) _stack.Manager.FocusEdit(window, 4001);
    }

    void ISaveMenuScreen.Refresh() => _stack.Display.Present();

    void ISaveMenuServices.Delay(int ticks) => _stack.Delay(ticks);

    void ISaveMenuServices.Message(SaveMenuMessage message)
    {
        // The status line; a finished save and a failed one also go to the game's message bar.
        Status = message switch { SaveMenuMessage.Saving => "Saving game", SaveMenuMessage.Saved => "Game saved", SaveMenuMessage.SaveFailed => OriginalText.Get(OriginalMessage.SaveFailed), _ => "Loading game" };
        // The message bar is reached only through a suspended game, so a load shows nothing there.
        if (message is SaveMenuMessage.Saved or SaveMenuMessage.SaveFailed) _suspended?.World.CombatHost.Message(OriginalText.Get(message == SaveMenuMessage.Saved ? OriginalMessage.GameSaved : OriginalMessage.SaveFailed));
    }

    void ISaveMenuServices.RestorePreferences(ReadOnlySpan<byte> frame)
    {
        // Preferences apply only to a suspended game and are null for a load.
        if (_suspended is { } s) SavedPreferences.Apply(s.World, frame, s.Sound?.Settings);
    }

    byte[]? ISaveMenuServices.Preferences() => _suspended is { } session ? SavedPreferences.Build(session.World, session.Sound?.Settings) : null;

    bool ISaveMenuServices.Stopped => Stopped;

    void ISaveMenuServices.EndProgram()
    {
        // The game keeps running: only the dialog flag of the suspended game is cleared.
        if (_suspended is { } session) session.World.Screens.Dialog = false;
        Finished?.Invoke(true);
    }

    void ISaveMenuServices.Left(bool confirmed)
    {
        // A cancel clears the caller's stop request.
        if (!confirmed) Stopped = false;
        if (_suspended is { } session)
        {
            // Cleared before resuming, so a second Left does not resume the scene twice.
            _suspended = null;
            session.World.ResumeScene();
            // A confirmed leave centres the view on the selected character.
            if (confirmed) session.World.Engine.View.CenterOn(session.World.Registers.SelectedActor, 1);
        }
        // Fires whether or not a game was suspended.
        Finished?.Invoke(confirmed);
    }
}
