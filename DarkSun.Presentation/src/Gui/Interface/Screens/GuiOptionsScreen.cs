using DarkSun.Core.Audio;
using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.PartyScreens;
using DarkSun.Presentation.Gui.Inventory;

namespace DarkSun.Presentation.Gui.Interface.Screens;

/// <summary>
/// The options screen wired as a resumable GUI window: registers its routines to the help and key handles, and builds the help
/// wrapper and the message wrapper the buttons and keys reach, each over the GUI canvas pools.
/// </summary>
public sealed class GuiOptionsScreen
{
    /// <summary>
    /// Digital status value treated as "playing" by both opener checks below.
    /// </summary>
    private const int PlayingStatus = 2;
    /// <summary>
    /// Volume the opener gets when music is off or not playing.
    /// </summary>
    private const byte NoVolume = 255;
    private readonly GuiStack _stack;
    private readonly GameWorld _world;
    private readonly SoundEngine _sound;
    private readonly OptionsWindow _window;
    private readonly OptionsOpener _opener;
    private readonly OptionsPages _pages;
    private readonly OptionsMessage _message;
    private readonly OptionsHelp _help;

    public GuiOptionsScreen(
        GuiStack stack,
        GameWorld world,
        ScreenOpenServices services,
        AudioSettings audio,
        SoundEngine sound,
        Func<IHudCallbacks> hud,
        Action openCommandBar)
    {
        _stack = stack ?? throw new ArgumentNullException(nameof(stack));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _sound = sound ?? throw new ArgumentNullException(nameof(sound));
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(audio);
        ArgumentNullException.ThrowIfNull(hud);
        GuiInventoryKit kit = stack.Inventory;
        MusicState music = world.Engine.Music;
        var bar = new SliderBar(kit.Resources, kit.Bars);
        // The Host reads _stack and _sound only when an event fires, and both are assigned above.
        _window = new OptionsWindow(world.HudText, music, new SoundGate(music)) { Host = new Host(this) };
        _pages = new OptionsPages(_window, world.HudText, audio, bar, kit.Pieces);
        _help = new OptionsHelp(world.HudText);
        // The display, input and track delegates capture the stack and the sound engine. Each call
        // goes to them at that moment.
        _message = new OptionsMessage(world, _window, _pages, audio, music, sound, bar, new OptionsMessageServices(
            new LazyHud(hud),
            () => stack.Manager.RefreshDisplay(),
            openCommandBar,
            () => stack.Display.Present(),
            () => stack.Input.FlushInput(),
            (track, volume) => sound.PlayTrack(track, volume)));
        // This help handle number must match the one passed to ScreenHandles below, or hover help
        // will not reach _help.
        kit.Handles.Register(522968u, message => _help.Hover(Words(message)));
        kit.Handles.Register(523636u, message => _pages.Key(Words(message)));
        // The two status delegates run on every open, so they report the device's state at that
        // time.
        _opener = new OptionsOpener(
            world,
            _window,
            music,
            audio,
            sound,
            services,
            new ScreenHandles(
                _message.Message,
                shown => _pages.Redraw(kit.Canvas(shown)),
                shown => kit.Pieces.DrawWindowFrame(shown.X, shown.Y),
                522968u),
            () => sound.Device.DigitalStatus() == PlayingStatus,
            () => music.Enabled && sound.Device.DigitalStatus() == PlayingStatus ? PlayingVolume(sound) : NoVolume);
    }

    private static byte PlayingVolume(SoundEngine sound)
    {
        // A negative sequence volume falls back to the stored MusicVolume. A non-negative one is
        // cast to byte, so 300 would become 44.
        int volume = sound.Device.SequenceVolume(sound.ActiveSequence);
        return volume < 0 ? sound.MusicVolume : (byte)volume;
    }

    /// <summary>
    /// The open options window's framework handle, or <see langword="null"/>.
    /// </summary>
    public GuiOpenWindow? GuiWindow => (_window.Window as GuiWindowCanvas)?.Window;

    /// <summary>
    /// The options window the screen builds.
    /// </summary>
    public OptionsWindow Window => _window;

    /// <summary>
    /// The options pages.
    /// </summary>
    public OptionsPages Pages => _pages;

    /// <summary>
    /// The options message wrapper.
    /// </summary>
    public OptionsMessage Message => _message;

    /// <summary>
    /// Opens the options window for the in-game Options button.
    /// </summary>
    public void Open()
    {
        _opener.Open();
    }

    /// <summary>
    /// Each message word is cast to short, so values above 32767 come out negative.
    /// </summary>
    private static short[] Words(GuiMessage message) => message.ToArray().Select(word => (short)word).ToArray();

    /// <summary>
    /// Bridges the options window's events into the GUI runtime: closing windows, playing effects and setting redraw handlers.
    /// </summary>
    private sealed class Host : IOptionsScreen
    {
        private readonly GuiOptionsScreen _screen;

        public Host(GuiOptionsScreen screen)
        {
            _screen = screen;
        }

        public void CloseWindow(IWindowCanvas window)
        {
            // Only GUI canvases have a framework window; any other canvas is left open.
            if (window is GuiWindowCanvas canvas)
            {
                _screen._stack.Manager.CloseWindow(canvas.Window);
            }
        }

        public void PlayEffect(byte sound)
        {
            // Every options effect plays with the same pair of extra arguments.
            _screen._sound.Play(sound, 6000, 6001);
        }

        public void SetRedrawCallback(IWindowCanvas window, Func<IWindowCanvas, int>? callback)
        {
            if (window is not GuiWindowCanvas canvas)
            {
                return;
            }

            GuiInventoryKit kit = _screen._stack.Inventory;
            // A null callback clears the after-controls hook. Otherwise each redraw wraps the
            // shown window in a fresh canvas before calling back.
            GuiWindowCallbacks.SetAfterControlsCallback(
                canvas.Window,
                callback == null
                    ? null
                    : shown => callback(kit.Canvas(shown)));
        }
    }

    /// <summary>
    /// Resolves the scene's HUD callbacks at ask time.
    /// </summary>
    private sealed class LazyHud : IHudCallbacks
    {
        private readonly Func<IHudCallbacks> _hud;

        public LazyHud(Func<IHudCallbacks> hud)
        {
            _hud = hud;
        }

        /// <summary>
        /// The HUD is fetched on each call, so it may be created after this screen.
        /// </summary>
        public int Main(GuiMessage message, Action close) => _hud().Main(message, close);

        public int Portrait(GuiMessage message, Action close) => _hud().Portrait(message, close);

        public int Strip(GuiMessage message, Action close) => _hud().Strip(message, close);
    }
}
