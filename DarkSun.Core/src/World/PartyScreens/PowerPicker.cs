using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;
using System;
using System.Runtime.InteropServices;

namespace DarkSun.Core.World.PartyScreens;

using DarkSun.Core.Objects;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;

/// <summary>
/// The picker of a psionic character's new powers. The list shows the powers of the
/// selected group that the character does not know or has not raised to the top
/// level; the label line shows, for the power under the pointer, the cost of
/// enhancing it (the ability score plus its adjustment plus the level it is known at)
/// or the text offering to learn it, with the name of the power below.
/// </summary>
public sealed class PowerPicker
{
    /// <summary>The number of powers, the first control of the list and the number of
    /// its buttons.</summary>
    public const int Powers = 34;
    /// <summary>
    /// The 21 list buttons are FirstControl through FirstControl + 20.
    /// </summary>
    public const int FirstControl = 0x2BCD;
    public const int Buttons = 21;

    /// <summary>The icon of the first power.</summary>
    public const int FirstPowerIcon = 3000;

    /// <summary>The frame of the list.</summary>
    public const int ListFrame = 5;

    /// <summary>The level a known power is no longer listed at, the callback and mask of
    /// the list's buttons, and the psionic record's byte of a power's group with its
    /// mask and the shift and mask of the level.</summary>
    public const int TopLevel = 30;
    public const uint ButtonCallback = 0x86379;
    private const int ButtonMask = 0x66;
    private const int GroupByte = 3;
    private const int GroupMask = 0x3F;
    /// <summary>
    /// The level is bits 3 to 7 of the psionic byte. A byte of 0xF0 gives (0xF0 &gt;&gt; 3) &amp;
    /// 0x1F = 30, which is TopLevel, so the power is not listed.
    /// </summary>
    private const int LevelShift = 3;
    private const int LevelMask = 0x1F;

    /// <summary>The format the label's lines are printed with.</summary>
    private const int LabelFormat = 0x3018;

    /// <summary>The height of a line of the label and the top and bottom of the area
    /// presented below the label's line.</summary>
    private const int LineHeight = 7;
    private const int ShownTop = 2;
    private const int ShownBottom = 0x10;

    /// <summary>The controls of the group button, the picks count and the exit
    /// button.</summary>
    public const int GroupControl = 0x2C38;

    public const int PicksControl = 0x2C37;
    public const int ExitControl = 0x4396;

    /// <summary>The number of the powers' groups.</summary>
    public const int Groups = 3;
    private const int GroupTitles = 0x30FA;
    private const int ExitText = 0x300C;
    private const int CancelText = 0x3011;
    private const int MoreTitle = 0x303C;
    private const int LearnText = 0x2FE7;
    private const int EnhanceFormat = 0x304A;
    private const int EnhancedText = 0x305E;
    private const int LearnedText = 0x306A;
    private const int PickText = 0x3026;
    private const int PicksFormat = 0x3021;

    /// <summary>The line of the label, its width and its colours.</summary>
    private const int LabelY = 0x46;
    private const int LabelWidth = 0x9F;
    private const int LabelForeground = 0xD3;
    private const int LabelShade = 0xFE;
    private const int LabelErase = 0xD0;

    /// <summary>The frames of the power the pointer is over and of the powers.</summary>
    private const int HoverFrame = 8;
    private const int PlainFrame = 5;

    /// <summary>The description of the first power.</summary>
    private const int DescriptionBase = 0x8B;

    /// <summary>The psionic record's byte of the ability of a power.</summary>
    private const int AbilityByte = 0;

    /// <summary>The ability of a psionic power and the shift of its adjustment.</summary>
    private const int AbilityMask = 7;
    private const int AdjustmentShift = 3;
    /// <summary>
    /// The mask every list button carries, both when listed and after a release.
    /// </summary>
    private const int RestoredMask = 0x66;

    /// <summary>The template of the picker's window.</summary>
    public const int Template = 0x445D;

    /// <summary>The window's position.</summary>
    public const int WindowX = 80;
    public const int WindowY = 43;

    /// <summary>The piece set the frames are loaded from.</summary>
    public const int FrameSet = 8;

    /// <summary>The input mode with the picker open.</summary>
    public const int InputMode = 4;
    /// <summary>
    /// The same class number as PartyLevelUp.PsionicClass.
    /// </summary>
    public const int PowerClass = 12;

    /// <summary>The picker's control the group is shown at.</summary>
    private const int NameControl = 0x2C38;

    /// <summary>The first of the group titles in the resource.</summary>
    private const int FirstWord = 0x30FA;

    /// <summary>The combatant record offset of the name.</summary>
    private const int CombatantName = 40;

    /// <summary>The cursor selected when the picker opens.</summary>
    private const int PointerCursor = 6001;
    public PowerPicker(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>
    /// Gets the scene.
    /// </summary>
    public GameWorld World { get; }

    /// <summary>
    /// Gets or sets the opened window.
    /// </summary>
    public IWindowCanvas? Window { get; set; }

    /// <summary>
    /// Gets or sets the text of the first line of the label.
    /// </summary>
    public string? LabelFirst { get; set; }

    /// <summary>
    /// Gets or sets the text of its second line.
    /// </summary>
    public string? LabelSecond { get; set; }

    private PartsData Data => World.InterfaceData ??
        throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    private IWindowCanvas Picker => Window ??
        throw new InvalidOperationException("The picker's window is not open (40B0:0000 is null).");

    private IPartyPresentation Presentation => World.PartyPresentation;

    private SpellScreenState State => World.SpellScreenState;

    /// <summary>
    /// Fills the list with the powers of the member's group that it does not know or
    /// has not raised to the top level, drawing each power's icon and frame, and clears
    /// the controls after them.
    /// </summary>
    /// <returns>The window event.</returns>
    public int RedrawList()
    {
        IWindowCanvas window = Picker;
        var member = World.Inventory.State.SelectedActor;
        var entries = State.Entries;

        var count = 0;
        for (var power = 0; power < Powers; power++)
        {
            // Without a power table every power reads as group 0. Powers are then listed only
            // while the member's group is 0.
            var group = World.PowerTable?.PsionicRecordByte(power, GroupByte) ?? 0;
            if ((group & GroupMask) != State.PowerGroup[member]) continue;
            // Powers the member does not know are always listed. Known ones stay listed until
            // their level reaches TopLevel.
            if (World.Psionics.Knows(member, power) &&
                (World.Spells.PsionicByte(member, power) >> LevelShift & LevelMask) >= TopLevel) continue;

            entries[count++] = (short)power;
        }

        entries[count] = 0;

        var rectangle = new GuiRectangle();
        for (var index = 0; index < count; index++)
        {
            var control = FirstControl + index;
            // Each listed button gets the button callback. ButtonEvent finds its power at the same
            // index of the entries.
            GuiControls.SetControlData(window.Controls, control, ButtonCallback, RestoredMask);
            IPieceBitmap? icon = Presentation.LoadIcon(entries[index] + FirstPowerIcon);
            if (icon is not null)
            {
                ScreenWindow.QueryRectangle(window.Controls, control, ref rectangle);
                // The icon sits one pixel inside the control, so the frame drawn at the control's
                // corner surrounds it.
                Presentation.DrawBitmap(icon, (short)(rectangle.Left + window.Left + 1),
                                        (short)(rectangle.Top + window.Top + 1), 0, false);
            }

            IPieceBitmap? frames = World.ScreenWindow.Frames;
            if (frames is not null)
            {
                Presentation.DrawBitmap(frames, (short)(rectangle.Left + window.Left),
                                        (short)(rectangle.Top + window.Top), PlainFrame, true);
            }
        }

        // Buttons past the list get no callback and no mask, so they do not answer.
        for (var control = count; control < Buttons; control++)
            GuiControls.SetControlData(window.Controls, FirstControl + control, 0, 0);

        return WindowResult.Continue;
    }

    /// <summary>
    /// Draws the label: each of its two lines centred to the given width, the previous
    /// text of each line erased first, and the new text remembered. The area covered
    /// is then presented.
    /// </summary>
    /// <param name="window">The window the label belongs to.</param>
    public void DrawLabel(IWindowCanvas window, int y, int width, int foreground, int shade,
                          int erase, string first, string second)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);

        var format = Data.Text(LabelFormat);
        var half = (short)width / 2;
        int low, high;
        // low and high grow over all four draws, so the presented area covers both the old text
        // and the new. They start one column wide around the centre.
        low = half;
        high = half + 1;
        void DrawLine(string text, int lineY, int textColour, int shadeColour)
        {
            var textWidth = window.TextWidth(text);
            var left = half - textWidth / 2;
            low = Math.Min(left, low);
            high = Math.Max(left + textWidth, high);
            window.FormatText(left, lineY, format, 0, 255, LabelShade, textColour, 20, shadeColour, text);
        }

        // The old text is erased by drawing it again, centred the same way, in the erase colour
        // for both text and shade. It must be erased before the new text is drawn.
        if (LabelFirst is not null) DrawLine(LabelFirst, y, erase, erase);
        DrawLine(first, y, foreground, shade);
        if (LabelSecond is not null) DrawLine(LabelSecond, y + LineHeight, erase, erase);
        DrawLine(second, y + LineHeight, foreground, shade);
        // Remembered for the next draw to erase. Open resets them to null, so the first draw
        // erases nothing.
        LabelFirst = first;
        LabelSecond = second;
        // The presented strip runs from y + 2 to y + 16, which covers both lines, 7 pixels apart.
        window.Present(window.Left + low, window.Top + y + ShownTop,
                       window.Left + high, window.Top + y + ShownBottom);
    }

    /// <summary>
    /// Closes the picker: the item details if open, the window and its frames; then
    /// the scene is resumed and the party display refreshed.
    /// </summary>
    public void Close()
    {
        if (World.ItemUse.DetailsOpen) World.ItemUse.CloseDetails();
        // The window is closed only when it is open. The frames and Window are cleared either way.
        if (Window is not null) Presentation.ClosePickerWindow();
        World.ScreenWindow.Frames = null;
        // Run's loop ends once Window is null, so every close has to clear it.
        Window = null;
        World.ResumeScene();
        World.PartyGui?.RefreshDisplay();
    }

    /// <summary>
    /// Closes the picker.
    /// </summary>
    public void CloseWindow() => Close();

    /// <summary>
    /// Answers the picker's window and, after any event but a close, flushes the
    /// queued input: a close closes the picker; the group button turns to the next
    /// group, wrapping to the first, and shows its title; the exit button asks whether
    /// to leave and closes the picker when the first answer is chosen.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <returns>The window event.</returns>
    public int WindowEvent(GuiMessage message)
    {
        var result = HandleWindowEvent(message);
        if (message.Event != GuiEvent.Close) FlushInput?.Invoke();
        return result;
    }

    /// <summary>
    /// Gets or sets an action that flushes the queued input after each window event
    /// other than a close; null flushes nothing.
    /// </summary>
    public Action? FlushInput { get; set; }

    private int HandleWindowEvent(GuiMessage message)
    {
        switch (message.Event)
        {
            case GuiEvent.Close:
                CloseWindow();
                return WindowResult.Closed;

            case GuiEvent.Control:
                if (message.ControlId == NameControl)
                {
                    var member = World.Inventory.State.SelectedActor;
                    var group = State.PowerGroup;
                    // The group is kept per member, so Open shows the same group the next time the
                    // member picks. It is compared as a signed byte, so 2 becomes 3 and wraps to
                    // 0.
                    group[member]++;
                    if ((sbyte)group[member] >= Groups) group[member] = 0;
                    // Group titles are four bytes apart: group 2 reads its word at FirstWord + 8.
                    Picker.SetControlText(NameControl, Data.Text(Data.Word(FirstWord + ((sbyte)group[member] << 2))));
                    Picker.Redraw();
                    return WindowResult.Continue;
                }

                if (message.ControlId == ExitControl)
                {
                    // Only the first button leaves. Any other answer, including a cancel (0),
                    // redraws the picker.
                    const int Leave = 1;
                    if (World.AskButtons(Data.Text(MoreTitle),
                                         [Data.Text(ExitText), Data.Text(CancelText)]) == Leave)
                    {
                        CloseWindow();
                    }
                    else
                    {
                        Picker.Redraw();
                    }

                    return WindowResult.Continue;
                }

                break;
        }

        return WindowResult.Continue;
    }

    /// <summary>
    /// Answers a button of the powers: the pointer over it draws the hover frame and
    /// the power's label, the pointer leaving it draws the plain frame and the prompt;
    /// pressing it learns or enhances the power and counts a pick down, closing the
    /// window when none is left; releasing it shows the power's description and resets
    /// the buttons' data.
    /// </summary>
    public int ButtonEvent(GuiMessage message)
    {
        IWindowCanvas window = Picker;
        var control = message.ControlId;
        // A button's power is its entry at the offset of the control from FirstControl.
        var power = State.Entries[(short)(control - FirstControl)];
        var member = World.Inventory.State.SelectedActor;

        // The third word of the message holds the button event.
        switch (message[2])
        {
            case GuiPointerAction.Enter:
                DrawFrame(window, control, HoverFrame);
                if (World.Psionics.Knows(member, power))
                {
                    var ability = World.PowerTable?.PsionicRecordByte(power, AbilityByte) ?? 0;
                    // The low three bits choose the ability, and the signed byte shifted right
                    // gives the adjustment. With a score of 15, a byte of 0xF9 (ability 1,
                    // adjustment -7 >> 3 = -1) and level 3, the cost is 15 - 1 + 3 = 17.
                    var cost = (short)(CombatStats.AbilityScore(World.Objects, member, ability & AbilityMask)
                                       + ((sbyte)ability >> AdjustmentShift)
                                       + World.Spells.Level(member, power));
                    DrawLabel(window, LabelY, LabelWidth, LabelForeground, LabelShade, LabelErase,
                              PrintfFormatter.Format(Data.Text(EnhanceFormat), (int)cost), NameOf(power));
                }
                else
                {
                    DrawLabel(window, LabelY, LabelWidth, LabelForeground, LabelShade, LabelErase,
                              Data.Text(LearnText), NameOf(power));
                }

                return WindowResult.Continue;

            case GuiPointerAction.Leave:
                DrawFrame(window, control, PlainFrame);
                DrawPrompt(window);
                return WindowResult.Continue;

            case GuiPointerAction.Press:
            {
                string detail;
                if (World.Psionics.Knows(member, power))
                {
                    World.Spells.Enhance(member, power);
                    detail = Data.Text(EnhancedText);
                }
                else
                {
                    World.Spells.LearnPower(member, power);
                    detail = Data.Text(LearnedText);
                }

                DrawLabel(window, LabelY, LabelWidth, LabelForeground, LabelShade, LabelErase,
                          NameOf(power), detail);
                var hud = World.HudText;
                // Run sets the picks count. The last pick closes the picker, which ends Run's
                // loop.
                if (--hud.LevelOrPicks == 0)
                {
                    CloseWindow();
                    return WindowResult.Closed;
                }

                // Otherwise the count is shown again and the label returns to the prompt.
                window.SetControlText(PicksControl, PrintfFormatter.Format(Data.Text(PicksFormat), (int)hud.LevelOrPicks));
                window.Redraw();
                DrawPrompt(window);
                return WindowResult.Continue;
            }

            case GuiPointerAction.Release:
            {
                if (World.ItemUse.DetailsOpen)
                {
                    World.ItemUse.CloseDetails();
                    window.Redraw();
                }

                var popup = World.ItemDescriptionWindow ??
                    throw new InvalidOperationException("The item description window is not set (ItemDescriptionWindow).");
                // A power's description is the resource numbered 0x8B higher: power 5 shows 0x90.
                popup.Show(power + DescriptionBase);
                // Every list button loses its callback but keeps the mask. Only RedrawList sets
                // the callbacks again.
                for (var clearControl = FirstControl; clearControl < FirstControl + Buttons; clearControl++)
                    GuiControls.SetControlData(window.Controls, clearControl, 0, RestoredMask);
                return WindowResult.Continue;
            }

            default:
                return WindowResult.Continue;
        }
    }

    /// <summary>
    /// Draws a frame of the list over its control.
    /// </summary>
    /// <param name="window">The list's window.</param>
    /// <param name="control">The control.</param>
    /// <param name="frame">The frame.</param>
    private void DrawFrame(IWindowCanvas window, int control, int frame)
    {
        var rectangle = new GuiRectangle();
        ScreenWindow.QueryRectangle(window.Controls, control, ref rectangle);
        IPieceBitmap? frames = World.ScreenWindow.Frames;
        if (frames is not null)
        {
            Presentation.DrawBitmap(frames, (short)(rectangle.Left + window.Left),
                                    (short)(rectangle.Top + window.Top), frame, true);
        }
    }

    /// <summary>
    /// Draws the prompt to pick a power with the selected member's name.
    /// </summary>
    /// <param name="window">The list's window.</param>
    private void DrawPrompt(IWindowCanvas window)
    {
        // The name starts at offset 40 of the combatant record and ends at its terminator.
        var name = GameText.CString(World.CombatRecords.Combatant(
            World.Inventory.State.SelectedActor)[CombatantName..]);
        DrawLabel(window, LabelY, LabelWidth, LabelForeground, LabelShade, LabelErase,
                  Data.Text(PickText), name);
    }

    /// <summary>
    /// Gets the name of a power.
    /// </summary>
    private string NameOf(int power) => World.Spells.PowerName(power) ?? string.Empty;

    /// <summary>
    /// Gets or sets the picker's GUI window.
    /// </summary>
    public GuiOpenWindow? GuiWindow { get; set; }

    /// <summary>
    /// Opens the psionic power picker for a member: selects the member, loads the
    /// frames, suspends the scene, sets the input mode and opens the window; the window
    /// shows the picks left, the group's title and the prompt, and the list is drawn
    /// after the controls.
    /// </summary>
    /// <param name="member">The party member that picks.</param>
    /// <param name="services">The presentation and GUI services.</param>
    public void Open(int member, ScreenOpenServices services)
    {
        ArgumentNullException.ThrowIfNull(services);

        GameWorld world = World;
        // The member is made both the selected and the active actor. The list, the prompt and the
        // group all read it.
        world.Inventory.State.SelectedActor = (short)member;
        world.Screens.ActiveActor = (short)member;
        // The frames are loaded before the window opens, so the list and the hover frames find
        // them.
        world.ScreenWindow.Frames = services.LoadPieces(FrameSet);
        LabelFirst = LabelSecond = null;
        world.SuspendScene();
        services.SetInputMode(InputMode);

        GuiOpenWindow? window = services.OpenWindow(Template, WindowX, WindowY, WindowEvent);
        GuiWindow = window;
        // A failed open leaves GuiWindow null, so Run's loop does not start.
        if (window is null)
        {
            return;
        }

        IWindowCanvas canvas = services.Canvas(window);
        Window = canvas;
        // The list is drawn after the window's controls, whenever they are drawn.
        GuiWindowCallbacks.SetAfterControlsCallback(window,
            _ => RedrawList());

        canvas.SetControlText(PicksControl, PrintfFormatter.Format(Data.Text(PicksFormat), (short)world.HudText.LevelOrPicks));
        window.Controls.SetState(PicksControl, 1);
        canvas.SetControlText(NameControl,
                              Data.Text(Data.Word(FirstWord + ((sbyte)State.PowerGroup[member] << 2))));
        // The window is shown before the label, so the label is drawn over it and then presented.
        services.Gui.ShowWindow(window);
        DrawLabel(canvas, LabelY, LabelWidth, LabelForeground, LabelShade, LabelErase,
                  Data.Text(PickText), GameText.CString(world.CombatRecords.Combatant(member)[CombatantName..]));
        services.Display.Present();
        services.SelectCursor(PointerCursor, 1);
    }

    /// <summary>
    /// Counts a member's picks from its psionic skill level — one, one more at level
    /// four and one more at an odd level — opens the picker when the member has the
    /// skill, and dispatches the messages until the window closes.
    /// </summary>
    /// <param name="member">The party member.</param>
    /// <param name="services">The presentation and GUI services.</param>
    /// <param name="poll">Polls the next message.</param>
    public void Run(int member, ScreenOpenServices services, GuiPollMessage poll)
    {
        ArgumentNullException.ThrowIfNull(poll);

        // A skill level of 1 gives two picks, 2 gives one, 3 gives two and 4 gives two. Level 4 is
        // even, so the two extras never add up to three picks.
        var skillLevel = CombatStats.SkillLevel(World.Objects, member, PowerClass);
        // With no skill nothing opens, and the picks count keeps its old value.
        if (skillLevel != 0)
        {
            World.HudText.LevelOrPicks = 1;
            if (skillLevel == 4) World.HudText.LevelOrPicks++;
            if ((skillLevel & 1) != 0) World.HudText.LevelOrPicks++;
            Open(member, services);
        }

        // The loop polls until a close clears Window. Messages whose poll result is not Ok are
        // dropped.
        while (GuiWindow is not null && Window is not null)
        {
            if (poll(GuiWindow, out GuiMessage message) == 0)
                services.Dispatcher.DispatchAndPresent(message, services.Display);
        }
    }
}
