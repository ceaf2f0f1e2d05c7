/*
 * Keeps each member's spell screen tab in SpellScreenState consistent with what the member can
 * cast. Each member has four values: Kind (0 none, 1 priest, 2 wizard, 3 powers), the wizard and
 * priest levels, and a power group. Validate gives a member without a kind its first castable
 * levels and first group with powers, resets an absent member, or hands a present member with a
 * kind to Settle to recheck the stored values. Choose then runs in every case and moves Kind to
 * priest, wizard or powers, in that order, when the current kind has nothing to show.
 */
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.PartyScreens;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// Keeps the spell screen's tabs valid for the selected character. A stale kind falls
/// back to the next available non-empty screen. Spell levels settle on a castable
/// level, and the power group settles on one that has spheres.
/// </summary>
public sealed class SpellScreenTabs
{
    /// <summary>The screen kind of a wizard spell sheet.</summary>
    private const byte WizardKind = 2;

    /// <summary>The screen kind of a priest spell sheet.</summary>
    private const byte PriestKind = 1;

    /// <summary>A power group with no spheres.</summary>
    private const byte NoGroup = 255;

    /// <summary>
    /// Built from the world and used only to find the first group with powers.
    /// </summary>
    private readonly CastGroups _groups;

    /// <summary>Initialises the tab keeper.</summary>
    /// <param name="world">The game.</param>
    public SpellScreenTabs(GameWorld world)
    {
        _groups = new CastGroups(world);
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>Gets the game.</summary>
    public GameWorld World { get; }

    private SpellScreenState State => World.SpellScreenState;

    /// <summary>Settles a (possibly empty) member's spell character for the screen.</summary>
    /// <param name="member">The character.</param>
    /// <remarks>Reference: <c>FUN_3594_2110</c>.</remarks>
    public void Validate(int member)
    {
        SpellScreenState state = State;
        bool present = Present(member);
        // Kind 0 means no tab has been chosen yet.
        if (state.Kind[member] == 0)
        {
            if (present)
            {
                state.WizardLevel[member] =
                    (byte)World.SpellScreens.FirstCastableLevel(member, WizardKind, 0);
                state.PriestLevel[member] =
                    (byte)World.SpellScreens.FirstCastableLevel(member, PriestKind, 0);
                state.PowerGroup[member] = _groups.NextWithPowers(-1);
            }
            else
            {
                // Absent members get zero levels and no group.
                state.WizardLevel[member] = 0;
                state.PriestLevel[member] = 0;
                Reset(member);
            }
        }
        else if (!present)
        {
            Reset(member);
        }
        else
        {
            Settle(member);
        }

        // Runs after every branch so Kind always matches what was just settled.
        Choose(member, present);
    }

    private void Settle(int member)
    {
        SpellScreenState state = State;
        SpellScreenRules rules = World.SpellScreens;
        // Searches from the stored level minus one; when the search does not return the stored
        // level, that level is no longer castable and the search restarts from 0. A stored 0 wraps
        // the start to 255.
        sbyte wizard = (sbyte)rules.FirstCastableLevel(member, WizardKind,
            (byte)(state.WizardLevel[member] - 1));
        if ((sbyte)state.WizardLevel[member] != wizard)
        {
            state.WizardLevel[member] = (byte)rules.FirstCastableLevel(member, WizardKind, 0);
        }

        sbyte priest = (sbyte)rules.FirstCastableLevel(member, PriestKind,
            (byte)(state.PriestLevel[member] - 1));
        if ((sbyte)state.PriestLevel[member] != priest)
        {
            state.PriestLevel[member] = (byte)rules.FirstCastableLevel(member, PriestKind, 0);
        }

        byte group = state.PowerGroup[member];
        // A stored group is kept while its sphere word is nonzero.
        if (group != NoGroup && SphereWord(member, (sbyte)group) != 0)
        {
            return;
        }

        state.PowerGroup[member] = NoGroup;
        // There is no break, so the last of groups 0 to 2 with spheres wins; with spheres in
        // groups 0 and 2, group 2 is chosen.
        for (int index = 0; index < 3; index++)
        {
            if (SphereWord(member, index) != 0)
            {
                state.PowerGroup[member] = (byte)index;
            }
        }
    }

    private void Choose(int member, bool present)
    {
        SpellScreenState state = State;
        // A kind outside 1 to 3 counts as unavailable only when it is 0 and the member is present.
        bool unavailable = state.Kind[member] switch
        {
            PriestKind => state.PriestLevel[member] == 0,
            WizardKind => state.WizardLevel[member] == 0,
            3 => state.PowerGroup[member] == NoGroup,
            _ => state.Kind[member] == 0 && present,
        };
        if (!unavailable)
        {
            return;
        }

        if ((sbyte)state.PriestLevel[member] > 0)
        {
            state.Kind[member] = PriestKind;
        }
        else if ((sbyte)state.WizardLevel[member] > 0)
        {
            state.Kind[member] = WizardKind;
        }
        else if (state.PowerGroup[member] != NoGroup)
        {
            state.Kind[member] = 3;
        }
        else
        {
            Reset(member);
        }
    }

    private void Reset(int member)
    {
        State.Kind[member] = 0;
        State.PowerGroup[member] = NoGroup;
    }

    private bool Present(int member) =>
        CombatRecords.Word(World.CombatRecords.Character(member), 16) != 0;

    private short SphereWord(int member, int group)
    {
        byte[] spheres = World.Spells.Spheres;
        // Member stride is 7 bytes and group stride 2, so member 1 group 2 reads offset 11; an
        // offset past the array's end yields 0.
        int offset = member * 7 + group * 2;
        return offset < 0 || offset + 2 > spheres.Length
            ? (short)0
            : System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(
                spheres.AsSpan(offset));
    }
}
