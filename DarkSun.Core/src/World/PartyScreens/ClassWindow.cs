using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>The party class-selection window. It has eight class buttons, and the buttons
/// of the groups the member may not take are greyed out. Three of the buttons first ask
/// for an element. The chosen class goes to the selected actor, and then the character
/// screen that was open before is reopened.</summary>
public sealed class ClassWindow(GameWorld world)
{
    
public const int CloseControl = 17302;
    
public const int FirstClassControl = 17303;
    
public const int LastClassControl = 17310;
    
private const int SecondClassControl = 17304;
    
public const int Template = 17502;
    
public const int WindowX = 73;
    
public const int WindowY = 41;
    
public const int FirstClass = 1;
    
public const int ClassLimit = 18;
    
public const int Groups = 8;
    
private const int FirstTextColor = 39;
    
private const int PsionicPointsY = 67;
    
private const int HitPointsY = 60;
    
private const int PortraitX = 87;
    
private const int PortraitY = 66;
    
private const int AbilityLabelX = 49;
    
private const int AbilityValueX = 73;
    
private const int AbilityY = 25;
    
private const int AbilityStep = 7;
    
private const int Abilities = 6;
    
private const int ClassLineY = 95;
    
private const int AbilityNames = 3826;
    
private const int AfterFirstGroup = 3;
    
private const int AfterLastButtons = 9;
    
private const int AfterSecondGroup = 6;
    
private const int AlignmentX = 4;
    
private const int AlignmentY = 81;
    
private const int EarthText = 12465;
    
private const int ElementTitle = 12453;
    
private const int ExperienceY = 102;
    
private const int FireText = 12471;
    
public const int InputMode = 5;
    
private const int LabelFormat = 12441;
    
private const int LabelX = 4;
    
private const int LabelY = 88;
    
private const int LevelsX = 46;
    
private const int NameFormat = 12312;
    
private const int NoClassNotice = 12405;
    
private const int NumbersX = 25;
    
private const int SecondTextColor = 47;
    
private const int TemplarControl = 17309;
    
private const int ValueFormat = 12432;
    
private const int WaterText = 12476;

    /// <summary>The game world the window works on.</summary>
    public GameWorld World { get; } = world ?? throw new ArgumentNullException(nameof(world));

    /// <summary>The opened window, or null when it could not be opened.</summary>
    public DarkSun.Core.Frontend.GuiOpenWindow? GuiWindow { get; set; }
    
    /// <summary>Set until closed.</summary>
    public bool IsOpen { get; set; }
    
    /// <summary>Set while another active window owns the presentation; closing then leaves it alone.</summary>
    public bool ActiveWindowOpen { get; set; }

    /// <summary>The dispatcher whose idle callback is cleared on close.</summary>
    public GuiDispatcher? Dispatcher { get; set; }

    /// <summary>Adds the chosen class to the selected actor; null skips it.</summary>
    public PartyClassAdder? ClassAdder { get; set; }

    /// <summary>Called after every message except the close message; null skips it.</summary>
    public Action? FlushInput { get; set; }

    /// <summary>
    /// This throws if the interface tables have not been loaded.
    /// </summary>
    private PartsData Data => this.World.InterfaceData ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>Closes the window.</summary>
    public void Close()
    {
        // The idle callback is cleared on every close, even when the window was never opened.
        this.Dispatcher?.SetIdleCallback(null);
        // The presentation is closed only if this window opened it and no other active window owns
        // it.
        if (!this.ActiveWindowOpen && this.IsOpen)
        {
            this.World.PartyPresentation.CloseClassWindow();
        }

        // Clearing this ends the message loop in Build.
        this.IsOpen = false;
    }

    /// <summary>The window callback: handles the message, then flushes the input unless the window was closed.</summary>
    public int Callback(GuiMessage message)
    {
        var result = this.HandleCallback(message);
        // Event 1 is the close message, and no flush follows it.
        if (message.Event != 1)
        {
            this.FlushInput?.Invoke();
        }

        return result;
    }

    private int HandleCallback(GuiMessage message)
    {
        switch (message.Event)
        {
            case 1:
                this.Close();
                // After the window closes, the inventory state no longer records a character
                // dialog.
                this.World.Inventory.State.CharacterDialog = 0;
                return -1;
            case 6:
                // 283 is the Escape key word.
                if (message.KeyWord == 283)
                {
                    this.Close();
                }

                return 0;
            case 2:
            {
                var id = message.ControlId;
                if (id == CloseControl)
                {
                    this.Close();
                    return 0;
                }

                // The unsigned cast wraps ids below CloseControl to large values, so only 17302 to
                // 17310 pass. CloseControl is handled above, which leaves the eight class buttons,
                // 17303 to 17310.
                if ((ushort)(id - CloseControl) > 8)
                {
                    return 0;
                }

                // The class number is the button's group base plus its position plus one. For
                // example, 17303 gives 0+0+1 = 1, 17304 gives 3+1+1 = 5, 17305 gives 6+2+1 = 9,
                // 17309 gives 6+6+1 = 13 and 17310 gives 9+7+1 = 17. Each button therefore matches
                // the group that Group assigns to that class.
                var cls = ClassBase(id) + (id - FirstClassControl) + 1;
                // Only the first two buttons and the templar button ask for an element. Their
                // classes 1, 5 and 13 each start a group of four.
                if ((uint)(id - FirstClassControl) is 0 or 1 || id == TemplarControl)
                {
                    var element = this.World.AskButtons(
                        this.Data.Text(ElementTitle),
                        [
                            this.Data.Text(EarthText),
                            this.Data.Text(FireText),
                            this.Data.Text(WaterText),
                        ]);
                    // Earth, fire and water add 1 to 3 to the base class. Any other answer adds
                    // nothing and keeps the base class of the group.
                    var pcs = element switch
                    {
                        1 => 1,
                        2 => 2,
                        3 => 3,
                        _ => 0,
                    };
                    cls += pcs;
                }

                this.ClassAdder?.AddClass(this.World.Inventory.State.SelectedActor, cls);
                this.Close();
                return 0;
            }

            default:
                return 0;
        }
    }

    /// <summary>The offset added to a class button's position to get its class number.</summary>
    private static int ClassBase(int control)
    {
        return control switch
        {
            FirstClassControl => 0,
            SecondClassControl => 3,
            LastClassControl => AfterLastButtons,
            _ => 6,
        };
    }

    /// <summary>The party presentation.</summary>
    private IPartyPresentation Presentation => this.World.PartyPresentation;

    /// <summary>Opens the window for the member, or shows a notice when no class may be
    /// taken, then reopens the remembered screen.</summary>
    public void Open(int member, ClassWindowServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        var world = this.World;

        // Every group starts disabled until a class in it is found takeable.
        var groups = new bool[Groups];
        var any = false;
        // This checks classes 1 to 17. ClassLimit itself is excluded.
        for (var cls = FirstClass; cls < ClassLimit; cls += 1)
        {
            var ok = services.CanTake(member, cls);
            // A group's flag is set when any of its classes may be taken.
            groups[Group(cls)] |= ok;
            any |= ok;
        }

        // In both branches the remembered screen is reopened afterwards.
        if (!any)
        {
            world.Notice(this.Data.Text(NoClassNotice));
        }
        else
        {
            this.Build(member, services, groups);
        }
        this.Return(services);
    }

    /// <summary>The button group a class belongs to.</summary>
    private static int Group(int cls)
    {
        return cls switch
        {
            >= 5 and <= 8 => 1,
            9 => 2,
            10 => 3,
            11 => 4,
            12 => 5,
            >= 13 and <= 16 => 6,
            17 => 7,
            _ => 0,
        };
    }

    private void Build(int member, ClassWindowServices services, bool[] taken)
    {
        var world = this.World;
        var screen = services.Screen;
        screen.SetInputMode(InputMode);
        // When no window opens, IsOpen stays false and nothing is drawn, but Open still reopens
        // the remembered screen.
        var window = screen.OpenWindow(ClassWindow.Template, WindowX, ClassWindow.WindowY, this.Callback);
        this.GuiWindow = window;
        if (window is null)
        {
            return;
        }

        var canvas = screen.Canvas(window);
        this.IsOpen = true;
        var record1 = world.CombatRecords.Character(member);
        var record2 = world.CombatRecords.Combatant(member);

        canvas.SetTextColor(39);
        services.Numbers.PsionicPoints(canvas, record1, record2, NumbersX, PsionicPointsY, 255);
        canvas.SetTextColor(47);
        services.Portrait.Draw(record2, PortraitX, PortraitY);
        services.Numbers.HitPoints(canvas, record1, record2, NumbersX, HitPointsY, 255);
        // The rows sit 7 apart starting at 25, so the six abilities span y 25 to 60.
        for (var row = 0; row < Abilities; row += 1)
        {
            canvas.FormatText(
                AbilityLabelX,
                (row * 7) + 25,
                this.Data.Text(NameFormat),
                new object[] { 0, 255, 254, canvas.TextColor, 20, canvas.ShadeColor, this.Data.Text(this.Data.Word(AbilityNames + (4 * row))) });
        }

        for (var row = 0; row < Abilities; row += 1)
        {
            canvas.FormatText(
                AbilityValueX,
                (row * 7) + 25,
                this.Data.Text(ValueFormat),
                new object[] { 0, 255, 254, canvas.TextColor, 20, canvas.ShadeColor, (int)(sbyte)record2[34 + row] });
        }

        services.Names.Alignment(canvas, record1, LabelX, AlignmentY);
        canvas.FormatText(4, LabelY, this.Data.Text(LabelFormat), new object[] { 0, 255, 254, canvas.TextColor, 20, canvas.ShadeColor });
        services.Classes.Levels(canvas, record1, LevelsX, LabelY);
        services.Lines.DrawClassLine(canvas, record1, LabelX, ClassLineY);
        // The scratch must be loaded for this member before the experience lines read it.
        services.Creation.LoadScratch(member, member);
        services.Experience.Draw(canvas, services.Creation.Scratch, LabelX, ExperienceY);

        // Button index equals group index, so group g is control 17303+g. State 1 greys out a
        // group no class enabled.
        for (var group = 0; group < 8; group += 1)
        {
            if (!taken[group])
            {
                window.Controls.SetState(FirstClassControl + group, 1);
            }
        }

        screen.SetInputMode(5);
        screen.SelectCursor(6001, 1);
        screen.Display.Present();

        // Runs the interface until the window closes.
        while (this.IsOpen && this.GuiWindow is { } current)
        {
            // Only a poll result of 0 carries a message to dispatch.
            if (services.Poll(current, out var message) == 0)
            {
                screen.Dispatcher.DispatchAndPresent(message, screen.Display);
            }
        }
    }

    /// <summary>Reopens the screen remembered for the actor and restores the cursor.</summary>
    private void Return(ClassWindowServices services)
    {
        var screens = this.World.Screens;
        var id = screens.RememberedActor;
        // An actor outside 0 to 3 has no remembered screen and falls through to the statistics
        // screen.
        var code = id is >= 0 and < 4 ? screens.RememberedScreen[id] : RememberedScreenKind.None;
        switch (code)
        {
            // A supplied inventory reopen is preferred, and otherwise the inventory opens
            // directly.
            case RememberedScreenKind.Inventory when services.Inventory is { } inventory:
                inventory(id);
                break;
            case RememberedScreenKind.Inventory:
                screens.OpenInventory(id, 9999);
                break;
            case RememberedScreenKind.Spells:
                services.Spells(id);
                break;
            case RememberedScreenKind.Effects:
                services.Effects(id);
                break;
            default:
                if (services.Statistics is { } statistics)
                {
                    statistics(id);
                }
                else
                {
                    screens.OpenStatistics(id);
                }
                break;
        }

        // The cursor is restored whether or not the class window opened.
        services.Screen.SelectCursor(6001, 1);
    }
}

/// <summary>The services the class window uses.</summary>
/// <param name="Screen">The whole-interface window opener and presenter.</param>
/// <param name="Poll">One buffered UI message.</param>
/// <param name="CanTake">Whether the member may take the class.</param>
/// <param name="Names">The name block.</param>
/// <param name="Numbers">The two numbers.</param>
/// <param name="Classes">The class levels.</param>
/// <param name="Experience">The experience lines.</param>
/// <param name="Portrait">The portrait box.</param>
/// <param name="Lines">The class line.</param>
/// <param name="Creation">The creation scratch and calls.</param>
/// <param name="Spells">The spells screen reopen.</param>
/// <param name="Effects">The effects screen reopen.</param>
/// <param name="Statistics">The statistics reopen (null opens directly).</param>
/// <param name="Inventory">The inventory reopen (null opens directly).</param>
public sealed record ClassWindowServices(
    ScreenOpenServices Screen,
    GuiPollMessage Poll,
    Func<int, int, bool> CanTake,
    SheetNames Names,
    SheetNumbers Numbers,
    SheetClasses Classes,
    ExperienceLine Experience,
    PortraitBox Portrait,
    StatisticsLines Lines,
    CharacterCreation Creation,
    Action<short> Spells,
    Action<short> Effects,
    Action<short>? Statistics = null,
    Action<short>? Inventory = null);
