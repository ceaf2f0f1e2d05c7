using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The command bar: the window at 55,42 with the mode buttons, the game and file menus, and the
/// party's buttons. It closes the bar when a button is chosen, and returns -1 when the screen's
/// loop ends.
/// </summary>
public sealed class CommandBarWindow
{
    /// <summary>
    /// BarControl doubles as the first help-text slot. Row-one text for control c is the word at
    /// FirstRowTexts + 4 * (c - BarControl), so FirstButton 10202 reads the word at 3146.
    /// </summary>
    public const int BarControl = 10201;
    public const int FirstButton = 10202;
    public const int LastButton = 10211;
    /// <summary>
    /// Control 10212 lies between the two rows and is neither hit-tested nor given the list
    /// handler.
    /// </summary>
    public const int FirstSecondButton = 10213;
    public const int LastSecondButton = 10219;
    public const int HelpControl = 10307;
    private const int FirstRowTexts = 3142;
    private const int SecondRowTexts = 12914;
    private const int TextStride = 4;
    private const int EnteredMode = 0; // the registers' mode outside combat

    private const int EmptyText = 3197;

    public const int StatisticsButton = 10300;
    public const int GameMenuButton = 10301;
    public const int FileMenuButton = 10302;
    public const int OptionsButton = 10303;
    public const int MapButton = 10305;
    public const int CentreButton = 10306;
    public const int ExitButton = 10308;
    public const int ExploreButton = 10310;
    public const int ScenesButton = 10311;
    public const int CombatButton = 10312;
    public const int InventoryButton = 11304;
    public const int SpellsButton = 11305;
    public const int BarEffectsButton = 11306;
    public const int IgnoredKey = 3849;
    private const int MenuX = 92;
    private const int MenuY = 71;
    private const int GameMenuTitle = 3323;
    private const int GameMenuCombatTitle = 3312;
    private const int GameMenuFirst = 3340;
    private const int GameMenuSecond = 3345;
    private const int GameMenuThird = 3350;
    private const int FileMenuTitle = 3198;
    private const int FileMenuCombatTitle = 3357;
    private const int FileMenuFirst = 3375;
    private const int FileMenuSecond = 3340;
    private const int FileMenuThird = 3380;
    private const int HoverPasses = 3;
    private const int ExploreMode = 1;
    private const int ScenesMode = 2;
    private const int CombatMode = 4;

    public const int Template = 10500;
    public const int WindowX = 55;
    public const int WindowY = 42;
    public const int BackgroundFrame = 1;
    public const int ScreenSurface = 1;
    public const int InputMode = 2;
    public const int OpenFailedMessage = 3388;
    public const int FollowersControl = 10313;
    private const int WaitCursor = 1;

    /// <param name="world">The game world (the mode, and resuming the scene when one closes).</param>
    public CommandBarWindow(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>The game world (the mode, and resuming the scene when one closes).</summary>
    public GameWorld World { get; }

    /// <summary>Whether the bar is open.</summary>
    public bool IsOpen { get; set; }

    /// <summary>Closes the bar, putting the HUD back.</summary>
    public void Close()
    {
        // Only an open bar asks the party presentation to close it, so a repeated Close never
        // calls CloseCommandBar twice. IsOpen and the HUD window are cleared either way.
        if (IsOpen)
        {
            this.World.PartyPresentation.CloseCommandBar();
        }
        IsOpen = false;

        World.HudText.Window = null;
    }

    /// <summary>Writes the help line for a button.</summary>
    public void ShowHelp(IWindowCanvas window, int control, string text)
        => World.HudText.DrawDescription(window, 11270, text);

    /// <summary>The bar's window canvas; null when the bar is not open.</summary>
    public IWindowCanvas? Window { get; set; }

    /// <summary>
    /// Every help text and menu title passes through here, so before the interface data is loaded
    /// any hover, menu or non-default ClearHelp throws.
    /// </summary>
    private PartsData Data
        => World.InterfaceData
       ?? throw new InvalidOperationException(
           "The interface data is not loaded (LoadExecutableTables).");

    private IWindowCanvas Bar
        => Window
       ?? throw new InvalidOperationException(
           "The command bar's window is not open (38CC:0000 is null).");

    /// <summary>Clears the help line, unless it already shows the default text.</summary>
    public void ClearHelp(IWindowCanvas window, int control)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Returning early avoids a redundant redraw and Refresh when the default text already
        // shows.
        if (World.HudText.DescriptionIsDefault)
        {
            return;
        }

        var empty = Data.Text(EmptyText);
        // Control 11270 is drawn through the HUD text's description, and any other control gets
        // the empty text set directly.
        if (control == 11270)
        {
            World.HudText.DrawDescription(window, control, empty);
        }
        else
        {
            window.SetControlText(control, empty);
        }

        window.Refresh();
        World.HudText.DescriptionIsDefault = true;
    }

    /// <summary>Handles a hover or click over the bar, showing the help of the button under the mouse.</summary>
    public int Hover(GuiMessage message)
    {
        IWindowCanvas bar = Bar;
        // Kind 2 is a click on the bar itself. Kind 4 takes the pointer from words 6 and 7, made
        // relative to the bar's top-left corner. Every other kind is ignored.
        switch (message[2])
        {
            case 2:
                if (message.ControlId == BarControl)
                {
                    ClearHelp(bar, HelpControl);
                    World.Engine.Input.Apply(0);
                }

                return 0;
            case 4:
                int x = message[6] - bar.Left;
                int y = message[7] - bar.Top;
                var rectangle = new GuiRectangle();
                // With hovered at BarControl and inside false, a pointer outside the bar's
                // rectangle skips both rows and clears the help.
                int hovered = BarControl;
                bool inside = false;
                ScreenWindow.QueryRectangle(bar.Controls, BarControl, ref rectangle);
                if (Inside(rectangle, x, y))
                {
                    // The first row of buttons, then the second one.
                    hovered = FirstButton;
                    for (; hovered <= LastButton && !inside; hovered++)
                    {
                        ScreenWindow.QueryRectangle(bar.Controls, hovered, ref rectangle);
                        inside = Inside(rectangle, x, y);
                    }

                    if (inside)
                    {
                        hovered--; // the loop's increment, only on the match
                    }
                    else
                    {
                        // Unlike the first row, this loop does not stop at a match, so where
                        // rectangles overlap the highest matching id wins.
                        for (int candidate = FirstSecondButton;
                             candidate <= LastSecondButton;
                             candidate++)
                        {
                            ScreenWindow.QueryRectangle(bar.Controls, candidate, ref rectangle);
                            if (Inside(rectangle, x, y))
                            {
                                hovered = candidate;
                                inside = true;
                            }
                        }
                    }
                }

                if (!inside)
                {
                    ClearHelp(bar, HelpControl);
                }
                else if (hovered is >= FirstSecondButton and <= LastSecondButton)
                {
                    // Second-row text for 10215 is the word at 12914 + 4 * 2 = 12922, which is
                    // then used as a text offset.
                    ShowHelp(bar, HelpControl,
                        Data.Text(Data.Word(SecondRowTexts + (TextStride * (hovered - FirstSecondButton)))));
                }
                else if (hovered is >= BarControl and <= LastButton)
                {
                    ShowHelp(bar, HelpControl,
                        Data.Text(Data.Word(FirstRowTexts + (TextStride * (hovered - BarControl)))));
                }

                return 0;
            default:
                return 0;
        }
    }

    private static bool Inside(GuiRectangle rectangle, int x, int y)
        => GuiGeometry.InRectangle(
            rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom, x, y);

    /// <summary>Handles the command bar's message, returning -1 when the screen's loop ends.</summary>
    /// <param name="message">The event record the GUI handed.</param>
    /// <param name="services">The screen's parts and the ones outside it.</param>
    public int Message(GuiMessage message, CommandBarServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        ScreenOpenServices screen = services.Screen;
        // Event 1 closes the bar and ends the screen's loop with -1. Event 6 passes every key
        // except IgnoredKey to the HUD run, with Close as its callback. Event 2 is a control
        // click.
        switch (message.Event)
        {
            case 1:
                Close();
                return -1;
            case 6:
                if (message.KeyWord != IgnoredKey)
                {
                    services.Hud(message, Close);
                }

                break;
            case 2:
                {
                    int control = message.ControlId;

                    switch (control)
                    {
                        // Control 0 and the followers button get no down state; the followers
                        // button sets its own state in Control.
                        case 0 or FollowersControl:
                            break;
                        default:
                            // The clicked control shows its down state.
                            Bar.Controls.SetState(control, 4);
                            screen.Display.Present();
                            break;
                    }

                    // Only the game menu's second choice yields a value (-1). Every other path
                    // falls through to the input flush.
                    if (Control(control, services) is { } value)
                    {
                        return value;
                    }

                    break;
                }
        }

        // Every event that does not end the loop flushes pending input before returning 0.
        screen.Input.FlushInput();
        return 0;
    }

    private int? Control(int control, CommandBarServices services)
    {
        GameWorld world = World;
        ScreenOpenServices screen = services.Screen;
        // The selected actor is read once, before any Close or scene resume, and is used by the
        // statistics, inventory, spells, effects and centre actions.
        short selected = world.Registers.SelectedActor;
        switch (control)
        {
            case FollowersControl:
                // In combat the followers can't be moved this way.
                if (world.Registers.Mode != EnteredMode)
                {
                    break;
                }

                // True disbands and false gathers. The button cycle below reads PlaceFollowers
                // after that call.
                if (world.PlaceFollowers)
                {
                    world.CombatMove.Start.Disband(false);
                }
                else
                {
                    world.CombatMove.Start.Gather(false);
                }

                Bar.Controls.CycleButton(FollowersControl, !world.PlaceFollowers ? 1 : 0);
                break;
            case GameMenuButton:
                {
                    // The first option is left out in combat.
                    bool inCombat = world.Registers.Mode != EnteredMode;
                    // The result is compared with ExploreMode (1) and ScenesMode (2) as plain
                    // choice numbers, and any other result restores the bar.
                    int result = services.Menu(
                        MenuX,
                        MenuY,
                        Text(inCombat ? GameMenuCombatTitle : GameMenuTitle),
                        ExploreMode,
                        [
                            inCombat ? null : Text(GameMenuFirst), Text(GameMenuSecond),
                            Text(GameMenuThird)
                        ]);

                    switch (result)
                    {
                        // For choice 1 the bar closes and Stop runs before the save.
                        case ExploreMode:
                            Close();
                            services.Stop();
                            services.SaveGame();
                            break;
                        case ScenesMode:
                            Close();
                            // Choice 2 clears the modal loop flag and returns -1, so Message ends
                            // the screen's loop as well.
                            world.Screens.ModalLoopRunning = false;
                            return -1;
                        default:
                            Restore(control, services);
                            break;
                    }

                    break;
                }

            case FileMenuButton:
                {
                    // The second option is left out in combat.
                    bool inCombat = world.Registers.Mode != EnteredMode;
                    // Choice 1 loads, 2 saves and 3 sets the game over flag, and the bar closes
                    // before each one.
                    switch (services.Menu(
                        MenuX,
                        MenuY,
                        Text(inCombat ? FileMenuCombatTitle : FileMenuTitle),
                        ExploreMode,
                        [
                            Text(FileMenuFirst), inCombat ? null : Text(FileMenuSecond),
                            Text(FileMenuThird)
                        ]))
                    {
                        case ExploreMode:
                            Close();
                            services.LoadGame();
                            break;
                        case ScenesMode:
                            Close();
                            services.SaveGame();
                            break;
                        case 3:
                            Close();
                            world.SetGameOverFlag(true);
                            break;
                        default:
                            Restore(control, services);
                            break;
                    }

                    break;
                }

            case OptionsButton:
                // The button state is set and presented before Close takes the bar down.
                Bar.Controls.SetState(control, 5);
                screen.Display.Present();
                Close();
                services.Options();
                break;
            case MapButton:
                Close();
                world.Automap.Open();
                break;
            case ExploreButton:
            case ScenesButton:
            case CombatButton:
                // Explore, Scenes and Combat map to modes 1, 2 and 4.
                Mode(control == ExploreButton ? ExploreMode : control == ScenesButton ? ScenesMode : CombatMode, services);
                break;
            case StatisticsButton:
                Close();
                world.Screens.OpenStatistics(selected);
                break;
            case InventoryButton:
                Close();
                world.Screens.OpenInventory(selected, 9999);
                break;
            case SpellsButton:
                Bar.Controls.SetState(control, 4);
                screen.Display.Present();
                Close();
                services.Spells(selected);
                break;
            case BarEffectsButton:
                Bar.Controls.SetState(control, 4);
                screen.Display.Present();
                Close();
                services.Effects(selected);
                break;
            case ExitButton:
                Close();
                world.ResumeScene();
                screen.Gui.RefreshDisplay();
                break;
            case CentreButton:
                {
                    // The scene resumes, centred on the selected actor, who is then highlighted.
                    Close();
                    world.ResumeScene();
                    screen.Gui.RefreshDisplay();
                    world.Engine.View.CenterOn(selected, 1);
                    for (int repeat = 0; repeat < 3; repeat++)
                    {
                        services.Highlight(selected);
                    }

                    break;
                }
        }

        return null;
    }

    private void Mode(int mode, CommandBarServices services)
    {
        World.Engine.Input.Set((short)mode);

        // The selected mode goes only after the scene resumes.
        Close();
        World.ResumeScene();
        services.Screen.Gui.RefreshDisplay();
    }

    // Shows the window again after a cancelled menu and puts the buttons' states back.
    private void Restore(int control, CommandBarServices services)
    {
        // This is null only when Open failed to get a window, and then there is nothing to show
        // again.
        GuiOpenWindow? window = GuiWindow;
        if (window is not null)
        {
            services.Screen.Gui.ShowWindow(window);
        }

        // State 5 releases the clicked menu button. In combat the followers button is forced to
        // state 1; otherwise ShowFollowers redraws it from PlaceFollowers.
        Bar.Controls.SetState(control, 5);
        if (World.Registers.Mode != EnteredMode)
        {
            Bar.Controls.SetState(FollowersControl, 1);
        }
        else
        {
            ShowFollowers(Bar.Controls);
        }
    }

    private string Text(int offset) => Data.Text(offset);

    /// <summary>The window's GUI handle, kept for the menus' window restore; null when unopened.</summary>
    public GuiOpenWindow? GuiWindow { get; set; }

    /// <summary>Opens the bar.</summary>
    /// <param name="services">The screen's parts and the ones outside it.</param>
    public void Open(CommandBarServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        ScreenOpenServices screen = services.Screen;

        // The scene is suspended before anything opens. Exit, Centre and the mode buttons resume
        // it.
        World.SuspendScene();
        services.InterfaceFrame(ScreenSurface, BackgroundFrame, 0);
        screen.SetInputMode(InputMode);
        GuiOpenWindow? window = screen.OpenWindow(Template, WindowX, WindowY, services.Handles.Message);
        GuiWindow = window;
        // On failure GuiWindow stays null, Window and IsOpen keep their earlier values, and no
        // handlers are set.
        if (window is null)
        {
            ScreenOpening.Fatal(screen, OpenFailedMessage);
            return;
        }

        Window = screen.Canvas(window);
        // IsOpen becomes true only once the canvas exists, so Close asks the party presentation to
        // close only a bar that actually opened.
        IsOpen = true;
        GuiWindowCallbacks.SetBeforeControlsCallback(window, services.Handles.BeforeControls);
        // The loop starts at BarControl, so the bar control itself also gets the list handler.
        for (int control = BarControl; control <= LastButton; control++)
        {
            window.Controls.SetUserData(control, services.Handles.ListButton);
        }

        // The second row's clicks run through the same handler.
        for (int control = FirstSecondButton; control <= LastSecondButton; control++)
        {
            window.Controls.SetUserData(control, services.Handles.ListButton);
        }

        // The help line starts cleared unless the HUD already shows the default description.
        ClearHelp(Window, HelpControl);

        screen.Gui.ShowWindow(window);
        ShowFollowers(window.Controls);
        // A non-zero party mode overrides ShowFollowers and leaves the followers button in state
        // 1.
        if (screen.PartyMode() != 0)
        {
            window.Controls.SetState(FollowersControl, 1);
        }

        screen.Display.Present();
        screen.SelectCursor(6001, 1);
    }

    private void ShowFollowers(GuiControls controls)
    {
        // The two states are set in turn and the last one stays: 0 while followers are placed, 5
        // otherwise.
        if (World.PlaceFollowers)
        {
            controls.SetState(FollowersControl, 1);
            controls.SetState(FollowersControl, 0);
        }
        else
        {
            controls.SetState(FollowersControl, 4);
            controls.SetState(FollowersControl, 5);
        }
    }
}

/// <summary>
/// The command bar's event services: the screen's services, the placement and GUI runs, and the
/// outside handlers the buttons call.
/// </summary>
/// <param name="Screen">The screen's services (input, display, windows, colours, cursors...).</param>
/// <param name="Handles">The bar's tokens into the screen's own handlers.</param>
/// <param name="InterfaceFrame">Places the interface display's frame.</param>
/// <param name="Menu">Chooses from a menu, returning the choice.</param>
/// <param name="Hud">The HUD screen's own event run.</param>
/// <param name="Spells">Opens the spell book.</param>
/// <param name="Effects">Opens the spell book's effects view.</param>
/// <param name="Options">Opens the options screen.</param>
/// <param name="LoadGame">Loads a game (the file menu's first choice).</param>
/// <param name="SaveGame">Saves the game (the file menu's second choice).</param>
/// <param name="Stop">Called before the game menu's save.</param>
/// <param name="Highlight">The centre button's repeated show.</param>
public sealed record CommandBarServices(
    ScreenOpenServices Screen,
    ScreenHandles Handles,
    Action<int, int, int> InterfaceFrame,
    Func<int, int, string, int, string?[], int> Menu,
    Func<GuiMessage, Action?, int> Hud,
    Action<short> Spells,
    Action<short> Effects,
    Action Options,
    Action LoadGame,
    Action SaveGame,
    Action Stop,
    Action<short> Highlight);
