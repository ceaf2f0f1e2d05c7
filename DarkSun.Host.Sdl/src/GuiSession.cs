using DarkSun.Content;
using DarkSun.Content.Graphics;
using DarkSun.Core.Audio;
using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.PartyScreens;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui;
using DarkSun.Presentation.Gui.Inventory;

namespace DarkSun.Host.Sdl;

/// <summary>The GUI frontend of the port running in the window: the game's
/// own windows (the same <see cref="GuiStack"/> the headless replay drives)
/// under an SDL window, fed by the keyboard and mouse
/// (<see cref="SdlInput"/> filling the stack's input queue).</summary>
internal sealed class GuiSession : IDisposable, IReplaySeam<Func<GuiMessage>>
{
    /// <summary>The original's 320x200 playfield, the size <see cref="GuiStack.Create"/> builds its buffers at.</summary>
    private const int StackWidth = 320;
    private const int StackHeight = 200;

    /// <summary>The stack clock's rate: 24 counts a second.</summary>
    private const int BlinkRate = 24;

    /// <summary>The VGA retrace rate: the window's frames wait a whole
    /// number of retraces between their draws, the game's own cadence.</summary>
    private const int RetracesPerSecond = 70;

    private readonly SdlDisplay _display;
    private readonly bool _ownsDisplay;

    // The palette object the screen currently shows, and the DAC version it
    // was written at.
    private Palette? _shown;
    private int _shownVersion;

    public GuiSession(string folder, bool visible, Action<int>? fatal = null)
        : this(GuiGameResources.Open(folder), new SdlDisplay(StackWidth, StackHeight, visible), ownsDisplay: true, fatal)
    {
    }

    public GuiSession(GuiGameResources resources, SdlDisplay display, bool ownsDisplay = false, Action<int>? fatal = null)
    {
        _display = display;
        _ownsDisplay = ownsDisplay;
        // The DAC must exist before the stack, which fades through it, and before the screen.
        Dac = new VgaDac();

        // The stack fades through the DAC, reports fatal stops through the
        // session's hook, and reads its clock at the blink rate.
        Stack = GuiStack.Create(resources, new GuiStackOptions(
            Dac: Dac,
            Fatal: fatal,
            Clock: () => (uint)(Environment.TickCount64 * BlinkRate / 1000)));
        Screen = new SdlScreen(display, Dac);
        Input = new SdlInput(Stack.Input, SdlInput.CurrentShift());

        // The game's own frame clock: the frames wait a whole number of
        // retraces between their draws. An invisible window does not wait.
        Stack.WaitRetraces = retraces =>
        {
            if (_display.IsVisible)
            {
                // The wait is retraces over 70 seconds: 7 retraces are 100 ms.
                TickPacer.WaitUntil(System.Diagnostics.Stopwatch.GetTimestamp()
                    + retraces * System.Diagnostics.Stopwatch.Frequency / RetracesPerSecond);
            }
        };

        // The pointer the window last knew, when it has one, so the input
        // starts from the cursor's place rather than the top-left corner.
        if (display.TryMousePicture(out var px, out var py))
        {
            Input.Place(px, py);
        }
    }

    /// <summary>Gets the game's own window stack, the same one the headless replay uses.</summary>
    public GuiStack Stack { get; }

    /// <summary>Gets the stable game-side message answer seam. Normal mode
    /// leaves it empty.</summary>
    internal Func<GuiMessage>? HiddenModalAnswer { get; private set; }

    Func<GuiMessage>? IReplaySeam<Func<GuiMessage>>.Answer
    {
        get => HiddenModalAnswer;
        set => HiddenModalAnswer = value;
    }

    /// <summary>Gets the VGA DAC the palette resources write through.</summary>
    public VgaDac Dac { get; }

    /// <summary>Gets the stack-to-pixel-buffer-to-texture presenter.</summary>
    public SdlScreen Screen { get; }

    /// <summary>Gets the keyboard/mouse feed into the stack's input queue.</summary>
    public SdlInput Input { get; }

    /// <summary>Gets the SDL window handle (0 for a headless presenter).</summary>
    public nint Window => _display.Window;
    internal nint Renderer => _display.Renderer;
    internal bool Vsync => _display.Vsync;
    internal int RefreshRate => _display.RefreshRate;

    /// <summary>Replaces the palette the screen shows with another set of DAC
    /// values.</summary>
    public void UsePalette(Palette palette)
    {
        ArgumentNullException.ThrowIfNull(palette, nameof(palette));
        // Skips the write only when both the palette object and the DAC version match; a DAC
        // changed since then is written again.
        if (ReferenceEquals(_shown, palette) && _shownVersion == Dac.Version)
        {
            return;
        }

        // All 256 entries are written.
        for (var index = 0; index < 256; index++)
        {
            Dac.Write(index, palette[index].Red, palette[index].Green, palette[index].Blue);
        }

        _shown = palette;
        _shownVersion = Dac.Version;
    }

    /// <summary>Re-reads the shown palette's DAC values into the screen, for a
    /// revised palette without swapping to a different Palette object.</summary>
    public void ReloadPalette(Palette palette)
    {
        ArgumentNullException.ThrowIfNull(palette, nameof(palette));
        // Clearing the shown object forces UsePalette to write even the same palette again.
        _shown = null;
        UsePalette(palette);
    }

    /// <summary>Steps the colour-cycle schedule one frame into the display's
    /// DAC, keeping the shown palette's version in step when nothing else
    /// changed it.</summary>
    public void StepCycles(PaletteCycles cycles)
    {
        ArgumentNullException.ThrowIfNull(cycles, nameof(cycles));
        // Read before the cycle step. If the DAC still matched the shown palette, the cycled
        // colours count as part of it, so UsePalette with that palette does not undo them.
        var unchanged = _shownVersion == Dac.Version;
        cycles.Tick(Dac);

        if (unchanged)
        {
            _shownVersion = Dac.Version;
        }
    }

    /// <summary>Gets whether the window is visible.</summary>
    public bool Visible => _display.IsVisible;

    /// <summary>Gets the stack's screen open services.</summary>
    public ScreenOpenServices Screens => Stack.Screens;

    /// <summary>Attaches the session to a world: the world's party windows
    /// go through this stack's manager from here on.</summary>
    public void Attach(GameWorld world)
    {
        ArgumentNullException.ThrowIfNull(world, nameof(world));
        world.PartyGui = Stack.Manager;
    }

    /// <summary>Drains the window's SDL events into the stack's input queue.</summary>
    /// <returns>False once the window is closed.</returns>
    public bool Pump()
    {
        while (true)
        {
            var polled = SdlNative.SDL_PollEvent(out var sdlEvent);
            if (!polled)
            {
                break;
            }

            if (sdlEvent.Type == SdlNative.EventQuit)
            {
                // A quit returns at once; events behind it stay in SDL's queue.
                return false;
            }

            // A problem report takes the event before the game's input does.
            if (ProblemReport.Take(sdlEvent))
            {
                continue;
            }

            Input.Handle(sdlEvent);
        }

        return true;
    }

    /// <summary>Gets how many frames this window has presented.</summary>
    public int Presented { get; private set; }

    /// <summary>
    /// Presents the stack's current screen buffer.
    /// </summary>
    public void Present()
    {
        Presented++;
        Screen.Present(Stack.Screen);
    }

    /// <summary>
    /// Runs one frame: the stack redraws its dirty windows into the screen buffer
    /// and the window presents it.
    /// </summary>
    public int Step()
    {
        var rows = Stack.Step();
        Present();
        return rows;
    }

    /// <summary>Reads back the presented frame: the ARGB buffer.</summary>
    public uint[] Capture()
    {
        return Screen.Argb;
    }

    /// <summary>Releases the SDL window and renderer.</summary>
    public void Dispose()
    {
        // A display passed in by the caller is left for the caller to dispose.
        if (_ownsDisplay)
        {
            _display.Dispose();
        }
    }
}

/// <summary>
/// The character screens mounted over a game's world.
/// </summary>
internal static class GuiSessionScreens
{
    /// <summary>Builds the game's character screens over <paramref name="game"/>,
    /// with the folder's executable tables, and attaches the session to the
    /// game's world.</summary>
    public static GuiCharacterScreens CharacterScreens(
        this GuiSession session,
        GameSession game,
        string folder,
        IReadOnlyList<DarkSun.Content.Gff.GffArchive> objects)
    {
        ArgumentNullException.ThrowIfNull(session, nameof(session));
        ArgumentNullException.ThrowIfNull(game, nameof(game));
        // The world's party windows go through this stack before the screens are built over it.
        session.Attach(game.World);
        var executable = GameFiles.ReadExecutable(folder);
        return new GuiCharacterScreens(session.Stack, game.World, CreationTables.FromExecutable(executable), objects);
    }
}
