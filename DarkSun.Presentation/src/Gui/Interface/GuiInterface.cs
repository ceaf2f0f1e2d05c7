/*
 * Builds the gameplay interface from a GuiStack and a GameWorld. The constructor creates the
 * frame, panels, name plate, hover highlight and combat bubbles, then runs the Compose steps in a
 * fixed order, so later steps can use objects that earlier steps set: Services first, then the
 * menus, the Hud, the screens and finally the popups. Input reaches the class through Handle,
 * Click, Press, PointerMoved, Tick and OpenObject. Each of these either passes the message to the
 * Hud callbacks or opens a screen or the action menu, mostly inside Hold.Around. Several entry
 * points first check for an optional hook on the host's actions and use the built-in screen only
 * when that hook is null.
 */
using System;
using System.Collections.Generic;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.PartyScreens;
using DarkSun.Presentation.Gui.Interface.Screens;
using DarkSun.Presentation.Gui.Inventory;
using System.Linq;
using DarkSun.Core.Audio;

namespace DarkSun.Presentation.Gui.Interface;

/// <summary>The native game interface, composed: the gameplay scene's frame and stone panel art, with the cursor answering on the game world.</summary>
public sealed class GuiInterface
{
    /// <summary>The command bar's hover button.</summary>
    public const uint BarListButton = 400573;
    /// <summary>The effect list button.</summary>
    public const uint EffectListButton = 519319;

    /// <summary>
    /// Fixed position for the button menus that the world asks for through ButtonMenuHost without
    /// giving a point.
    /// </summary>
    private const int MenuX = 92;
    private const int MenuY = 71;

    /// <summary>
    /// Set by the Compose steps during construction. Lambdas built before a given field is assigned
    /// read it when they are called, not when they are created.
    /// </summary>
    private SpellScreenOpener? _spellOpener;
    private EffectScreenOpener? _effectOpener;
    private ActionMenu? _actionMenu;
    private QuickSpellWindow? _quickSpells;
    private PopupWindows? _popups;
    private CommandBarServices? _barServices;
    private SpellScreenMessage? _spellMessage;
    private MessageWindow? _messages;
    private GuiOptionsScreen? _options;
    private GuiRosterScreen? _roster;
    private GuiClassScreen? _classes;
    private GuiPickerScreens? _pickers;

    /// <summary>The page the interface draws on.</summary>
    public const short Page = 0;

    /// <summary>The letters taken with no modifier.</summary>
    private const string LetterKeys = "cuvieop";

    /// <summary>
    /// Dependencies assigned once in the constructor, which rejects null for each one taken as an
    /// argument.
    /// </summary>
    private readonly GuiStack _stack;
    private readonly GameWorld _world;
    private readonly GuiArt _art;
    /// <summary>
    /// A factory, so the character screens are fetched again on every use rather than fixed at
    /// construction.
    /// </summary>
    private readonly Func<GuiCharacterScreens> _screensOf;
    private readonly GuiInterfaceHost _host;
    private readonly GuiInterfaceActions _actions;
    private readonly GuiInterfaceWindows _windows;
    private readonly SoundEngine _sound;

    /// <summary>The interface's scene window template.</summary>
    public const int SceneTemplate = 3001;
    /// <summary>
    /// Compared with the world's SceneMode in Tick. Hover updates happen only in this mode.
    /// </summary>
    private const short SceneRunning = 1;

    /// <summary>
    /// Inclusive rectangles for Inside. The frame covers x 10 to 38 and y 10 to 26, so both x = 38
    /// and y = 26 still count as over it.
    /// </summary>
    private const int FrameLeft = 10;
    private const int FrameTop = 10;
    private const int FrameRight = 38;
    private const int FrameBottom = 26;
    private const int PlateLeft = 215;
    private const int PlateTop = 4;
    private const int PlateRight = 315;
    private const int PlateBottom = 38;
    /// <summary>
    /// Popup sizes given to PopupPlacement in OpenObject. Items and combatants use their own pair,
    /// while characters keep the raw sprite point.
    /// </summary>
    private const int ItemWindowWidth = 111;
    private const int ItemWindowHeight = 87;
    private const int CreatureWindowWidth = 92;
    private const int CreatureWindowHeight = 77;

    /// <summary>Whether the cursor is over the stone panel and its hints.</summary>
    private bool _overPanel;

    /// <summary>The hud callbacks behind the keys and the screens.</summary>
    public HudCallbacks Hud { get; private set; } = null!;

    /// <summary>The button menu.</summary>
    public ButtonMenu Buttons { get; private set; } = null!;

    /// <summary>The free memory the popups report.</summary>
    public Func<uint>? PopupFreeMemory { get; set; }

    /// <summary>The screen opening services.</summary>
    public ScreenOpenServices Services { get; private set; } = null!;

    /// <summary>The spell screen's window.</summary>
    public GuiOpenWindow? SpellWindow => _spellOpener?.GuiWindow;

    /// <summary>The effect screen's window.</summary>
    public GuiOpenWindow? EffectWindow => _effectOpener?.GuiWindow;

    /// <summary>The options screen's window.</summary>
    public GuiOpenWindow? OptionsWindow { get => _options?.GuiWindow; }

    /// <summary>The options screen, composed by <see cref="ComposeScreens"/>.</summary>
    public DarkSun.Presentation.Gui.Interface.Screens.GuiOptionsScreen Options
        => _options ?? throw new InvalidOperationException("The options screen is not composed.");

    /// <summary>The action menu's window, while the world's action window is open.</summary>
    public GuiOpenWindow? ActionWindow => _world.ActionWindow.Window is null ? null : _actionMenu?.GuiWindow;

    /// <summary>The quick spells window.</summary>
    public GuiOpenWindow? QuickSpellsWindow => _popups?.GameMenu;

    /// <summary>
    /// Copies the stack's Screens record with three members replaced. Every screen composed later
    /// receives this copy.
    /// </summary>
    private void ComposeServices()
    {
        var stack = _stack;
        Services = stack.Screens with
        {
            OpenWindow = (template, x, y, callback) =>
            {
                // When the stack opens a window, it also becomes the key target so keys reach the
                // newest window. A null result leaves the key target unchanged.
                var window = stack.OpenWindow(template, x, y, callback);
                if (window is not null) stack.KeyTarget.Window = window;
                return window;
            },
            PartyMode = () => Panels.PartyMode,
            SelectCursor = (resource, kind) =>
            {
                stack.CursorImages.Select(resource, kind);
                // After the cursor image changes, any pending display hold is released. When
                // nothing is held, the release is skipped.
                if (Hold.Count != 0) Hold.Release(true);
            }
        };
    }

    /// <summary>Places a popup and, once placed, hands its messages to the popup menu.</summary>
    private int PlacePopup(GuiOpenWindow window, int x, int y)
    {
        // Zero from Place is the placed case. Only then does the popup menu take over the window's
        // messages, and any other result is returned unchanged.
        var opened = _stack.Opener.Place(window, x, y);
        if (opened == 0) window.SetMessageCallback(_world.PopupMenu.Callback);
        return opened;
    }

    /// <summary>
    /// Needs Services from ComposeServices for the message window. The button menu reads messages
    /// from the host's modal source when there is one, otherwise from the stack.
    /// </summary>
    private void ComposeMenus()
    {
        var stack = _stack;
        // Shared by the button menu, the message window, the quick spells window and busy lines.
        _popups = new PopupWindows(_world, stack.Manager, stack.Dispatcher, stack.Display,
            stack.SetInputMode);
        Buttons = new ButtonMenu(new ButtonMenuServices(
            _world, _popups, _world.PopupMenu, stack.Manager, stack.Services, stack.Dispatcher,
            stack.Input, _host.Modal ?? stack.MessageSource, stack.Resources, PlacePopup,
            (resource, kind) => stack.CursorImages.Select(resource, kind),
            PartyPresentation,
            stack.SetInputMode,
            () => PopupFreeMemory?.Invoke() ?? uint.MaxValue,
            null));
        // The menu always receives exactly three labels: the first three options, padded with
        // nulls. With one option it gets [option, null, null]. With five options the last two are
        // dropped, and Math.Max keeps the padding count at zero rather than negative.
        _world.ButtonMenuHost = (title, options) =>
            Buttons.Run(MenuX, MenuY, title, 1,
                [.. options.Take(3), .. Enumerable.Repeat<string?>(null, Math.Max(0, 3 - options.Count))]);
        // Same three-label padding as ButtonMenuHost, but at the point the world supplies instead
        // of MenuX and MenuY.
        _world.PlacedButtonMenuHost = (x, y, title, options) =>
            Buttons.Run(x, y, title, 1, [.. options.Take(3),
                .. Enumerable.Repeat<string?>(null, Math.Max(0, 3 - options.Count))]);
        // The interface's message window.
        _messages = new MessageWindow(_world, Services, _popups, Poll)
        {
            Hold = Hold.Hold,
            Release = () => Hold.Release(true),
        };
    }

    /// <summary>
    /// Must run before ComposeScreens, because SpellScreenMessage is given Hud directly there. The
    /// spell and effect openers do not exist yet, so the lambdas reach them only when a slot is
    /// opened.
    /// </summary>
    private void ComposeHud()
    {
        var world = _world;
        var stack = _stack;
        var actions = _actions;
        // One flush delegate, passed with each message to the effect screen.
        Action flush = () => stack.Input.FlushInput();
        // Arguments are positional, so their order must match the HudActions constructor. Gameplay
        // hooks are invoked with ?. and do nothing when the host left them null.
        var hudActions = new HudActions(
            slot => Hold.Around(() => _spellOpener!.Open(slot)),
            slot => Hold.Around(() => _effectOpener!.Open(slot)),
            OpenClasses,
            slot => actions.CreateCharacter?.Invoke(slot),
            slot => actions.EditCharacter?.Invoke(slot),
            OpenRoster,
            RosterComplete,
            RemoveMember,
            OpenCommandBar,
            flag => actions.Title?.Invoke(flag),
            () => actions.SaveGame?.Invoke(),
            () => actions.LoadGame?.Invoke(),
            OpenOptions,
            () => actions.Stop?.Invoke(),
            ForceLevels,
            slot => Highlight.Update(slot),
            FreeMemory,
            () => (stack.Cursor.MouseX, stack.Cursor.MouseY),
            message => CharacterScreens.StatisticsMessage(message),
            message => _spellMessage!.Message(message),
            message => world.EffectScreen.Message(message, Hud, flush),
            message => CharacterScreens.InventoryMessage(message));
        Hud = new HudCallbacks(world, new HudServices(
            Services,
            () => stack.Windows.Active,
            (x, y, title, cancel, labels) => Buttons.Run(x, y, title, cancel, labels),
            Audio, world.Engine.Music, _sound, hudActions));
        // Evaluates the factory now, so the character screens present at this moment receive the
        // Hud.
        CharacterScreens.Hud = Hud;
    }

    /// <summary>
    /// Registers the effect and spell list button handlers in the kit and builds both openers. Each
    /// opener gets its message handler, its draw routine, its background routine and its button id.
    /// The roster and class screens are built only when the host supplies characters. Otherwise
    /// they stay null, and OpenRoster and OpenClasses fall back to hooks or do nothing.
    /// </summary>
    private void ComposeScreens()
    {
        var kit = _stack.Inventory;
        var world = _world;
        var pieces = kit.Pieces;
        var panel = new PartyPanel(world, new PortraitBox(pieces));
        var services = Services;
        // Gives the effect screen the stack's dispatcher before its opener and handlers are
        // created.
        world.EffectScreen.Dispatcher = _stack.Dispatcher;
        var effectDraw = new EffectScreenDraw(world, panel, kit.DrawPicture);
        // Message words are cut to short by Words before the effect screen sees them.
        kit.Handles.Register(EffectListButton, message => world.EffectScreen.ButtonCallback(Words(message)));
        _effectOpener = new EffectScreenOpener(world.EffectScreen, services, new ScreenHandles(
            message => world.EffectScreen.Message(message, Hud, () => _stack.Input.FlushInput()),
            window => effectDraw.Draw(kit.Canvas(window)),
            window => pieces.DrawWindowBackground(window.X, window.Y),
            EffectListButton));
        // The options screen gets Hud through a lambda, so it always reads the current callbacks.
        _options = new GuiOptionsScreen(_stack, world, services, Audio, _sound, () => Hud, OpenCommandBar);
        _pickers = new GuiPickerScreens(_stack, world, services, Poll);
        var characters = _host.Characters;
        if (characters is not null)
        {
            _roster = new GuiRosterScreen(_stack, world, characters,
                (x, y, title, cancel, labels) => Buttons.Run(x, y, title, cancel, labels),
                () => OpenRememberedScreen(world.Screens.RememberedActor));
            _classes = new GuiClassScreen(_stack, world, characters, services, Poll,
                slot => Hold.Around(() => _spellOpener!.Open(slot)),
                slot => Hold.Around(() => _effectOpener!.Open(slot)),
                slot => OpenCharacterScreen(CharacterScreen.Statistics, slot),
                slot => OpenCharacterScreen(CharacterScreen.Inventory, slot));
        }
        var spellDraw = new SpellScreenDraw(world, panel, kit.DrawPicture);
        // Reads the spell window lazily, because _spellOpener is assigned a few lines below.
        var listButton = new SpellListButton(world, services, () => _spellOpener?.GuiWindow);
        kit.Handles.Register(560753, listButton.Message);
        // Receives Hud as it is now, which is why ComposeHud must run first.
        _spellMessage = new SpellScreenMessage(world, services, () => _spellOpener?.GuiWindow, Hud, null);
        _spellOpener = new SpellScreenOpener(world, services, new ScreenHandles(
            _spellMessage.Message,
            window => spellDraw.Draw(kit.Canvas(window)),
            window => pieces.DrawWindowBackground(window.X, window.Y),
            560753), null);
    }

    /// <summary>
    /// Runs last: QuickSpellWindow takes _spellOpener from ComposeScreens and _popups from
    /// ComposeMenus directly, not through lambdas.
    /// </summary>
    private void ComposePopups()
    {
        var world = _world;
        var stack = _stack;
        var kit = stack.Inventory;
        kit.Handles.Register(BarListButton, world.CommandBar.Hover);
        // The message lambda refers to _barServices itself. It reads the field only when a message
        // arrives, and by then the assignment below has finished.
        _barServices = new CommandBarServices(Services,
            new ScreenHandles(
                message => world.CommandBar.Message(message, _barServices),
                _ => 0,
                shown => kit.Pieces.DrawWindowFrame(shown.X, shown.Y),
                BarListButton),
            (_, number, both) => Frame.Draw(0, (short)number, (short)both),
            (x, y, title, cancel, labels) => Buttons.Run(x, y, title, cancel, labels),
            (message, closer) => Hud.Main(message, closer),
            slot => Hold.Around(() => _spellOpener!.Open(slot)),
            slot => Hold.Around(() => _effectOpener!.Open(slot)),
            OpenOptions,
            () => _actions.LoadGame?.Invoke(),
            () => _actions.SaveGame?.Invoke(),
            () => _actions.Stop?.Invoke(),
            slot => Highlight.Update(slot));
        // Gets the spell opener object itself, so it must be built after ComposeScreens.
        _quickSpells = new QuickSpellWindow(world, Services, _popups, Poll, _spellOpener);
        kit.Handles.Register(350844, _quickSpells.Callback);
        var windowPictures = new WindowPictures(world, kit.Pieces);
        var detailsHost = new GuiItemDetailsHost(kit, world);
        var details = new ItemDetailsPanel(world, detailsHost) { Pieces = kit.Pieces };
        world.ItemDescriptionWindow = new ItemDescription(world, detailsHost);
        var look = new CreatureLook(world, new SliderBar(kit.Resources, kit.Bars));
        // Host hooks that are missing become defaults: ObjectFlags reports 0, and Look, Talk and
        // CenterOn do nothing.
        _actionMenu = new ActionMenu(world, new ActionMenuServices(
            Services,
            _host.ObjectFlags ?? (_ => 0),
            _host.Look ?? ((_, _) => { }),
            _host.Talk ?? ((_, _) => { }),
            _host.CenterOn ?? ((_, _) => { }),
            window => windowPictures.DrawActionFirst(window.X, window.Y),
            window => windowPictures.DrawActionSecond(window.X, window.Y),
            (canvas, handle) => look.Draw(canvas, handle),
            (canvas, item) => details.DrawPanel(canvas, item),
            null, null, null, null));
        kit.Handles.Register(389815, _actionMenu.Message);
        // When the world closes its action window, the matching GUI window is closed in the
        // manager too, but only if the action menu still has one.
        world.ActionWindow.Closed = _ =>
        {
            var window = _actionMenu.GuiWindow;
            if (window is not null) stack.Manager.CloseWindow(window, null);
        };
    }

    // ---- The command menu ----

    public void OpenCommandBar()
    {
        // Returns early while the bar is open, so it is never opened twice. It throws if
        // ComposePopups has not built the bar services.
        if (_world.CommandBar.IsOpen) return;
        Hold.Around(() => _world.CommandBar.Open(_barServices
            ?? throw new InvalidOperationException("The command bar is not composed.")));
        // Presents after the hold so the opened bar appears at once.
        _stack.Display.Present();
    }

    /// <summary>Opens the spell screen for a member.</summary>
    public void OpenSpellScreen(short slot) => Hold.Around(() => _spellOpener!.Open(slot));

    /// <summary>Opens the options, through the gameplay's hook when one is installed.</summary>
    public void OpenOptions()
    {
        // An installed gameplay hook replaces the built-in options screen entirely.
        if (_actions.Options is { } hook) { hook(); return; }
        Hold.Around(() => Options.Open());
    }

    /// <summary>The roster screen, present when the host supplies characters.</summary>
    public DarkSun.Presentation.Gui.Interface.Screens.GuiRosterScreen? Roster => _roster;

    /// <summary>The class screen, present when the host supplies characters.</summary>
    public DarkSun.Presentation.Gui.Interface.Screens.GuiClassScreen? Classes => _classes;

    /// <summary>The pickers screen.</summary>
    public DarkSun.Presentation.Gui.Interface.Screens.GuiPickerScreens Pickers
        => _pickers ?? throw new InvalidOperationException("The pickers are not composed.");

    /// <summary>Opens the roster's addition screen for the chosen free slot.</summary>
    public void OpenRoster(int slot)
    {
        // Order of precedence: the host's AddFromRoster hook first, then the composed roster. If
        // neither exists, nothing happens.
        var hook = _actions.AddFromRoster;
        if (hook is not null) { hook(slot); return; }
        if (_roster is not null) Hold.Around(() => _roster.Open(slot));
    }

    /// <summary>Opens the class screen for a member.</summary>
    public void OpenClasses(short slot)
    {
        // The host's hook wins. Without a hook or a composed class screen, the call does nothing.
        var hook = _actions.Classes;
        if (hook is not null) { hook(slot); return; }
        if (_classes is null) return;
        Hold.Around(() => _classes.Open(slot));
    }

    /// <summary>Whether every member the roster holds is on the group.</summary>
    private bool RosterComplete() => _actions.RosterComplete is { } hook ? hook() : _roster?.Complete() ?? false;

    /// <summary>Removes a member, the hud's remove button.</summary>
    private void RemoveMember()
    {
        // Without a hook, the roster's removal runs if the roster exists; otherwise the remove
        // button does nothing.
        if (_actions.RemoveMember is { } hook) { hook(); return; }
        _roster?.Removal.Remove(false);
    }

    /// <summary>Forces the group's levels up.</summary>
    private void ForceLevels()
    {
        // The built-in level-up runs only while the world holds creation data.
        if (_actions.ForceLevels is { } hook) { hook(); return; }
        if (_world.CreationData is not null) _world.LevelUp.ForceLevels();
    }

    /// <summary>Holds the display.</summary>
    public void HoldDisplay() => Hold.Hold();

    /// <summary>Puts the display back up and releases a pending hold.</summary>
    public void ReleaseDisplay()
    {
        // Enables and presents the display before releasing. This path releases with false, while
        // cursor selection releases with true.
        _stack.Display.Enabled = 1;
        _stack.Display.Present();
        if (Hold.Count != 0) Hold.Release(false);
    }

    /// <summary>Shows a text in the message window.</summary>
    public void Message(string text) => _messages!.Show(text);

    /// <summary>Show an interface-data message by its offset.</summary>
    public void Message(int offset)
    {
        // Throws when the interface data is not loaded or has no text at the offset. ShowBusyLine
        // treats the same case as a silent no-op.
        var text = _world.InterfaceData?.Text(offset)
            ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");
        Message(text);
    }

    /// <summary>Shows an interface-data text as a busy line.</summary>
    public void ShowBusyLine(int offset)
    {
        // Creates a fresh BusyLine on each call, and only when the text exists.
        if (_world.InterfaceData?.Text(offset) is { } text)
            new BusyLine(_world, Services, _popups).Show(text);
    }

    /// <summary>Opens the quick spells window for a member.</summary>
    public void OpenQuickSpells(int member) => Hold.Around(() => _quickSpells!.Open(member));

    /// <summary>Opens the action menu for an object at a point.</summary>
    public void OpenActionMenu(int handle, int x, int y) => Hold.Around(() => _actionMenu!.Open(handle, x, y));

    /// <summary>Opens a character screen for a member.</summary>
    public void OpenCharacterScreen(CharacterScreen screen, short actor)
        => Hold.Around(() => CharacterScreens.Open(screen, actor, 9999));

    /// <summary>
    /// With a modal source, the next message comes from it and 0 is returned, whatever the filter.
    /// Otherwise the stack's poll decides.
    /// </summary>
    private int Poll(GuiOpenWindow? filter, out GuiMessage message)
    {
        if (_host.Modal is { } modal)
        {
            message = modal.Next();
            return 0;
        }
        return _stack.Poll.Poll(filter, out message);
    }

    /// <summary>
    /// Available memory minus the bytes in use, clamped at zero. With 100 MB available and 120 MB
    /// in use, this reports 0 rather than a negative value.
    /// </summary>
    private static long FreeMemory()
        => Math.Max(0L, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetTotalMemory(false));

    /// <summary>
    /// Cuts each message word to a short, keeping its low 16 bits.
    /// </summary>
    private static short[] Words(GuiMessage message) => message.ToArray().Select(word => (short)word).ToArray();

    /// <summary>
    /// Wraps a fixed screens object in a factory. ScreensOf checks the argument for null before the
    /// main constructor runs.
    /// </summary>
    public GuiInterface(GuiStack stack, GameWorld world, GuiArt art, GuiCharacterScreens screens, GuiInterfaceHost host)
        : this(stack, world, art, ScreensOf(screens), host)
    {
    }

    /// <summary>
    /// Creation order matters: the panels must exist before the plate and panel draw, the hover
    /// redraw before the highlight, and the sound before Audio. After that, the Compose steps run.
    /// </summary>
    public GuiInterface(GuiStack stack, GameWorld world, GuiArt art, Func<GuiCharacterScreens> screens, GuiInterfaceHost host)
    {
        _stack = stack ?? throw new ArgumentNullException(nameof(stack));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _art = art ?? throw new ArgumentNullException(nameof(art));
        _screensOf = screens ?? throw new ArgumentNullException(nameof(screens));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // With no host actions, an all-null action set is used, so every hooked entry point falls
        // back to its built-in behaviour.
        _actions = host.Actions ?? new GuiInterfaceActions(null, null, null, null, null, null, null, null, null, null, null, null);
        _ = world.Screens;
        Hold = new GuiDisplayHold<GuiBitmap>(stack.Cursor);
        Frame = new InterfaceFrame(stack.Canvases, art);
        // Background surface sizes equal the rectangle spans: the frame's 38-10 by 26-10 gives 28
        // by 16, and the plate's 315-215 by 38-4 gives 100 by 34.
        Panels = new InterfacePanels(stack.Surfaces, stack.Canvases)
        {
            FrameBackground = (short)stack.Surfaces.Create(0, 0, 28, 16),
            PlateBackground = (short)stack.Surfaces.Create(0, 0, 100, 34),
            PartyModeSource = () => world.Registers.Mode,
        };
        // If the scene template cannot be read, an empty control window is used instead, so
        // SceneWindow is never null.
        SceneWindow = stack.Inventory.Canvas(stack.Resources.Read(SceneTemplate)
            ?? new GuiOpenWindow(new GuiControls(Array.Empty<GuiControlRecord>())));
        Plate = new NamePlate(world.EffectScreen, stack.Surfaces, stack.Canvases, art, Panels,
            () => world.Engine.Input.CursorSource) { Window = SceneWindow };
        PanelDraw = new InterfacePanelDraw(Frame, Plate, Panels);
        // Without a host redraw, the view redraw reports 0.
        HoverRedraw = new HoverRedraw(Panels, PanelDraw, host.RedrawView ?? ((_, _) => 0), 0);
        Highlight = new HoverHighlight(world, host.Stepping, host.ObjectAt,
            () => (stack.Cursor.MouseX, stack.Cursor.MouseY), HoverRedraw);
        Bubbles = new CombatBubbles(world, stack.Surfaces, stack.Canvases,
            new CombatBackground(stack.Surfaces, stack.Canvases), art,
            () => stack.Display.Present(),
            host.Wait ?? (_ => stack.Display.Present()), 0) { Window = SceneWindow };
        var music = world.Engine.Music;
        // Without host sound, a sound engine with a silent device is built on the music's driver.
        _sound = host.Sound ?? new SoundEngine(new SoundTable(), new SilentSoundDevice(), music.Driver);
        Audio = host.Audio ?? new AudioSettings(_sound, music);
        // Every member is a lambda, because the class, picker, spell and effect screens are
        // composed only after this point.
        _windows = new GuiInterfaceWindows(
            () => _classes?.GuiWindow,
            () => _pickers?.Window,
            () => _spellOpener?.GuiWindow,
            () => _effectOpener?.GuiWindow,
            () => _spellOpener?.Forget(),
            () => _effectOpener?.Forget());
        PartyPresentation = new GuiPartyPresentation(stack, world, _windows);
        world.PartyPresentation = PartyPresentation;
        // The order is fixed: menus use Services, the Hud uses Buttons, screens use Hud, and
        // popups use the spell opener and _popups.
        ComposeServices();
        ComposeMenus();
        ComposeHud();
        ComposeScreens();
        ComposePopups();
    }

    private static Func<GuiCharacterScreens> ScreensOf(GuiCharacterScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        return () => screens;
    }

    /// <summary>The character screens.</summary>
    private GuiCharacterScreens CharacterScreens => _screensOf();

    /// <summary>The world's party mode.</summary>
    public short PartyMode { get => _world.Registers.Mode; set => _world.Registers.Mode = value; }

    /// <summary>The presentation's freeze-around-display timing.</summary>
    public GuiDisplayHold<GuiBitmap> Hold { get; }

    /// <summary>The gameplay scene's stone frame.</summary>
    public InterfaceFrame Frame { get; }

    /// <summary>The gameplay scene's panel surfaces.</summary>
    public InterfacePanels Panels { get; }

    /// <summary>The character name plate.</summary>
    public NamePlate Plate { get; }

    /// <summary>The frame, plate and panels drawn together.</summary>
    public InterfacePanelDraw PanelDraw { get; }

    /// <summary>The redraw behind the hover highlight.</summary>
    public HoverRedraw HoverRedraw { get; }

    /// <summary>The live hover behind the move, look, get, and use cursors.</summary>
    public HoverHighlight Highlight { get; }

    /// <summary>The combat's damage numbers and target bitmaps over the view.</summary>
    public CombatBubbles Bubbles { get; }

    /// <summary>The canvas of the interface's scene window.</summary>
    public IWindowCanvas SceneWindow { get; }

    /// <summary>The audio settings.</summary>
    public AudioSettings Audio { get; }

    /// <summary>The screens' presentation side.</summary>
    public GuiPartyPresentation PartyPresentation { get; }

    /// <summary>Draws the panels and shows the interface's open windows again.</summary>
    public void Draw(GuiStack stack)
    {
        // Saves the background before the panels are drawn over it, then shows again each
        // interface window still on the stack.
        ArgumentNullException.ThrowIfNull(stack);
        Panels.SaveBackground(0);
        PanelDraw.Draw(0, 0);
        foreach (var window in OpenWindows())
        {
            _stack.Manager.ShowWindow(window);
            // The action menu also redraws its own content after being shown.
            if (ReferenceEquals(window, _actionMenu?.GuiWindow)) _actionMenu!.Redraw();
        }
    }

    /// <summary>Handles a key message; returns whether the interface took it.</summary>
    public bool Handle(GuiMessage message)
    {
        // Event 6 while one of the interface's windows, the class window or the statistics screen
        // is active: that window becomes the key target, and false lets the message go on to it.
        if (message.Event == 6 && _stack.Windows.Active is { } active
            && (OpenWindows().Append(_classes?.GuiWindow).Contains(active) || StatisticsWindowIs(active)))
        {
            _stack.KeyTarget.Window = active;
            return false;
        }
        // Otherwise only event 6 keys accepted by TakesKey are taken, and only with no active
        // window. Everything else returns false untaken.
        if (message.Event != 6 || !TakesKey(message.KeyWord) || _stack.Windows.Active is not null) return false;
        Hud.Main(message, null);
        return true;
    }

    /// <summary>
    /// True only when the statistics screen is showing and its window is this very instance.
    /// </summary>
    private bool StatisticsWindowIs(GuiOpenWindow window)
        => CharacterScreens.Screen == CharacterScreen.Statistics && ReferenceEquals(CharacterScreens.Window, window);

    /// <summary>Whether a point lies on the frame or, when shown, the name plate.</summary>
    public bool Covers(int x, int y)
        => Inside(x, y, FrameLeft, FrameTop, FrameRight, FrameBottom)
            || HasPlate && Inside(x, y, PlateLeft, PlateTop, PlateRight, PlateBottom);

    /// <summary>A click on the interface; returns whether the interface covers the point.</summary>
    public bool Click(int x, int y)
    {
        // Returns true for any covered point, even when an active window stops the press. A click
        // on the plate is absorbed, because Press acts only on the frame rectangle.
        if (!Covers(x, y)) return false;
        if (_stack.Windows.Active is null) Press(x, y, false);
        return true;
    }

    /// <summary>Updates the hover while the scene runs with no window open.</summary>
    public void Tick()
    {
        // Updates the hover only while the scene runs, the world is enabled and no window is
        // active.
        if (_world.SceneMode == SceneRunning && _world.WorldEnabled && _stack.Windows.Active is null)
            Highlight.Update(9999);
    }

    /// <summary>Shows a damage number.</summary>
    public void DamageShown(short damage, short target, ushort mask)
        => Hold.Around(() => Bubbles.Number(damage, target, mask));

    /// <summary>Shows a target icon.</summary>
    public void TargetShown(short slot) => Hold.Around(() => Bubbles.Icon(slot));

    /// <summary>
    /// The plate counts only in party modes other than 0 and 1.
    /// </summary>
    private bool HasPlate => Panels.PartyMode != 0 && Panels.PartyMode != 1;

    /// <summary>
    /// Inclusive on all four edges.
    /// </summary>
    private static bool Inside(int x, int y, int left, int top, int right, int bottom)
        => x >= left && x <= right && y >= top && y <= bottom;

    /// <summary>
    /// Takes keys found exactly in HandledKeys, or keys whose low byte is a letter in LetterKeys,
    /// ignoring case. A low byte of 0x43 lowercases to 'c' and is taken.
    /// </summary>
    private static bool TakesKey(int key)
    {
        if (HandledKeys.Contains(key)) return true;
        return (key & 0xFF) != 0 && LetterKeys.Contains(char.ToLowerInvariant((char)(key & 0xFF)));
    }

    /// <summary>
    /// Renders the page as ARGB pixels.
    /// </summary>
    public uint[] RenderPage() => _stack.RenderArgb();

    /// <summary>
    /// The stack's open windows.
    /// </summary>
    public IReadOnlyList<GuiOpenWindow> OpenWindowList() => [.. _stack.Windows.Windows];

    /// <summary>
    /// The interface's own windows that are on the stack.
    /// </summary>
    private IEnumerable<GuiOpenWindow> OpenWindows()
    {
        // The command bar and container windows count only while the world marks them open. Each
        // candidate is then checked against the stack's current list, so windows that have already
        // closed are skipped.
        GuiOpenWindow?[] owned =
        [
            _world.CommandBar.IsOpen ? _world.CommandBar.GuiWindow : null,
            _spellOpener?.GuiWindow, _effectOpener?.GuiWindow, _options?.GuiWindow,
            _roster?.GuiWindow, _pickers?.Window, _actionMenu?.GuiWindow,
            _world.Containers.IsOpen ? CharacterScreens.ContainerWindow : null,
        ];
        foreach (var window in owned)
            if (window is not null && _stack.Windows.Windows.Contains(window)) yield return window;
    }

    /// <summary>Whether the cursor is over the stone panel and its hints.</summary>
    public bool OverPanel => _overPanel;

    /// <summary>
    /// Lights the frame while the cursor is over it and restores the cursor when it leaves.
    /// </summary>
    public void PointerMoved(int x, int y)
    {
        // Acts only when the over state changes, so the frame is redrawn once on entering and once
        // on leaving. Being over also requires PanelActive.
        var over = Inside(x, y, FrameLeft, FrameTop, FrameRight, FrameBottom) && PanelActive;
        if (over == _overPanel) return;
        _overPanel = over;
        if (over)
        {
            // Lights the frame, sets input mode 1 and selects the panel cursor image.
            Frame.Draw(0, 1, 1);
            _world.Engine.Input.Apply(1);
            _stack.CursorImages.Select(6001, 1);
        }
        else
        {
            Frame.Draw(0, 0, 1);
            // Leaving restores the input's own update mode instead of a fixed value.
            _world.Engine.Input.Apply(_world.Engine.Input.UpdateMode);
        }
    }

    /// <summary>
    /// A press on the frame: left opens the remembered screen, right the quick spells;
    /// returns whether the frame handled it.
    /// </summary>
    public bool Press(int x, int y, bool right)
    {
        // Ignores presses outside the frame or while the cursor source is not a party member.
        if (!Inside(x, y, FrameLeft, FrameTop, FrameRight, FrameBottom) || !PanelActive) return false;
        if (right)
        {
            // A right press opens quick spells for the cursor source, without lighting the frame.
            OpenQuickSpells(_world.Engine.Input.CursorSource);
            return true;
        }
        Frame.Draw(0, 1, 1);
        // Only the low byte of the remembered actor is used as the slot.
        OpenRememberedScreen((short)(_world.Screens.RememberedActor & 0xFF));
        // Flushes after opening so the press does not leak into the new screen.
        _stack.Input.FlushInput();
        return true;
    }

    /// <summary>Whether the cursor source is a party member.</summary>
    private bool PanelActive => _world.Engine.Input.CursorSource < 4;

    /// <summary>Opens the member's remembered screen.</summary>
    public void OpenRememberedScreen(short slot)
    {
        // Only the low two bits pick the remembered entry: slot 5 reads index 1. The opened screen
        // still receives the full slot. Any kind other than the three listed opens the spell
        // screen.
        switch (_world.Screens.RememberedScreen[slot & 3])
        {
            case RememberedScreenKind.Inventory:
                OpenCharacterScreen(CharacterScreen.Inventory, slot);
                break;
            case RememberedScreenKind.Statistics:
                OpenCharacterScreen(CharacterScreen.Statistics, slot);
                break;
            case RememberedScreenKind.Effects:
                Hold.Around(() => _effectOpener!.Open(slot));
                break;
            default:
                Hold.Around(() => _spellOpener!.Open(slot));
                break;
        }
    }

    /// <summary>
    /// Opens a member's screen or the action menu beside an object; returns whether anything opened.
    /// </summary>
    public bool OpenObject(int handle)
    {
        // Flushes first, so pending input is dropped even when nothing opens.
        _stack.Input.FlushInput();
        // Handles 0 to 3 are party members and open their remembered screen.
        if (handle >= 0 && handle < 4)
        {
            OpenRememberedScreen((short)handle);
            return true;
        }
        // The unsigned compare also rejects negatives: -1 becomes 4294967295, which is 320 or
        // more, so the method returns false.
        if ((uint)handle >= 320) return false;
        // An empty entry is instantiated through item trade when that is available. The kind is
        // then read again below.
        if (_world.Objects.Entry(handle).Item1 == ObjectKind.None && _world.ItemTrade.Instantiate is not null)
            _world.ItemTrade.EnsureInstantiated(handle);
        var kind = _world.Objects.Entry(handle).Item1;
        // Only items, combatants and characters get an action menu; any other kind returns false.
        if (kind != ObjectKind.Item && kind != ObjectKind.Combatant && kind != ObjectKind.Character) return false;
        var view = _world.Engine.View;
        var (originX, originY) = _world.Actors.SpriteOrigin(handle);
        var shift = Bubbles.DrawnShift?.Invoke(handle) ?? (0, 0);
        // Screen position is the sprite origin minus the view origin plus the drawn shift, cut to
        // short. An origin of 300 with a view at 200 and no shift gives 100.
        var x = (short)(originX - view.X + shift.Item1);
        var y = (short)(originY - view.Y + shift.Item2);
        var (width, height) = _world.Actors.BitmapSize(handle);
        // Items and combatants are placed with their own popup size; characters use the raw point.
        if (kind == ObjectKind.Item)
        {
            x = (short)PopupPlacement.Horizontal(x, width, ItemWindowWidth);
            y = (short)PopupPlacement.Vertical(y, height, ItemWindowHeight);
        }
        else if (kind == ObjectKind.Combatant)
        {
            x = (short)PopupPlacement.Horizontal(x, width, CreatureWindowWidth);
            y = (short)PopupPlacement.Vertical(y, height, CreatureWindowHeight);
        }
        OpenActionMenu(handle, x, y);
        return true;
    }

    /// <summary>
    /// Exact key words taken by TakesKey in addition to the letter keys. A match needs the whole
    /// word, not only its low byte.
    /// </summary>
    private static readonly HashSet<int> HandledKeys =
    [
        0x011B, 0x2D00, 0x2E03, 0x3D00,
        0x0231, 0x0332, 0x0433, 0x0534,
        0x3920, 0x0D3D, 0x0F09,
        0x1051, 0x1071, 0x1157, 0x1177, 0x1454, 0x1474,
        0x1E41, 0x1E61, 0x1F53, 0x1F73, 0x2247, 0x2267, 0x2348, 0x2368,
        0x324D, 0x326D,
        0x3B00, 0x3C00, 0x3E00, 0x3F00, 0x4000,
        0x353F,
    ];
}
