using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The party interface's spell screen window: its close, and the group picture's events, which
/// highlight the icon with a hint line, show the group icon's description and, once armed,
/// close the window and begin turning undead for the selected actor.
/// </summary>
public sealed class SpellScreenWindow
{
    /// <summary>
    /// Equals the arming message, 64.
    /// </summary>
    public const int Armed = 0x40;
    public const int TurnUndead = 190;
    private const int DefaultTextColor = 52;
    private const int GroupPictureIndexCell = 12536;
    private const int HintText = 12898;
    private const int HoverFrame = 4;
    private const int PlainFrame = 5;
    private const int PressedFrame = 5;
    private const int NoMode = 255;
    private const int FirstGroupIcon = 3044;
    private const int FirstGroupDescription = 197;
    private const int DescriptionControl = 11270;
    private const int ClearedLineControl = 11317;
    private const int ArmedEntry = 171;
    public GameWorld World { get; }
    public IWindowCanvas? Window { get; set; }
    public GuiDispatcher? Dispatcher { get; set; }

    public SpellScreenWindow(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    private PartsData Data => World.InterfaceData ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");
    private IPartyPresentation Presentation => World.PartyPresentation;
    /// <summary>
    /// Every group picture message reads this first, so with no window open even an unhandled
    /// message throws.
    /// </summary>
    private IWindowCanvas Screen => Window ?? throw new InvalidOperationException("The spell screen's window is not open (DS:11A4 is null).");

    public bool GroupPictureArmed
    {
        // Stored as 0 or 1 in the shared entries, but any nonzero entry reads as armed.
        get => World.SpellScreenState.Entries[ArmedEntry] != 0;
        set => World.SpellScreenState.Entries[ArmedEntry] = (short)(value ? 1 : 0);
    }

    /// <summary>
    /// Closes the window: the character screens remember it for the selected actor, the idle
    /// callback, help texts, group icon and frames clear, and an open window's controls close.
    /// </summary>
    public void Close()
    {
        if (World.ItemUse.DetailsOpen) World.ItemUse.CloseDetails();
        // The last character screen remembers this window.
        var screens = World.Screens;
        screens.RememberedActor = World.Inventory.State.SelectedActor;
        // Only the low two bits pick the slot, so the actor is remembered in one of four slots and
        // actors four apart share one.
        screens.RememberedScreen[World.Inventory.State.SelectedActor & 3] = RememberedScreenKind.Spells;
        Dispatcher?.SetIdleCallback(null);
        World.HudHelp.FirstPowerHelp = null;
        World.HudHelp.SecondPowerHelp = null;
        World.SpellScreenState.GroupIcon = null;
        World.ScreenWindow.Frames = null;
        // With no controls the presentation window is not closed and Window keeps its value; the
        // portrait target is still reset below.
        if (World.ScreenWindow.Controls is not null)
        {
            Presentation.CloseSpellWindow();
            World.ScreenWindow.Controls = null;
            Window = null;
        }
        World.Inventory.State.PortraitTarget = 0;
    }

    /// <summary>
    /// The group picture's handler. Message 2 highlights the icon and shows the hint line,
    /// message 4 draws it plain and clears the help line, message 64 arms the picture, message 128
    /// closes open item details, shows the hint and the group icon's description and arms it, and
    /// message 32 while armed closes the window and begins turning undead for the selected actor.
    /// </summary>
    public int GroupPictureEvent(GuiMessage message)
    {
        var window = Screen;
        var state = World.SpellScreenState;
        var frames = World.ScreenWindow.Frames;
        switch (message[2])
        {
            case 2: // Highlight the icon and show the hint
                // Hover messages are ignored while item details are open, so the icon and hint
                // never draw over them.
                if (!World.ItemUse.DetailsOpen)
                {
                    World.ScreenWindow.DrawListIcon(0, frames, Data.Word(GroupPictureIndexCell), 4, true);
                    World.HudText.DrawDescription(window, 11270, Data.Text(12898));
                }
                return 0;
            case 4: // Plain icon, help line cleared
                if (!World.ItemUse.DetailsOpen)
                {
                    World.ScreenWindow.DrawListIcon(0, frames, Data.Word(GroupPictureIndexCell), 5, true);
                    World.CommandBar.ClearHelp(window, 11317);
                }
                return 0;
            case 32: // While armed, begin turning undead
            {
                // Only armed after message 64 or 128; otherwise a press does nothing.
                if (!GroupPictureArmed) return 0;
                World.ScreenWindow.DrawListIcon(0, frames, message.ControlId - 11213, 5, false);
                World.ItemUse.Presentation.SetPrompt(state.GroupIconId, 1);
                // Read before Close so the context and targeting below use the actor that pressed
                // the picture.
                var actor = World.Inventory.State.SelectedActor;
                // Actions are granted only in a nonzero mode.
                if (World.Registers.Mode != 0) World.CombatState.GrantActions(World.Engine.Input.CursorSource, 0);
                Close();
                World.Inventory.State.ActivePrompt = (ushort)state.GroupIconId;
                World.ResumeScene();
                World.PartyGui?.RefreshDisplay();
                World.ItemUse.SetContext((byte)actor, 255, TurnUndead);
                // The caster level is cut to a byte, so a level above 255 wraps.
                World.Targeting.Begin(actor, state.GroupIconId, TurnUndead, 0, (byte)new PowerEffects(World).CasterLevel(actor, TurnUndead));
                return 0;
            }
            case 64: // Arm the picture
                GroupPictureArmed = true;
                return 0;
            case 128: // Show the group icon's description and arm the picture
                // Details close and the window redraws before the description, so it is not drawn
                // under them.
                if (World.ItemUse.DetailsOpen)
                {
                    World.ItemUse.CloseDetails();
                    window.Redraw();
                }
                World.HudText.DrawDescription(window, 11270, Data.Text(12898));
                (World.ItemDescriptionWindow ?? throw new InvalidOperationException("The item description window is not set (ItemDescriptionWindow).")).Show(state.GroupIconId + 197 - 3044);
                GroupPictureArmed = true;
                return 0;
            default:
                return 0;
        }
    }

}
