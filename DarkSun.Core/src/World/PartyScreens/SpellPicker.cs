/*
 * Lets one party member learn a spell. Run reads the member's skill level in class 11 and the
 * status byte 28, and looks downward from that level for any level that has learnable spells. If
 * it finds one, Open shows the window and Run polls and dispatches messages until the picker's
 * Window is null. BuildList, set as the after-controls callback, fills Spells for the level in
 * HudText.LevelOrPicks and sets up one button per spell. WindowEvent handles closing, cycling the
 * level and confirming exit, while ButtonEvent handles hover, leave, learning on a click and the
 * description on a right press, reading the spell from the shared Spells array.
 */
using DarkSun.Core.Frontend;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.World.PartyScreens;

public sealed class SpellPicker(GameWorld world)
{
    public const int FirstControl = 11213;
    public const int Buttons = 21;
    public const int FirstSpellIcon = 21000;
    public const uint ButtonCallback = 547104;
    public const int ButtonFrame = 0;
    private const int SpellKinds = 1;
    private const int ButtonMask = 102;
    /// <summary>
    /// Spells can hold 171 entries, but only the first 21 get buttons.
    /// </summary>
    private const int ListCapacity = 171;
    public const int LevelControl = 17300;
    public const int ExitControl = 17301;
    public const int LevelClass = 11;
    private const int LevelFormat = 12238;
    private const int ExitText = 12300;
    private const int CancelText = 12305;
    private const int NotChosenTitle = 12281;
    private const int LearnText = 12263;
    private const int LearnedText = 12269;
    private const int PickText = 12247;
    private const int LabelY = 81;
    private const int LabelWidth = 189;
    private const int LabelForeground = 129;
    private const int LabelShade = 150;
    private const int LabelErase = 153;
    private const int HoverFrame = 1;
    private const int PlainFrame = 0;
    private const int RefusedMode = 6;
    private const int LearnedPause = 100;
    private const int DescriptionBase = 1;
    private const int RestoredMask = 102;
    public const int Template = 17500;
    public const int WindowX = 65;
    public const int WindowY = 41;
    public const int FrameIcon = 15104;
    public const int InputMode = 6;
    public const int FirstUnableStatus = 5;
    private const int NameControl = 17300;

    public GameWorld World { get; } = world
      ?? throw new ArgumentNullException(nameof(world));

    /// <summary>
    /// ButtonEvent reads the entry at control minus FirstControl, so it relies on BuildList having
    /// filled this array for the current level.
    /// </summary>
    public short[] Spells { get; } = new short[ListCapacity];
    private IPartyPresentation Presentation => World.PartyPresentation;

    // Lists the spells learnable at the chosen level as push buttons with their
    // icons and frames; the remaining buttons are cleared.
    public int BuildList()
    {
        IWindowCanvas window = World.PowerPicker.Window ?? throw new InvalidOperationException(
           "The picker's window is not open (40B0:0000 is null).");

        // LevelOrPicks is the level chosen in the window; the result is the number of learnable
        // spells written into Spells.
        int count = World.SpellLists.Learnable(World.Inventory.State.SelectedActor,
           Spells, SpellKinds, World.HudText.LevelOrPicks);

        GuiRectangle button = default;
        for (int i = 0; i < count; i++)
        {
            int control = FirstControl + i;
            GuiControls.SetControlData(window.Controls, control,
               ButtonCallback, ButtonMask);

            IPieceBitmap? icon = Presentation.LoadIcon(Spells[i] + FirstSpellIcon);
            if (icon is not null)
            {
                ScreenWindow.QueryRectangle(window.Controls, control, ref button);
                // The icon is drawn one pixel inside the frame without presenting; the frame drawn
                // next presents both.
                Presentation.DrawBitmap(icon, (short)(button.Left + window.Left + 1),
                   (short)(button.Top + window.Top + 1), PlainFrame, false);
            }

            IPieceBitmap? frame = World.ScreenWindow.Frames;
            if (frame is not null)
                Presentation.DrawBitmap(frame, (short)(button.Left + window.Left),
                   (short)(button.Top + window.Top), PlainFrame, present: true);
        }
        // Buttons past the list get a zero callback and a zero mask.
        for (int i = count; i < Buttons; i++)
            GuiControls.SetControlData(window.Controls, FirstControl + i, 0, 0);
        return 0;
    }

    private PartsData Data => World.InterfaceData
      ?? throw new InvalidOperationException(
         $"The interface data is not loaded ({nameof(GameWorld.LoadExecutableTables)}).");

    private IWindowCanvas Picker => World.PowerPicker.Window
      ?? throw new InvalidOperationException(
         "The picker's window is not open (40B0:0000 is null).");

    public int WindowEvent(GuiMessage message)
    {
        int status = HandleWindowEvent(message);
        // Every event but the closing one flushes keyboard and mouse input.
        if (message.Event != 1)
            FlushInput?.Invoke();
        return status;
    }

    public Action? FlushInput { get; set; }
    private int HandleWindowEvent(GuiMessage message)
    {
        switch (message.Event)
        {
            // Closing returns -1; every other event returns 0.
            case 1:
                World.PowerPicker.Close();
                return -1;
            case 2 when message.ControlId == NameControl:
                IWindowCanvas learned = Picker;
                if (World.ItemUse.DetailsOpen)
                {
                    World.ItemUse.CloseDetails();
                    learned.Redraw();
                }
                // The level cycles from one up to half the skill level, rounded up.
                HudText texts = World.HudText;
                texts.LevelOrPicks++;
                // Cycles the level from 1 up to (skill + 1) >> 1: a skill of 7 allows levels 1 to
                // 4, and 4 wraps back to 1.
                if (texts.LevelOrPicks > (CombatStats.SkillLevel(World.Objects,
                      World.Inventory.State.SelectedActor, LevelClass) + 1) >> 1)
                    texts.LevelOrPicks = 1;
                learned.SetControlText(NameControl,
                   PrintfFormatter.Format(Data.Text(LevelFormat), (int)texts.LevelOrPicks));
                learned.Redraw();
                return 0;
            case 2 when message.ControlId == ExitControl:
                // A result of 1 closes the picker; any other answer sets mode 6 on the window and
                // redraws it.
                if (World.AskButtons(Data.Text(NotChosenTitle),
                      [Data.Text(ExitText), Data.Text(CancelText)]) == 1)
                    World.PowerPicker.Close();
                else
                {
                    IWindowCanvas picker = Picker;
                    picker.SetMode(RefusedMode);
                    picker.Redraw();
                }
                return 0;
            default:
                return 0;
        }
    }

    public int ButtonEvent(GuiMessage message)
    {
        IWindowCanvas window = Picker;
        int control = message.ControlId;
        // The control id minus FirstControl indexes Spells, so control 11215 reads entry 2.
        short power = Spells[(short)(control - FirstControl)];
        short member = World.Inventory.State.SelectedActor;
        ushort action = message[2];

        switch (action)
        {
            case 2: // entered
                DrawFrame(window, control, HoverFrame);
                World.PowerPicker.DrawLabel(window, LabelY, LabelWidth, LabelForeground,
                   LabelShade, LabelErase, Data.Text(LearnText), NameOf(power));
                return 0;

            case 4: // left
                DrawFrame(window, control, PlainFrame);
                // On leave, the pick text is shown with the C string that starts at byte 40 of the
                // member's combat record.
                string action2 = GameText.CString(
                  World.CombatRecords.Combatant(member).Slice(40));
                World.PowerPicker.DrawLabel(window, LabelY, LabelWidth, LabelForeground,
                   LabelShade, LabelErase, Data.Text(PickText), action2);
                return 0;

            case 32: // clicked
                // Learning ends the picker: the label shows the spell as learned, then a pause of
                // 100, then the window closes and -1 is returned.
                World.Spells.Learn(member, power);
                World.PowerPicker.DrawLabel(window, LabelY, LabelWidth, LabelForeground,
                   LabelShade, LabelErase, NameOf(power), Data.Text(LearnedText));
                Presentation.Delay(LearnedPause);
                World.PowerPicker.Close();
                return -1;

            case 128: // right press
                if (World.ItemUse.DetailsOpen)
                {
                    World.ItemUse.CloseDetails();
                    window.Redraw();
                }
                ItemDescription details = World.ItemDescriptionWindow
                  ?? throw new InvalidOperationException(
                     $"The item description window is not set ({nameof(GameWorld.ItemDescriptionWindow)}).");
                details.Show(power + DescriptionBase);
                // After the description opens, all 21 buttons get a zero callback and mask 102.
                for (int i = FirstControl; i < FirstControl + Buttons; i++)
                    GuiControls.SetControlData(window.Controls, i, 0, RestoredMask);
                return 0;

            default:
                return 0;
        }
    }

    private void DrawFrame(IWindowCanvas window, int control, int frame)
    {
        // Redraws only the frame bitmap over the control, at the window's offset, and presents it.
        GuiRectangle box = default;
        ScreenWindow.QueryRectangle(window.Controls, control, ref box);
        IPieceBitmap? bitmap = World.ScreenWindow.Frames;
        if (bitmap is not null)
            Presentation.DrawBitmap(bitmap, (short)(box.Left + window.Left),
               (short)(box.Top + window.Top), frame, present: true);
    }

    private string NameOf(int spell)
        => Data.Text(World.SpellLists.NamePointer(spell));

    // Opens the picker for the member at half the skill level, rounded up, and
    // shows it with the member's name.
    public void Open(int member, ScreenOpenServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        GameWorld world = World;
        PowerPicker picker = world.PowerPicker;
        // The member becomes both the inventory's selected actor and the screens' active actor.
        world.Inventory.State.SelectedActor = (short)member;
        world.Screens.ActiveActor = (short)member;
        world.ScreenWindow.Frames = Presentation.LoadIcon(FrameIcon);
        // Both label texts are cleared before the window opens.
        picker.LabelFirst = null;
        picker.LabelSecond = null;
        world.SuspendScene();
        services.SetInputMode(InputMode);
        GuiOpenWindow? gui = services.OpenWindow(Template, WindowX, WindowY, WindowEvent);
        picker.GuiWindow = gui;
        if (gui is null)
            return;
        IWindowCanvas window = services.Canvas(gui);
        picker.Window = window;
        GuiWindowCallbacks.SetAfterControlsCallback(gui, _ => BuildList());
        // The starting level is (skill + 1) >> 1, so a skill of 5 starts at level 3 and a skill of
        // 1 at level 1.
        sbyte spellLevel = (sbyte)(CombatStats.SkillLevel(world.Objects, member, LevelClass) + 1);
        world.HudText.LevelOrPicks = (sbyte)(spellLevel >> 1);
        window.SetControlText(NameControl,
           PrintfFormatter.Format(Data.Text(LevelFormat), (short)world.HudText.LevelOrPicks));
        // When the start level is 1, the level control's state is set to 1.
        if (world.HudText.LevelOrPicks == 1)
            gui.Controls.SetState(NameControl, 1);
        services.Gui.ShowWindow(gui);
        picker.DrawLabel(window, LabelY, LabelWidth, LabelForeground, LabelShade,
           LabelErase, Data.Text(PickText),
           GameText.CString(world.CombatRecords.Combatant(member).Slice(40)));
        services.Display.Present();
        services.SelectCursor(6001, 1);
    }

    // Opens the picker only when the member can learn a spell at some level and is
    // able to act, then dispatches its messages until it closes.
    public void Run(int member, ScreenOpenServices services, GuiPollMessage poll)
    {
        ArgumentNullException.ThrowIfNull(poll);
        GameWorld world = World;
        world.Inventory.State.SelectedActor = (short)member;
        int level = CombatStats.SkillLevel(world.Objects, member, LevelClass);
        // Members with no skill, or with status byte 28 at 5 or above, never see the picker.
        if (level <= 0 || (sbyte)world.CombatRecords.Combatant(member)[28] >= FirstUnableStatus)
            return;
        bool found = false;
        // The search starts at the full skill level and stops at the first level with a learnable
        // spell, leaving Spells filled for that level.
        for (; level != 0; level--)
        {
            if (world.SpellLists.Learnable(member, Spells, SpellKinds, (sbyte)level) != 0)
            {
                found = true;
                break;
            }
        }
        if (!found)
            return;
        Open(member, services);
        // Each pass polls the current GUI window; a poll result of 0 means a message arrived, and
        // it is dispatched and presented until the picker's Window is null.
        do
        {
            GuiOpenWindow? gui = world.PowerPicker.GuiWindow;
            if (gui is not null && poll(gui, out GuiMessage message) == 0)
                services.Dispatcher.DispatchAndPresent(message, services.Display);
        } while (world.PowerPicker.Window is not null);
    }
}
