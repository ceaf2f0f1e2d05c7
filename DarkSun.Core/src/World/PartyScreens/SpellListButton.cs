/*
 * Handles the messages of the spell screen's row buttons for the selected party member. Message
 * turns the control id into a row index, builds a Line for that row with Describe, then acts on
 * the message's action word. Hover and leave redraw the row frame and its text. A right press
 * opens the description, and an armed message sets the flag that a later click needs. On a click,
 * Use checks a chain of refusals and then, by the power's target kind, casts at once, marks a
 * portrait as pending, or hands off to targeting. All state lives on GameWorld: the spell screen
 * state, the spell window's armed flag and the item-use context.
 */
using DarkSun.Core.Frontend;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.PartyScreens;

// The spell screen's list buttons: the hover and leave texts, the description on a
// right press and the cast or the aiming on a click.
public sealed class SpellListButton
{
    public const uint Handle = 560753;
    public const int FirstControl = 11213;
    /// <summary>
    /// Action codes read from word 2 of a GuiMessage; a Click only acts after an Armed message has
    /// set IsArmed.
    /// </summary>
    public const int Leave = 4, Click = 32, Armed = 64, RightPress = 128;
    public const int HoverFrame = 4, PlainFrame = 5;

    /// <summary>
    /// The first three values are the member's list kind in SpellScreenState.Kind; the last three
    /// are the Line.Kind values handed to item use.
    /// </summary>
    private const byte PriestSpells = 1, WizardSpells = 2, PsionicPowers = 3,
       FirstSpells = 0, SecondSpells = 1, Psionic = 2;
    /// <summary>
    /// A spell's icon id is its entry plus 21000. For psionics the icon is entry plus 3000 and the
    /// power id is entry plus 138, so entry 15 gives power 153.
    /// </summary>
    private const int FirstSpellIcon = 21000, FirstPsionicIcon = 3_000, FirstPsionic = 138;
    private const int
       PriestFormat = 12719, WizardFormat = 12781, NoneFormat = 12752,
       SingleText = 12747, PluralText = 12749,
       PsionicFormat = 12808,
       EmptyText = 12562;
    private const int CannotStartNotice = 12820, NeedRestNotice = 12845, HitNotice = 12862,
       NoCastingNotice = 12875;
    /// <summary>
    /// Power 153 costs (24 minus the signed byte 34 of the caster's combat record) times two, so a
    /// byte of 16 gives a cost of 16.
    /// </summary>
    private const int StrengthCostPower = 153, StrengthCostBase = 24;

    /// <summary>
    /// In a psionic record, byte 0 holds the ability index in its low three bits and a signed
    /// adjustment above them; byte 1 is the cost.
    /// </summary>
    private const int AbilityByte = 0, CostByte = 1;
    private const int AbilityMask = 0x07;
    private const int AdjustmentShift = 3;
    private const int WaitFlag = 1;
    /// <summary>
    /// Target kinds from a power's descriptor; TargetingMode is also the input mode set while
    /// aiming.
    /// </summary>
    private const int TargetNone = 0, TargetCaster = 7,
       TargetMember = 3, TargetMemberToo = 5,
       TargetingMode = 5;
    /// <summary>
    /// Power ids at or above 196 have no descriptor and are treated as TargetNone.
    /// </summary>
    private const int DescriptorCount = 196;
    private const int PsionicRows = 138;

    private readonly GameWorld _world;
    private readonly ScreenOpenServices _services;
    /// <summary>
    /// Supplies the GUI window that is shown again after details close or after a cast.
    /// </summary>
    private readonly Func<GuiOpenWindow?> _active;

    public SpellListButton(
       GameWorld world, ScreenOpenServices services, Func<GuiOpenWindow?> active)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _active = active ?? throw new ArgumentNullException(nameof(active));
    }

    private SpellScreenState State
      => _world.SpellScreenState;

    private PartsData Data
      => _world.InterfaceData ?? throw new InvalidOperationException(
         $"The interface data is not loaded ({nameof(GameWorld.LoadExecutableTables)}).");

    private IWindowCanvas Screen
      => _world.SpellWindow.Window ?? throw new InvalidOperationException(
         "The spell screen's window is not open (DS:11A4 is null).");

    /// <summary>
    /// Kept on the spell window rather than here, so every SpellListButton sharing the world sees
    /// the same flag.
    /// </summary>
    private bool IsArmed
    {
        get { return _world.SpellWindow.GroupPictureArmed; }
        set { _world.SpellWindow.GroupPictureArmed = value; }
    }

    public int Message(GuiMessage message)
    {
        SpellScreenState state = State;
        // Ids below FirstControl give a negative index, which the next check rejects.
        short index = (short)(message.ControlId - FirstControl);
        // Empty lists and rows past the listed count or the entries array are ignored; the result
        // is 0 whatever happens.
        if (state.Listed <= 0 || index >= state.Listed || index < 0
           || index >= state.Entries.Length)
            return 0;

        int member = _world.Inventory.State.SelectedActor;
        Line line = Describe(member, index);
        // Action 2 is the pointer entering the row.
        switch (message[2])
        {
            case 2: Hover(index, HoverFrame, line.Text); break;
            // On leave, psionic rows show the empty text and spell rows show the casts-left text.
            case Leave: Hover(index, PlainFrame,
                line.Kind == Psionic ? Data.Text(EmptyText) : line.Counts); break;
            case RightPress: RightButton(line); break;
            case Armed: IsArmed = true; break;
            case Click: Use(member, index, line); break;
        }
        return 0;
    }

    // The row's kind, the power it maps to, its cursor and the name and count texts.
    private Line Describe(int member, int index)
    {
        SpellScreenState state = State;
        GameWorld world = _world;
        // An unknown kind yields power 0, cursor 0 and a null name, so hover prints nothing.
        switch (state.Kind[member])
        {
            case PriestSpells:
            {
                short power = state.Entries[index];
                return new(FirstSpells, power, power + FirstSpellIcon,
                   SpellName(power), SpellCounts(member, first: true));
            }
            case WizardSpells:
            {
                short power = state.Entries[index];
                return new(SecondSpells, power, power + FirstSpellIcon,
                   SpellName(power), SpellCounts(member, first: false));
            }
            case PsionicPowers:
            {
                short power = state.Entries[index];
                IPowerTable? table = world.PowerTable;
                // Without a power table, both the record byte and the cost fall back to 0.
                byte byteZero = table?.PsionicRecordByte(power, AbilityByte) ?? 0;
                ushort charge = power + FirstPsionic == StrengthCostPower
                   ? (ushort)((StrengthCostBase
                      - (sbyte)world.CombatRecords.Combatant(member)[34]) * 2)
                   : table?.PsionicRecordByte(power, CostByte) ?? 0;
                // Effort is ability score plus adjustment plus the member's level in the power
                // minus one. With byte 0x1A the ability is 2 and the adjustment is 3, so a score
                // of 14 at level 1 gives 17; a byte of 0xF2 gives an adjustment of -2.
                ushort effort = (ushort)(CombatStats.AbilityScore(
                      world.Objects, member, byteZero & AbilityMask)
                   + ((sbyte)byteZero >> AdjustmentShift)
                   + world.Spells.Level(member, power) - 1);
                // A psionic row uses the same formatted name, effort and cost text for both its
                // name and its counts.
                string counts = PrintfFormatter.Format(Data.Text(PsionicFormat),
                   world.Spells.PowerName(power) ?? string.Empty, (int)effort, (int)charge);
                return new(Psionic, power + FirstPsionic, power + FirstPsionicIcon,
                   counts, counts);
            }
            default:
                return new(SecondSpells, 0, 0, null, string.Empty);
        }
    }

    private string SpellName(int spell)
        => Data.Text(_world.SpellLists.NamePointer(spell));

    // The casts left at the list's level (19208 for priests, 19217 for wizards),
    // with singular or plural text, or the none text when nothing is left.
    private string SpellCounts(int member, bool first)
    {
        // The list's level is read as a signed byte and indexes the casts-left counter.
        sbyte level = (sbyte)(first ? State.PriestLevel[member] : State.WizardLevel[member]);
        // The counter sits at the kind's base plus member times 30 plus level, so priest member 2
        // at level 3 reads byte 19271.
        byte remaining = Counter(first ? 19208 : 19217, member, level);
        if (remaining == 0)
            return PrintfFormatter.Format(Data.Text(NoneFormat), (int)level);
        return PrintfFormatter.Format(Data.Text(first ? PriestFormat : WizardFormat),
           (int)remaining, (int)level, Data.Text(remaining == 1 ? SingleText : PluralText));
    }

    // One byte of the item-use memory, at the kind's base and a stride of 30.
    private byte Counter(int kindAt, int member, int level)
        => _world.ItemUse.MemoryByte(kindAt + member * 30 + level);

    // Frame 4 (hover) or 5 (plain), DrawListIcon, the text.
    private void Hover(int index, int frame, string? text)
    {
        // While item details are open, hover and leave draw nothing.
        if (_world.ItemUse.DetailsOpen)
            return;
        // Redraws the frame over the row in the given frame; the last argument presents it.
        _world.ScreenWindow.DrawListIcon(0, _world.ScreenWindow.Frames, index, frame, true);
        if (text is not null)
            _world.HudText.DrawDescription(Screen, 0x2c06, text);
    }

    // A right press closes any open details, shows the window again, prints the
    // row's text and opens the description window.
    private void RightButton(Line line)
    {
        // Closing the details and showing the active window again restores the screen before the
        // new description opens with id power plus one.
        if (_world.ItemUse.DetailsOpen)
        {
            _world.ItemUse.CloseDetails();
            _services.Gui.ShowWindow(_active());
        }
        if (line.Text is not null)
            _world.HudText.DrawDescription(Screen, 0x2c06, line.Text);
        (_world.ItemDescriptionWindow
            ?? throw new InvalidOperationException(
               $"The item description window is not set ({nameof(GameWorld.ItemDescriptionWindow)}).")).Show(line.Power + 1);
    }

    private void Use(int member, int index, Line line)
    {
        GameWorld world = _world;
        // A click with no earlier Armed message does nothing.
        if (!IsArmed)
            return;
        SpellScreenState state = State;
        byte kind = state.Kind[member];
        string? notice = null;
        // Refusals are tried in order and the first match wins: a psionic that cannot start, no
        // casts left at the list's level, a member who already acted while Registers.Mode is
        // nonzero, then a non-psionic caster out of play.
        if (kind == PsionicPowers && !world.Psionics.CanStart(member, state.Entries[index]))
            notice = Data.Text(CannotStartNotice);
        else if (kind == PriestSpells && Counter(19208, member, (sbyte)state.PriestLevel[member]) == 0
           || kind == WizardSpells && Counter(19217, member, (sbyte)state.WizardLevel[member]) == 0)
            notice = Data.Text(NeedRestNotice);
        else if (world.Registers.Mode != 0 && world.CombatState.Acted[member] != 0)
            notice = Data.Text(HitNotice);
        else if (kind != PsionicPowers && world.SpellScreens.IsOutOfPlay(member))
            notice = Data.Text(NoCastingNotice);
        // A refusal only prints its notice; IsArmed stays set, so the next click is checked again.
        if (notice is not null)
        {
            world.HudText.DrawDescription(Screen, 0x2c06, notice);
            return;
        }

        // No longer armed: the press is spent on a row.
        IsArmed = false;
        // Returns the row to its plain frame without presenting; the cursor change below is
        // presented.
        world.ScreenWindow.DrawListIcon(0, world.ScreenWindow.Frames, index, PlainFrame, false);

        _services.SelectCursor(line.Cursor, 1);
        _services.Display.Present();

        // The item-use context records member, kind and power before any cast or targeting starts.
        world.ItemUse.SetContext((byte)member, line.Kind, line.Power);
        // The power's targeting descriptor decides: self and none cast at once,
        // a party member waits for a portrait, the rest aim.
        int power = line.Power;
        // For psionics, line.Power is already the entry plus 138.
        int target = power >= DescriptorCount
           ? TargetNone
           : new PowerDescriptor(
               world.PowerTable.Record(power)).TargetKind;
        if (target == TargetNone || target == TargetCaster)
        {
            CastAtOnce(member, power);
            return;
        }
        if (target == TargetMember || target == TargetMemberToo)
        {
            // The cast waits here for a portrait; the window stays open with only the power and
            // the pending flag recorded.
            world.ItemUse.PendingDescriptor = (short)power;
            world.ItemUse.PortraitPending = 1;
            return;
        }
        BeginTargeting(member, line);
    }

    // Cast at once with the caster's level and run the outcome.
    private void CastAtOnce(int member, int power)
    {
        GameWorld world = _world;
        _services.SelectCursor(6001, 1);
        // The caster level is truncated to a byte before the cast.
        byte casterLevel = (byte)new PowerEffects(world).CasterLevel(
           member, power);
        world.Powers.Cast(new(member, member, power, casterLevel, 0, 0,
           default, default, new(), 0, 0));
        world.ItemUse.Finalize(1);
        InputControl input = world.Engine.Input;
        // Any input mode left in targeting mode is reset to WaitFlag once the cast has run.
        if (input.ControlMode == TargetingMode)
            input.ControlMode = WaitFlag;
        if (input.UpdateMode == TargetingMode)
            input.UpdateMode = WaitFlag;
        _services.Gui.ShowWindow(_active());
        _services.Display.Present();
        // Outside combat (Mode 0) the spell screen stays open after the cast.
        if (world.Registers.Mode == 0)
            return;
        // In combat the strip closes but the scene stays covered.
        world.CombatState.GrantActions(input.CursorSource, 0);
        world.SpellWindow.Close();
        world.ResumeScene();
        _services.Gui.RefreshDisplay();
    }

    // The window closes and the target is chosen with the caster's level.
    private void BeginTargeting(int member, Line line)
    {
        GameWorld world = _world;
        // Pending input is flushed before the window closes and aiming begins.
        _services.Input.FlushInput();
        // Only ControlMode is switched to targeting; UpdateMode is left as it is.
        if (world.Engine.Input.ControlMode != TargetingMode)
            world.Engine.Input.ControlMode = TargetingMode;
        world.SpellWindow.Close();
        world.ResumeScene();
        _services.Gui.RefreshDisplay();
        // Targeting receives the row's cursor and power and the caster level, truncated to a byte.
        world.Targeting.Begin(member, line.Cursor, line.Power, 0,
           (byte)new PowerEffects(world).CasterLevel(member, line.Power));
    }

    // One hovered or used row: its kind, the power the id maps to, the cursor the
    // strip selects, and the name and count text the row prints.
    private readonly record struct Line(byte Kind, int Power, int Cursor,
       string? Text, string Counts);
}
