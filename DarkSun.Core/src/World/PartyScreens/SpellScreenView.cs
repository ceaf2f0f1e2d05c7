using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The display of the spell screen. FUN_1863_0000 and set of frames in it.
/// </summary>
public sealed class SpellScreenView
{
    /// <summary>
    /// The thirty five icon slots the configured screen fits.
    /// </summary>
    private const int IconSlots = 0x23;

    // The base ids the spell and psionic list icons are drawn from.
    private const int FirstSpellIcon = 0x5208;      // 5208 21000
    /// <summary>
    /// The pending-descriptor icons in SpellScreenMessage are built so that they meet these same
    /// bases.
    /// </summary>
    private const int FirstPsionicIcon = 0xbb8;     // 0bb8 3000
    private const int SlotFrame = 2;
    private const int DimFrame = 6;
    /// <summary>
    /// Kind values from ListPowers run from 2 to 5, and each shares a bit with 7.
    /// </summary>
    private const int AnyPowerKind = 7;  // All kinds

    // FUN_1863_0000, the group picture of the selected PC
    private const int ClassGroupAt = 0x12;
    private const int ClassGroupMask = 0x0f;
    private const int GroupPictureIndex = 0x22;
    private const int GroupPictureControl = 11247;
    private const uint GroupPictureCallback = 562402u;
    private const int ListCallbackMask = 102;
    private const int FirstGroupIcon = 3044;

    public SpellScreenView(GameWorld world) => World = world ?? throw new System.ArgumentNullException(nameof(world));

    public GameWorld World { get; }

    private SpellScreenState State => World.SpellScreenState;

    private ScreenWindow Window => World.ScreenWindow;

    private IPartyPresentation Presentation => World.PartyPresentation;

    // ALGORITHM: FUN_1863_0000 @ 1863:0000  block 1863:06e9
    // Build the list of the purchased powers.
    public void BuildList()
    {
        short selected = World.Inventory.State.SelectedActor;

        // 1863:008a
        byte list = State.Kind[selected];
        // Reset first, so NoList or an unknown kind leaves an empty list.
        State.Count = 0;
        if (list != SpellScreenState.NoList)
        {
            State.Count = list switch
            {
                SpellScreenState.PriestSpells => (short)World.SpellLists.Casting(selected, State.Entries, 1, State.PriestLevel[selected]),
                SpellScreenState.WizardSpells => (short)World.SpellLists.Casting(selected, State.Entries, 2, State.WizardLevel[selected]),
                SpellScreenState.PsionicPowers => ListPowers(selected, State),
                _ => 0
            };
        }

        State.Listed = State.Count;
        // At most 35 icons are drawn; Count and Listed can be larger.
        for (int i = 0; i < State.Count && i < IconSlots; i++)
        {
            short power = State.Entries[i];
            IPieceBitmap? icon = list == SpellScreenState.PriestSpells || list == SpellScreenState.WizardSpells
                ? Presentation.LoadIcon(power + FirstSpellIcon)
                : list == SpellScreenState.PsionicPowers
                    ? Presentation.LoadIcon(power + FirstPsionicIcon)
                    : null;
            // Without an icon the slot is skipped entirely, frame included.
            if (icon == null) continue;

            // The frame goes first, the icon over it, and the dim frame over both.
            Window.DrawListIcon(0, Window.Frames, i, SlotFrame, false);
            Window.DrawListIcon(1, icon, i, 0, false);

            if (Dimmed(selected, list, power, State)) Window.DrawListIcon(0, Window.Frames, i, DimFrame, false);
        }
    }

    // A discipline is listed by its group against the PC's powers.
    private short ListPowers(int slot, SpellScreenState state)
    {
        var list = new ushort[SpellScreenRules.FullLimit];
        // The group byte is passed as the level filter, so 255 lists every known power, up to 42.
        int count = World.SpellScreens.ListPowers(slot, state.PowerGroup[slot], AnyPowerKind, list);
        // The copy is bounded by the 172 entries the shared list holds.
        for (int i = 0; i < count && i < state.Entries.Length; i++) state.Entries[i] = (short)list[i];
        return (short)count;
    }

    // A spell is dimmed when its level has none to give or none left to cast.
    private bool Dimmed(int slot, byte kind, int entry, SpellScreenState state)
    {
        if (kind == SpellScreenState.PsionicPowers && !World.Psionics.CanStart(slot, entry)) return true;
        // Each member has 0x1e counter bytes, indexed by level. For member 1 at priest level 3 the
        // byte is 0x4b08 + 30 + 3 = 0x4b29.
        if (kind == SpellScreenState.PriestSpells && Counter(0x4b08, slot, (sbyte)state.PriestLevel[slot]) == 0) return true;
        if (kind == SpellScreenState.WizardSpells && Counter(0x4b11, slot, (sbyte)state.WizardLevel[slot]) == 0) return true;

        // the remaining spell dimmings: a psionic list's not carrying these out-of-play tests
        if (kind != SpellScreenState.PsionicPowers && World.SpellScreens.IsOutOfPlay(slot)) return true;
        // In combat, a member who has already acted.
        return World.Registers.Mode != 0 && World.CombatState.Acted[slot] != 0;
    }

    // A byte of the per-member, per-level counters.
    private int Counter(int first, int slot, int level) =>
        World.ItemUse.MemoryByte(first + slot * 0x1e + level);

    // 1863:0c48
    public void DrawGroupPicture()
    {
        SpellScreenState state = State;
        System.Span<byte> character = World.CombatRecords.Character(World.Inventory.State.SelectedActor);
        // The group is the low four bits of word 0x12, or 0 when the race word is 0.
        state.GroupId = CombatRecords.Word(character, 0x10) != 0
            ? (short)(CombatRecords.Word(character, ClassGroupAt) & ClassGroupMask)
            : (short)0;
        if (state.GroupId == 0)
        {
            // With no group, the picture control loses its callback and nothing is drawn.
            DarkSun.Core.Frontend.GuiControls.SetControlData(Window.Controls, GroupPictureControl, 0u, 0);
            return;
        }

        // Only the single-bit groups 1, 2, 4 and 8 have icons; any other group keeps the previous
        // GroupIconId.
        int index = state.GroupId switch
        {
            1 => 0,
            2 => 1,
            4 => 2,
            8 => 3,
            _ => -1
        };
        if (index >= 0) state.GroupIconId = (short)(FirstGroupIcon + index);

        DarkSun.Core.Frontend.GuiControls.SetControlData(Window.Controls, GroupPictureControl, GroupPictureCallback, ListCallbackMask);
        state.GroupIcon ??= Presentation.LoadIcon((ushort)state.GroupIconId);
        Window.DrawListIcon(0, Window.Frames, GroupPictureIndex, SlotFrame, false);
        Window.DrawListIcon(1, state.GroupIcon, GroupPictureIndex, 0, false);
    }
}
