/*
 * Runs the quick-spell popup. Open checks that the member is active and has a cast history,
 * suspends the scene, opens the window with Callback as its handler, fills the shared
 * QuickSpellPanel with the member, controls and window origin, draws the slots, and then polls
 * messages for as long as Popups.GameMenu holds a window. Callback turns slot messages into hover
 * frames, descriptions or casts, and turns the spell-screen button into a switch to the full spell
 * screen. Cast checks the chosen history entry and then either casts on the caster at once or
 * hands off to targeting.
 */
using DarkSun.Core.Frontend;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>The quick-spell panel window.</summary>
public sealed class QuickSpellWindow(
    GameWorld world,
    ScreenOpenServices services,
    PopupWindows popups,
    GuiPollMessage poll,
    SpellScreenOpener spellScreen)
{
    /// <summary>The WINDOWS.DAT record.</summary>
    public const int Template = 14002;

    /// <summary>Its frame set (the spell-icon slot frames).</summary>
    public const int FrameSet = 8;

    /// <summary>The button to the spell screen.</summary>
    public const int ScreenButton = 0x2C29;

    /// <summary>Last control.</summary>
    public const int LastControl = 0x2BD3;

    /// <summary>The game-menu mask <c>0x1c6</c>.</summary>
    public const int ControlMask = 0x1C6;

    /// <summary>The slots' control data.</summary>
    public const uint Handle = 0x55A7C;

    /// <summary>Highlight frame over a slot.</summary>
    public const int HoverFrame = 7;

    /// <summary>Back to rest.</summary>
    public const int RestingFrame = 5;

    /// <summary>Member isn't active.</summary>
    private const int NotActiveNotice = 1003;

    /// <summary>Member's cast-power history is empty.</summary>
    private const int NoPowersNotice = 1029;

    /// <summary>Psionic power that can't be used.</summary>
    private const int PsionicRefusedNotice = 1048;

    /// <summary>No uses of the spell left.</summary>
    private const int NoneLeftNotice = 1073;

    /// <summary>Already acted this round.</summary>
    private const int ActedNotice = 1090;

    /// <summary>Member is out of play.</summary>
    private const int OutOfPlayNotice = 1103;

    /// <summary>
    /// Cast kinds passed to ItemUse.SetContext: 0 for spells below FirstPriest, 1 for the remaining
    /// spells and out-of-range ids, 2 for psionic powers; Open also uses FirstSpells as the slot
    /// index 0.
    /// </summary>
    private const byte FirstSpells = 0;
    private const byte SecondSpells = 1;
    private const byte Psionic      = 2;
    /// <summary>
    /// Added to a psionic power id to get its cursor; 2862 equals FirstPsionicIcon minus
    /// FirstPsionic, so power 140 gives cursor 3002, the same picture as that slot's icon.
    /// </summary>
    private const int PsionicPromptDelta = 2862;

    /// <summary>Flag passed when finishing the cast.</summary>
    private const int WaitFlag = 1;

    /// <summary>Member status "active".</summary>
    private const int ActiveStatus = 1;

    /// <summary>Power target class 0.</summary>
    private const int TargetNone = 0;

    /// <summary>Caster-only target class.</summary>
    private const int TargetCaster = 7;

    /// <summary>Input mode while a target is picked.</summary>
    private const int TargetingMode = 5;

    /// <summary>Power ids with a descriptor.</summary>
    private const int DescriptorCount = 196;

    private GameWorld World { get; } = world ?? throw new ArgumentNullException(nameof(world));
    private ScreenOpenServices Services { get; } = services ?? throw new ArgumentNullException(nameof(services));
    private PopupWindows Popups { get; } = popups ?? throw new ArgumentNullException(nameof(popups));
    private GuiPollMessage Poll { get; } = poll ?? throw new ArgumentNullException(nameof(poll));
    private SpellScreenOpener SpellScreen { get; } = spellScreen ?? throw new ArgumentNullException(nameof(spellScreen));

    /// <summary>
    /// Every notice text is looked up here, so any refusal path throws rather than staying silent
    /// if the interface data has not been loaded.
    /// </summary>
    private PartsData Data
        => World.InterfaceData
            ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>
    /// Shared with the world: Open writes the member, controls and origin into it, and its Redraw,
    /// run as the after-controls callback, reads them back.
    /// </summary>
    private QuickSpellPanel Panel => World.QuickSpells;

    /// <summary>Opens the panel for a member.</summary>
    public void Open(int member)
    {
        // Disarmed on every open, so a right-click description only works after a 0x100 slot
        // message in this window.
        World.SpellWindow.GroupPictureArmed = false;
        Panel.Member = member;

        Span<byte> record = World.CombatRecords.Combatant(member);
        // Byte 0x1C of the combatant record must equal ActiveStatus; otherwise the full spell
        // screen opens instead, with a notice.
        if (record[0x1C] != ActiveStatus)
        {
            SpellScreen.Open((short)member);
            World.Notice(Data.Text(NotActiveNotice));
            return;
        }

        // Only slot 0 is checked, so a member whose first history slot is empty is sent to the
        // spell screen.
        if (Panel.History(member, FirstSpells) == 0)
        {
            SpellScreen.Open((short)member);
            World.Notice(Data.Text(NoPowersNotice));
            return;
        }

        // The spell screen owns the scene while it is up.
        if (World.SceneMode != SceneModes.Suspended)
        {
            // Marks that the popup suspended the scene itself; the spell-screen button clears this
            // mark before closing.
            Popups.GameMenuSuspendedScene = 1;
            World.SuspendScene();
        }

        GuiOpenWindow? window = Services.OpenWindow(Template, 0, 0, Callback);
        // Stored in both fields before the null check, so a failed open leaves them null and the
        // poll loop never starts.
        Popups.GameMenu = window;
        Popups.ActiveScreenWindow = window;
        if (window is null)
        {
            return;
        }

        GuiWindowCallbacks.SetAfterControlsCallback(window, _ => Panel.Redraw());
        GuiWindowCallbacks.SetBeforeControlsCallback(window, _ => PopupCallbacks.RestoreScreen());
        // Inclusive range, so the seven ids from FirstControl to LastControl all get the same
        // handle and mask.
        for (int control = QuickSpellPanel.FirstControl; control <= LastControl; control++)
        {
            GuiControls.SetControlData(window.Controls, control, Handle, ControlMask);
        }

        // A missing frame set is allowed: outlines, dim frames and hover frames are then skipped,
        // but icons are still drawn.
        IPieceBitmap? framesPiece = Services.LoadPieces(FrameSet);
        World.ScreenWindow.Frames = framesPiece;
        Panel.Controls = window.Controls;
        Panel.WindowLeft = window.X;
        Panel.WindowTop = window.Y;
        Panel.FramesLoaded = framesPiece is not null;
        DrawSlots(member, framesLoaded: framesPiece is not null);

        Services.Display.Present();
        Services.SelectCursor(6001, 1);

        // Dispatching runs Callback, whose Close and control branches call CloseGameMenu.
        while (Popups.GameMenu is { } live)
        {
            Poll(live, out GuiMessage message);
            Services.Dispatcher.DispatchAndPresent(message, Services.Display);
        }
    }

    /// <summary>Window callback.</summary>
    public int Callback(GuiMessage message)
    {
        switch (message.Event)
        {
            case GuiEvent.Close:
                Popups.CloseGameMenu();
                // Returns before the input flush that the other events get.
                return -1;

            case GuiEvent.Five:
                // The slot is the control id minus FirstControl, so control 0x2BCF is slot 2;
                // message[2] selects the command in SlotMessage.
                SlotMessage(message.ControlId - QuickSpellPanel.FirstControl, message[2]);
                break;

            case GuiEvent.Control:
                if (message.ControlId == ScreenButton)
                {
                    Popups.GameMenuSuspendedScene = 0;
                    Popups.CloseGameMenu();
                    // The mark is cleared first, and the spell screen opens for the member that
                    // ModeButton returns, not necessarily Panel.Member.
                    SpellScreen.Open((short)Services.ModeButton());
                }
                else
                {
                    // Any other control simply closes the popup.
                    Popups.CloseGameMenu();
                }

                break;
        }

        Services.Input.FlushInput();
        return 0;
    }

    /// <summary>Draws the six slots, dimming anything with no uses left.</summary>
    private void DrawSlots(int member, bool framesLoaded)
    {
        IPartyPresentation panel = World.PartyPresentation;
        // Declared outside the loop, so an id of 172 or more, which assigns no new value, keeps
        // the previous slot's result.
        bool usable = false;
        for (int slot = 0; slot < QuickSpellPanel.Slots; slot++)
        {
            GuiRectangle box = default;
            Panel.Controls?.GetRectangle(QuickSpellPanel.FirstControl + slot, out box);
            int left = box.Left + Panel.WindowLeft;
            int top = box.Top + Panel.WindowTop;
            if (framesLoaded)
            {
                panel.DrawSlotFrame(left, top, QuickSpellPanel.SlotFrame);
            }

            int power = Panel.History(member, slot);
            if (power == 0)
            {
                continue;
            }

            // History stores id + 1. For example, a stored 5 is spell 4, drawn as icon 0x520C,
            // while a stored 140 is psionic power 1, drawn as icon 139 + 0xBB8 − 138 = 0xBB9.
            ushort what = (ushort)(power - 1);
            int icon;
            if (what < QuickSpellPanel.FirstPsionic)
            {
                usable = SpellUsable(member, what);
                icon = what + QuickSpellPanel.FirstSpellIcon;
            }
            else if (what < QuickSpellPanel.PowerCount)
            {
                // Unlike the panel's Redraw, this first draw asks only whether the power can
                // start, not whether the member may still act.
                usable = World.Psionics.CanStart(member, what - QuickSpellPanel.FirstPsionic);
                icon = what + QuickSpellPanel.FirstPsionicIcon - QuickSpellPanel.FirstPsionic;
            }
            else
            {
                icon = QuickSpellPanel.UnknownIcon;
            }

            panel.DrawIcon(icon, left + 1, top + 1);
            if (!usable && framesLoaded)
            {
                panel.DrawSlotFrame(left, top, QuickSpellPanel.DimFrame);
            }
        }
    }

    private bool SpellUsable(int member, int spell)
    {
        int counters = spell < QuickSpellPanel.FirstPriest
            ? QuickSpellPanel.FirstKindCounters
            : QuickSpellPanel.SecondKindCounters;
        int group = World.CombatAi.Tables.PowerGroup(spell);
        // The counter byte is at base + member × 30 + group. For example, member 2 with spell 80
        // reads 19217 + 60 + group. The acted check is made on the inventory's selected actor, not
        // on the member.
        return World.ItemUse.MemoryByte(counters + (member * 30) + group) != 0
            && World.CombatState.Acted[World.Inventory.State.SelectedActor] == 0;
    }

    /// <summary>Handles a slot's command.</summary>
    private void SlotMessage(int slot, int what)
    {
        switch (what)
        {
            // Code 2 highlights the slot, code 4 restores it, code 0x100 arms descriptions, code
            // 0x80 describes and code 0x40 casts; any other value is ignored.
            case 2:
                SlotFrame(slot, HoverFrame);
                break;
            case 4:
                SlotFrame(slot, RestingFrame);
                break;
            case 0x100:
                World.SpellWindow.GroupPictureArmed = true;
                break;
            case 0x80:
                Describe(slot);
                break;
            case 0x40:
                Cast(slot);
                break;
        }
    }

    /// <summary>Redraws one slot's outline in a frame.</summary>
    private void SlotFrame(int slot, int frame)
    {
        // Needs both the loaded frame set and an open popup, and takes the popup's current
        // position rather than the cached origin.
        if (World.ScreenWindow.Frames is null || Popups.GameMenu is not { } window)
        {
            return;
        }

        window.Controls.GetRectangle(QuickSpellPanel.FirstControl + slot, out GuiRectangle box);
        World.PartyPresentation.DrawSlotFrame(box.Left + window.X, box.Top + window.Y, frame);
    }

    /// <summary>Describes the cast power in the item window.</summary>
    private void Describe(int slot)
    {
        if (!World.SpellWindow.GroupPictureArmed)
        {
            return;
        }

        // Open item details are closed first, and the popup is shown again so that it stays on
        // screen under the description.
        if (World.ItemUse.DetailsOpen)
        {
            World.ItemUse.CloseDetails();
            Services.Gui.ShowWindow(Popups.GameMenu);
        }

        (World.ItemDescriptionWindow
            ?? throw new InvalidOperationException("The item description window is not set (ItemDescriptionWindow)."))
            .Show(Panel.History(Panel.Member, slot));
    }

    /// <summary>Casts the power in a slot.</summary>
    private void Cast(int slot)
    {
        GameWorld world = World;
        int member = Panel.Member;
        // The history value is narrowed to a byte, and power below is that value minus 1, in the
        // 0..255 range.
        byte history = (byte)Panel.History(member, slot);
        if (history == 0)
        {
            return;
        }

        byte power = (byte)(history - 1);

        byte st;
        int cursor;
        if (power < QuickSpellPanel.FirstPsionic)
        {
            // Spells from FirstPriest up use the second-kind counters, matching the counter choice
            // in SpellUsable.
            st = (byte)(power >= QuickSpellPanel.FirstPriest ? 1 : 0);
            cursor = power + 0x5208;
        }
        else if (power < QuickSpellPanel.PowerCount)
        {
            st = Psionic;
            cursor = power + PsionicPromptDelta;
        }
        else
        {
            st = 1;
            cursor = QuickSpellPanel.UnknownIcon;
        }

        // Checks run in a fixed order: psionic start, uses left, acted this combat round, then out
        // of play. Only the first failing one shows a notice.
        if (st == Psionic && !world.Psionics.CanStart(member, power - QuickSpellPanel.FirstPsionic))
        {
            world.Notice(Data.Text(PsionicRefusedNotice));
            return;
        }

        if (st != Psionic)
        {
            int counters = st == 0
                ? QuickSpellPanel.FirstKindCounters
                : QuickSpellPanel.SecondKindCounters;
            if (world.ItemUse.MemoryByte(counters + (member * 30) + world.CombatAi.Tables.PowerGroup(power)) == 0)
            {
                world.Notice(Data.Text(NoneLeftNotice));
                return;
            }
        }

        // A zero Registers.Mode lets a member cast even after acting.
        if (world.Registers.Mode != 0 && world.CombatState.Acted[member] != 0)
        {
            world.Notice(Data.Text(ActedNotice));
            return;
        }

        if (st != Psionic && world.SpellScreens.IsOutOfPlay(member))
        {
            world.Notice(Data.Text(OutOfPlayNotice));
            return;
        }

        Services.SelectCursor(cursor, 1);
        Services.Display.Present();
        // The context is set before the target kind is read, so both the self-cast and the
        // targeting path see it.
        world.ItemUse.SetContext((byte)member, st, power);

        // The slot's power target class.
        int targetKind;
        // Ids from DescriptorCount up have no power-table record and are treated as needing no
        // target.
        if (power >= DescriptorCount)
        {
            targetKind = 0;
        }
        else
        {
            var descriptor = new PowerDescriptor(world.PowerTable.Record(power));
            targetKind = descriptor.TargetKind;
        }

        // Target class 0 or 7 casts at once, with the member as both caster and target; any other
        // class starts targeting.
        if (targetKind is TargetNone or TargetCaster)
        {
            Services.SelectCursor(6001, 1);
            Popups.CloseGameMenu();
            Services.Gui.RefreshDisplay();
            var effects = new PowerEffects(world);
            byte level = (byte)effects.CasterLevel(member, power);
            world.Powers.Cast(new CastRequest(member, member, power, level, 0, 0, 0, 0, new RepeatCounter(), 0, 0));
            world.ItemUse.Finalize(WaitFlag);

            // In a nonzero mode, the cursor's source gets actions granted after the cast.
            if (world.Registers.Mode != 0)
            {
                world.CombatState.GrantActions(world.Engine.Input.CursorSource, 0);
            }
        }
        else
        {
            // Input switches to targeting mode before the popup closes, and Targeting.Begin gets
            // the slot's cursor and caster level.
            world.Engine.Input.Set(TargetingMode);
            Services.Input.FlushInput();
            Popups.CloseGameMenu();
            Services.Gui.RefreshDisplay();
            byte level = (byte)new PowerEffects(world).CasterLevel(member, power);
            world.Targeting.Begin(member, cursor, power, 0, level);
        }
    }
}
