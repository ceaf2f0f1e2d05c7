using DarkSun.Content.Gff;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.PartyScreens;

namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>
/// The presentation for the character screens: the inventory window
/// (template 13500) and statistics window (11500), opened, rebuilt and
/// closed over the game world.
/// </summary>
public sealed class GuiCharacterScreens
{
    public const int InventoryTemplate = 13500;
    public const int StatisticsTemplate = 11500;
    public const int StatisticsTop = 9;
    public const uint HelpHandle = 0x6FE3D;

    private const uint InventoryButtonsHandle = 0x6C6F1;
    private const uint CellHandle = 0x6CD48;
    private const uint SecondaryCellHandle = 0x82F20;
    private const uint StatisticsItemHandle = 0x8A8D5;
    private const int CellFirst = 11216;
    private const int CellLast = 11241;
    private const int SecondaryFirst = 11242;
    private const int SecondaryLast = 11247;
    private const int StatisticsItemFirst = 11215;
    private const int StatisticsItemLast = 11217;
    private const int CellMask = 0x10066;
    private const int StripControl = 11200;
    private const int ButtonsControl = 13200;
    private const int FirstSceneButton = 10213;
    private const int LastSceneButton = 10219;
    private const int InputMode = 4;
    private const int SceneSuspended = 2;
    private const int StatisticsText = 47;
    private const int StatisticsBackdrop = 20028;
    private const int StatisticsBackdropX = 47;
    private const int ModifierWord = 9;

    private readonly GuiStack _stack;
    private readonly GameWorld _world;
    private readonly CreationTables _tables;
    private readonly GuiInventoryPresentation _presentation;
    private readonly GuiItemUse _itemUse;
    private GuiCharacterScreen _kind;
    private InventoryCellCallback? _cells;
    private ContainerPanels? _panels;

    public GuiCharacterScreens(
        GuiStack stack, GameWorld world, CreationTables tables,
        IReadOnlyList<GffArchive>? objects = null)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(tables);
        _stack = stack;
        _world = world;
        _tables = tables;

        // First use (or new objects) loads the inventory's game data.
        if (objects is not null || stack.Inventory.Parts is null)
        {
            stack.Inventory.UseGameData(
                world.InterfaceData ?? throw new InvalidOperationException(
                    "The interface data is not loaded (LoadExecutableTables)."),
                objects ?? stack.Inventory.Objects);
        }

        // The selected member follows the selection register.
        stack.SelectedMember = () => world.Registers.SelectedActor;

        // Touch the screens so they exist before use.
        _ = world.Screens;

        _presentation = new GuiInventoryPresentation(stack.Inventory, world);
        world.Inventory.Presentation = _presentation;
        _itemUse = new GuiItemUse(this, stack, world, _presentation);
        world.ItemUse.Presentation = _itemUse;
        world.ItemUse.Screens = _itemUse;

        GuiHandleTable handles = stack.Inventory.Handles;
        // The help handler gets the message's words as signed words.
        handles.Register(HelpHandle, message => world.HudHelp.Callback(Words(message)));
        handles.Register(InventoryButtonsHandle, InventoryMessage);
        // Until an inventory window has been built, _cells is null and cell messages return 0.
        handles.Register(CellHandle, message => _cells?.Message(message) ?? 0);
        handles.Register(SecondaryCellHandle,
            message => world.SecondaryCells.CellEvent(message));
        handles.Register(StatisticsItemHandle, StatisticsItem);
        stack.Inventory.Details(world);
    }

    /// <summary>The callbacks the statistics window hands keys, portraits and
    /// other buttons to (null when none).</summary>
    public IHudCallbacks? Hud { get; set; }

    /// <summary>The open window presenting the character screens (null when
    /// nothing is open).</summary>
    public GuiOpenWindow? Window { get; private set; }

    /// <summary>The character screen presented (<see cref="CharacterScreen.None"/>
    /// when none presents).</summary>
    public CharacterScreen Screen => Window is null
        ? CharacterScreen.None
        : _kind == GuiCharacterScreen.Inventory
            ? CharacterScreen.Inventory : CharacterScreen.Statistics;

    /// <summary>The open container window, null if none.</summary>
    public GuiOpenWindow? ContainerWindow => _itemUse.Container;

    /// <summary>True while a description or detail window is over the
    /// screen.</summary>
    public bool OverlayOpen => _itemUse.Description is not null
        || _itemUse.Details is not null;

    /// <summary>
    /// Closes a description or detail window over the screen; true when one
    /// closed.
    /// </summary>
    public bool CloseOverlay()
    {
        // The description is checked first, so a call closes at most one overlay. When both are
        // up, a second call is needed for the details window.
        if (_itemUse.Description is not null)
        {
            _itemUse.CloseDescription();
            return true;
        }

        if (_itemUse.Details is not null)
        {
            // The core's screens and item use close their details before the details window does.
            _world.Screens.CloseDetails();
            _world.ItemUse.CloseDetails();
            _itemUse.CloseDetailsWindow();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Opens the inventory or the statistics screen for an actor.
    /// </summary>
    public GuiOpenWindow? Open(CharacterScreen screen, short actor, short secondary = 9999) =>
        screen == CharacterScreen.Inventory ? OpenInventory(actor, secondary) : OpenStatistics(actor);

    /// <summary>
    /// Opens a screen from a world control. False when the world refuses;
    /// nothing opens then.
    /// </summary>
    public bool OpenFromWorld(CharacterScreen screen, short actor)
    {
        if (!_world.Screens.CanOpenFromWorld(actor))
        {
            return false;
        }

        Open(screen, actor);
        return true;
    }

    /// <summary>
    /// Adopts a screen the core opened: builds its window for the screens'
    /// actor. False when nothing is open or a window already presents.
    /// </summary>
    public bool Adopt()
    {
        CharacterScreens screens = _world.Screens;
        // This guard stops a second window being built over one that is already shown. The
        // screens' state is taken as open, so openState is false and the core is not asked to open
        // it again.
        if (Window is not null || screens.Open == CharacterScreen.None)
        {
            return false;
        }

        if (screens.Open == CharacterScreen.Inventory)
        {
            BuildInventory(screens.Actor, _world.Inventory.State.SecondaryOwner,
                openState: false);
        }
        else
        {
            BuildStatistics(screens.Actor, openState: false);
        }

        return true;
    }

    /// <summary>
    /// Closes and rebuilds the open screen.
    /// </summary>
    public void Refresh()
    {
        // CloseWindow leaves _world.Screens open, so Adopt rebuilds the same screen for the same
        // actor.
        CloseWindow();
        Adopt();
    }

    /// <summary>
    /// Presses a control on the presented window by id, as a button message.
    /// </summary>
    public void Press(int control, int action = 32)
    {
        if (Window is null)
        {
            return;
        }

        // Word 0 is 2, which StatisticsMessage treats as a button message.
        GuiMessage message = GuiMessage.Of(
            2, control, action, 2, 14, 0, 0, 0, 0, 0);
        if (_kind == GuiCharacterScreen.Inventory)
        {
            InventoryMessage(message);
        }
        else
        {
            if (control == 10308)
            {
                StatisticsMessage(message);
            }
            else
            {
                StatisticsMessage(message);
            }
        }
    }

    /// <summary>Opens the inventory window (13500), closing any open screen
    /// first.</summary>
    public GuiOpenWindow OpenInventory(short actor, short secondary = 9999)
    {
        CloseWindow();
        return BuildInventory(actor, secondary, openState: true);
    }

    /// <summary>Source of the character creation the statistics window draws
    /// from; a fresh one is made when unset.</summary>
    public Func<CharacterCreation>? CreationSource { get; set; }

    /// <summary>Opens the statistics window (11500) at top 9, closing any open
    /// screen first.</summary>
    public GuiOpenWindow OpenStatistics(short actor)
    {
        CloseWindow();
        return BuildStatistics(actor, openState: true);
    }

    /// <summary>Closes any open screen.</summary>
    public void Close()
    {
        _world.Screens.Close();
        CloseWindow();
    }

    /// <summary>
    /// Builds window 13500: the portraits, money bar, stats panel, container
    /// panels and cells, with the control handles bound.
    /// </summary>
    private GuiOpenWindow BuildInventory(short actor, short secondary, bool openState)
    {
        GuiInventoryKit kit = _stack.Inventory;
        GameWorld world = _world;

        // The input mode is set before the window opens.
        _stack.SetInputMode(InputMode);

        GuiOpenWindow window = _stack.OpenWindow(
            InventoryTemplate, 0, 0, InventoryMessage) ?? throw new InvalidOperationException(
            "The inventory window could not be opened.");
        // Window and _kind are set before any callback is bound, so the callbacks below see this
        // window.
        Window = window;
        _kind = GuiCharacterScreen.Inventory;

        GuiWindowCanvas canvas = kit.Canvas(window);
        GuiControls controls = canvas.Controls;
        PieceBitmaps pieces = kit.Pieces;
        GuiPieceResources resources = kit.Resources;
        MoneyBar money = new(world, resources);
        // InventoryMessage checks HudText.Window as one of its conditions for describing a member.
        world.HudText.Window = canvas;

        world.SecondaryCells.Window = controls;
        world.SecondaryCells.Money = money;
        _panels = new ContainerPanels(world, pieces) { Window = controls };
        ContainerPanels panels = _panels;

        PartyPortraits portraits = new(world, pieces) { Window = controls };
        _presentation.Window = canvas;
        _presentation.Portraits = portraits;

        InventoryStatsPanel stats = new(world, pieces);
        InventoryScreenDraw draw = new(world, new InventoryScreenParts(
            resources, money, stats, portraits, panels,
            new PortraitBox(pieces),
            () => world.Registers.SelectedActor,
            (resource, kind) => _stack.CursorImages.Select(resource, kind)));

        // The background draws before the controls, the screen after them.
        WindowPictures background = new(world, pieces);
        window.BeforeControlsCallback = _ => background.DrawScreenBackground();
        window.AfterControlsCallback = shown => draw.Draw(kit.Canvas(shown));

        // The canvas lambda returns null once Window is cleared, so the cells stop drawing into a
        // closed window.
        _cells = new InventoryCellCallback(world, new CellCallbackServices(
            _stack.Manager, _stack.Display, () => _stack.Windows.Active,
            () => Window is null ? null : canvas,
            (resource, kind) => _stack.CursorImages.Select(resource, kind),
            _stack.SetInputMode, panel => stats.Draw(panel),
            cell => panels.Open(cell)));

        // These user-data handles are resolved through GuiHandleTable to the handlers registered
        // in the constructor.
        controls.SetUserData(StripControl, HelpHandle);
        controls.SetUserData(ButtonsControl, InventoryButtonsHandle);

        // Cells 11216 through 11241 inclusive, so 26 controls.
        for (int cell = CellFirst; cell <= CellLast; cell++)
        {
            GuiControls.SetControlData(controls, cell, CellHandle, CellMask);
        }

        // Only a fresh open tells the core. An adopted screen is already open there.
        if (openState)
        {
            world.Screens.OpenInventory(actor, secondary);
        }

        if (world.SceneMode != SceneSuspended)
        {
            int[] offstage = [11308, 11305, 13300];
            foreach (int control in offstage)
            {
                controls.SetState(control, 1);
            }
        }

        controls.SetState(11304, InputMode);

        // The idle pump answers with the hover help.
        _stack.Dispatcher.SetIdleCallback(message => world.HudHelp.Callback(Words(message)));

        // With a secondary owner the container cells take their handle too.
        if ((ushort)world.Inventory.State.SecondaryOwner < 9999)
        {
            for (int cell = SecondaryFirst; cell <= SecondaryLast; cell++)
            {
                GuiControls.SetControlData(controls, cell, SecondaryCellHandle, CellMask);
            }

            int[] switched = [11308, 10300, 11305, 11306, 11307];
            foreach (int control in switched)
            {
                controls.SetState(control, 1);
            }
        }

        // The pending portrait target is cleared before the window is shown.
        world.Screens.PortraitTargetPending = false;
        Show(window);

        return window;
    }

    private GuiOpenWindow BuildStatistics(short actor, bool openState)
    {
        GuiInventoryKit kit = _stack.Inventory;
        GameWorld world = _world;

        // Unlike the inventory, the core's statistics screen opens before its window is built.
        if (openState)
        {
            world.Screens.OpenStatistics(actor);
        }

        // Text colour 47 applies while statistics is open. CloseWindow sets it back to 52.
        kit.Colours.Text = StatisticsText;
        // The backdrop is drawn before the window opens.
        kit.DrawPicture(StatisticsBackdrop, 0, StatisticsBackdropX, 0);

        _stack.SetInputMode(InputMode);

        GuiOpenWindow window = _stack.OpenWindow(
            StatisticsTemplate, 0, StatisticsTop, StatisticsMessage)
            ?? throw new InvalidOperationException("The statistics window could not be opened.");
        Window = window;
        _kind = GuiCharacterScreen.Statistics;

        GuiWindowCanvas canvas = kit.Canvas(window);
        GuiControls controls = canvas.Controls;
        PieceBitmaps pieces = kit.Pieces;
        world.HudText.Window = canvas;

        // The statistics window has no inventory canvas or portraits, so the presentation lets go
        // of the inventory's.
        _presentation.Window = null;
        _presentation.Portraits = null;

        controls.SetUserData(StripControl, HelpHandle);
        // Control 10213 gets the help handle only while the scene is suspended. That covers 7
        // controls suspended and 6 (10214 through 10219) otherwise.
        for (int control = world.SceneMode == SceneSuspended
                ? FirstSceneButton : 10214; control <= LastSceneButton; control++)
        {
            controls.SetUserData(control, HelpHandle);
        }

        // The body lines are drawn from the character creation's scratch.
        CharacterCreation creation = CreationSource?.Invoke() ?? new CharacterCreation(world, _tables);
        StatisticsDraw draw = new(world, new StatisticsDrawParts(
            new PartyPanel(world, new PortraitBox(pieces)),
            new StatisticsLines(world, pieces) { Window = canvas },
            new SheetClasses(world.InterfaceData ?? throw new InvalidOperationException(
                "The interface data is not loaded (LoadExecutableTables).")),
            new DamageLine(world), new ExperienceLine(_tables),
            creation.LoadScratch, () => creation.Scratch, () => world.Registers.SelectedActor,
            kit.DrawPicture));
        window.AfterControlsCallback = shown => draw.Draw(kit.Canvas(shown));

        window.BeforeControlsCallback = shown => pieces.DrawWindowBackground(shown.X, shown.Y);

        (int control, int state)[] states =
        [
            (11307, 0),
            (11305, 0),
            (11306, 0),
            (10300, 4),
            (11319, 1),
            (11320, 1)
        ];
        foreach ((int control, int state) in states) controls.SetState(control, state);

        // The two text controls are emptied each build, so no earlier text survives a rebuild.
        canvas.SetControlText(11319, string.Empty);
        canvas.SetControlText(11320, string.Empty);

        if (world.SceneMode != SceneSuspended)
        {
            controls.SetState(11308, 1);
            controls.SetState(11305, 1);
        }

        // Item controls 11215 through 11217, so 3 controls, route to StatisticsItem.
        for (int control = StatisticsItemFirst; control <= StatisticsItemLast; control++)
        {
            GuiControls.SetControlData(controls, control, StatisticsItemHandle, CellMask);
        }

        _stack.Dispatcher.SetIdleCallback(message => world.HudHelp.Callback(Words(message)));

        Show(window);
        // The cursor image is selected only after the window is shown.
        _stack.CursorImages.Select(6001, 1);
        return window;
    }

    /// <summary>Closes the open window along with any overlay or container
    /// window over it.</summary>
    private void CloseWindow()
    {
        // Overlays and a container window are closed even when no screen window is open. The
        // core's container closes before its window.
        _itemUse.CloseDescription();
        _itemUse.CloseDetailsWindow();

        if (_itemUse.Container is not null)
        {
            _world.Containers.Close();
            _itemUse.CloseContainerWindow();
        }

        GuiOpenWindow? window = Window;
        if (window is null)
        {
            return;
        }

        bool inventory = _kind == GuiCharacterScreen.Inventory;
        // Window is cleared before the manager closes it, so lambdas that check Window see it
        // closed.
        Window = null;
        _presentation.Window = null;
        _presentation.Portraits = null;
        _stack.Inventory.Colours.Text = 52;
        _stack.Manager.CloseWindow(window);

        // Closing the inventory repaints the scene under a hidden cursor.
        if (inventory)
        {
            Action? repaint = SceneRepaint;
            if (repaint is not null)
            {
                _stack.WithoutCursor(repaint);
            }
        }
    }

    public Action? SceneRepaint { get; set; }

    private void Show(GuiOpenWindow window)
    {
        // The display is enabled before showing, the window is shown under a hidden cursor, and
        // then it is presented.
        _stack.Display.Enabled = 1;
        _stack.WithoutCursor(() => _stack.Manager.ShowWindow(window));
        _stack.Display.Present();
    }

    /// <summary>
    /// Handle 0x6C6F1, the inventory window's messages: the control goes to
    /// the screens, and a portrait that selects a member without a secondary
    /// owner describes that member.
    /// </summary>
    public int InventoryMessage(GuiMessage message)
    {
        int control = message.ControlId;
        // This condition is taken before Control runs, because the call can change the secondary
        // owner and the screen. It needs a portrait control 11300 through 11303, modifier word
        // below 8, no secondary owner (9999) and a HUD text window.
        bool option =
            control is >= 11300 and <= 11303 && message[ModifierWord] < 8
            && _world.Inventory.State.SecondaryOwner == 9999
            && _world.HudText.Window is not null;
        ScreenResult result = _world.Screens.Control(
            message.ControlId, ButtonAction(message), message[ModifierWord]);
        Follow(result);

        // The member is described only if the control asked for a redraw and the inventory is
        // still presented.
        if (option && result == ScreenResult.Handled &&
            _world.Screens.Open == CharacterScreen.Inventory && Window is not null)
        {
            // The description sum is reset before the member is described.
            _world.HudText.DescriptionSum = 0;
            _world.HudText.DescribeMember(_world.Inventory.State.SelectedActor);
        }

        // The result is always 0, whatever the screens answered.
        return 0;
    }

    private static int ButtonAction(GuiMessage message)
    {
        // The 32 and 128 actions pass through; any other becomes 32.
        bool keyboard = message[2] is 32 or 128;
        // For example, 64 becomes 32, while 128 stays 128.
        return keyboard ? message[2] : 32;
    }

    /// <summary>
    /// The statistics window's messages: a status message or the close button
    /// closes the screen, keys go to the HUD, portraits select a member, the
    /// navigation buttons follow the screens and other buttons go to the
    /// HUD's strip.
    /// </summary>
    public int StatisticsMessage(GuiMessage message)
    {
        // With no scene (the title's Create) the close button leaves through the HUD's strip,
        // which goes back to the title.
        if (message[0] == 2 && message.ControlId == 10308 && _world.SceneMode == 0 && Hud is { } strip)
        {
            _world.Screens.CloseStatistics();
            strip.Strip(message, CloseWindow);
            return -1;
        }

        // Word 0 of 1 is a status message, which returns the core callback's status. The close
        // button 10308 returns -1.
        if (message[0] == 1 || (message[0] == 2 && message.ControlId == 10308))
        {
            int status;
            if (message[0] == 1)
            {
                status = _world.Screens.StatisticsCallback(
                    GuiMessage.CloseRequest().ToArray());
            }
            else
            {
                _world.Screens.CloseStatistics();
                status = -1;
            }

            // The window closes only after the core has closed the screen.
            CloseWindow();

            // The close button revives fallen members before the scene resumes.
            if (message[0] == 2)
            {
                ReviveMembers();
            }

            // The scene resumes last, after the window is closed and members are revived.
            _world.ResumeScene();
            return status;
        }

        // Keys go to the HUD, bar 'v' in either case.
        if (message[0] == 6 && Hud is { } hud)
        {
            // OR-ing in 32 folds an ASCII capital to lower case, so 'V' (0x56) becomes 'v' (0x76).
            // A 'v' key is swallowed and returns 0.
            if (((message.KeyWord | 32) & 255) != 'v')
            {
                hud.Main(message, () => { _world.Screens.CloseStatistics(); CloseWindow(); });
                // The HUD may have closed the screen. Adopt rebuilds only if the core still has
                // one open and no window presents.
                Adopt();
            }

            return 0;
        }

        int control = message.ControlId;
        if (control is >= 11300 and <= 11303)
        {
            // The slot is 0 through 3, from controls 11300 through 11303.
            int slot = control - 11300;

            // A slot without a party member goes to the HUD when there is one.
            if (_world.Objects.Entry(slot).Item1 != ObjectKind.Combatant && Hud is { } portraitHud)
            {
                portraitHud.Portrait(message, () => { _world.Screens.CloseStatistics(); CloseWindow(); });
                return 0;
            }

            // The previous actor is read before SelectMember changes it.
            short previous = _world.Screens.Actor;
            Follow(_world.Screens.SelectMember(slot));

            // A newly selected member is described.
            if (slot != previous && _world.Screens.Open == CharacterScreen.Statistics)
            {
                _world.HudText.DescribeMember((short)slot);
            }
        }
        else if (control is 10300 or 11304)
        {
            Follow(_world.Screens.NavigationButton(control));
        }
        else if (message[0] == 2)
        {
            // Only button messages (word 0 of 2) reach the strip.
            Hud?.Strip(message, CloseWindow);
        }

        return 0;
    }

    private void ReviveMembers()
    {
        CombatRecords combat = _world.CombatRecords;
        // Slots 0 through 3. A slot changes only when its word at offset 6 is non-zero and byte 28
        // is exactly 0 as a signed byte. A negative byte 28 is left as it is.
        for (int slot = 0; slot < 4; slot++)
        {
            Span<byte> member = combat.Combatant(slot);
            if (CombatRecords.Word(member, 6) != 0 && (sbyte)member[28] == 0)
            {
                member[28] = 1;
            }
        }
    }

    /// <summary>
    /// Handle 0x8A8D5: an item control of the statistics window, passed to the
    /// screens with its action.
    /// </summary>
    private int StatisticsItem(GuiMessage message)
    {
        _world.Screens.StatisticsItem(message.ControlId, message[2]);
        return 0;
    }

    /// <summary>Applies a screen result: a redraw shows the open inventory
    /// again or rebuilds the window; with no screen open the window
    /// closes.</summary>
    private void Follow(ScreenResult result)
    {
        CharacterScreens screens = _world.Screens;
        // When the core has no screen open, any result closes the window.
        if (screens.Open == CharacterScreen.None)
        {
            CloseWindow();
            return;
        }

        // Results other than Handled leave an open window as it is.
        if (result == ScreenResult.Handled)
        {
            // The inventory redraws in place only while it is the screen presented. Otherwise the
            // window is rebuilt for whatever the core now has open.
            if (Screen == screens.Open && Window is not null && screens.Open == CharacterScreen.Inventory)
            {
                // The inventory redraws in place under a hidden cursor.
                _stack.WithoutCursor(() => _stack.Manager.ShowWindow(Window));
                return;
            }

            CloseWindow();
            if (screens.Open == CharacterScreen.Inventory)
            {
                BuildInventory(screens.Actor, _world.Inventory.State.SecondaryOwner,
                    openState: false);
            }
            else
            {
                BuildStatistics(screens.Actor, openState: false);
            }
        }
    }

    /// <summary>
    /// A message's words viewed as signed words; a bit-identical
    /// reinterpretation.
    /// </summary>
    private static short[] Words(GuiMessage message) =>
        message.ToArray().Select(word => (short)word).ToArray();

    private enum GuiCharacterScreen : byte
    {
        Inventory,
        Statistics
    }
}
