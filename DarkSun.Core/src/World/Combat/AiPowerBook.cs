/*
 * Tracks, per combatant, which powers it holds and how many uses remain. Party members (handles
 * below 4) live in flat per-member byte arrays, and other combatants in a 28-slot table bound to
 * handles on first lookup. When a slot is bound, Fill derives the combatant's uses from its spell
 * list, its slots per spell level and its current-to-maximum hit point ratio. Holds, Uses and
 * Spend all go through Locate, which maps a handle and power number to one flag byte. Usable
 * filters powers through Holds.
 */
using System;

namespace DarkSun.Core.World.Combat;

// The combatant's memorised-power book: the flag table saying who holds which power and how many uses are left
// today, plus the spell-slot arithmetic a pick spends.
public sealed class AiPowerBook
{
    /// <summary>
    /// Table slots for non-party combatants; each slot owns PowerSlots consecutive bytes in _flags,
    /// one per spell-list position.
    /// </summary>
    const int Entries = 28;
    const int PowerSlots = 7;
    const int PowersPerMember = 138;

    /// <summary>
    /// Party spend counters are rows of 30: the power's group indexes the row, and powers numbered
    /// 69 or above are shifted 9 further.
    /// </summary>
    const int PartyCounterRow = 30;
    const int FirstPriestPower = 69;
    const int PriestCounters = 9;
    const int SpellLevels = 9;

    const int SlotClassMask = 3;

    const int NoOwner = -1;
    const int ListCapacity = 171;
    const int GroupCapacity = 19;
    const int WisdomScore = 4;
    const int SpellPowers = 138;

    public AiPowerBook(GameWorld world)
    {
        _world = world;

        _owner = NewOwners();
        _flags = new byte[PowerSlots * Entries];
        _stamp = new byte[Entries];

        PartyBytes = new byte[4 * 138];
        PartyCounters = new byte[30 * 4];
    }

    public byte[] PartyBytes { get; }

    public byte[] PartyCounters { get; }

    public bool PartyUnlimited { get; set; }

    AiTables Tables => _world.CombatAi.Tables;

    static int[] NewOwners()
    {
        var owner = new int[Entries];
        Array.Fill(owner, NoOwner);
        return owner;
    }

    // Release every memorised handle.
    public void Clear()
    {
        // Only unbinds owners. _count, the flag bytes and the stamps stay as they are, so a
        // rebound slot is refilled by Memorise.
        for (int i = 0; i < _count; i++)
            if (_owner[i] != NoOwner) Release(_owner[i]);
    }

    // Release the slot, reporting whether the handle was actually bound.
    bool Release(int handle)
    {
        int at = Find(handle);
        if (at < 0) return false;

        _owner[at] = NoOwner;
        return true;
    }

    int Find(int handle)
    {
        for (int i = 0; i < _count; i++)
            if (_owner[i] == handle) return i;

        return -1;
    }

    int Allocate()
    {
        for (int i = 0; i < _count; i++)
            if (_owner[i] == NoOwner) return i;

        // Past the free slots already in use, the table grows until all 28 are taken.
        if (_count < Entries) return _count++;

        _owner[0] = NoOwner;           // full table: evict the first slot
        return 0;
    }

    // The flag slot for one combatant, bound and filled on first use.
    public int Memorise(int handle)
    {
        // A found slot is returned as is, so Fill runs once per binding.
        int at = Find(handle);

        if (at < 0)
        {
            at = Allocate();
            _owner[at] = handle;
            _stamp[at] = _stamps++;
            Fill(handle);
        }

        return at;
    }

    void Fill(int handle)
    {
        int at = Find(handle);
        if (at < 0) return;

        int baseAt = at * PowerSlots;
        Array.Clear(_flags, baseAt, PowerSlots);

        var records = _world.CombatRecords;
        var combatant = records.Combatant(_world.Objects.Entry(handle).Index);
        var bearer = records.Character(records.CharacterOfCombatant(_world.Objects.Entry(handle).Index));

        int maxHitPoints = CombatRecords.Word(bearer, 8);
        // Health as an 8.8 fraction. For example, 15 of 30 hit points gives 128, and 4 slots then
        // scale to (4*128)>>8 = 2. A zero maximum gives no uses.
        long ratio = maxHitPoints == 0 ? 0 : ((long)CombatRecords.Word(combatant, 0) << 8) / maxHitPoints;

        var bonus = new sbyte[SpellLevels + 1];

        // bonus[0] serves as the loop index here and as the group scratch below, so bonus[1..9]
        // hold the per-level budgets.
        for (bonus[0] = 1; bonus[0] <= SpellLevels; bonus[0]++)
        {
            sbyte slots = (sbyte)SpellSlots(handle, SlotClassMask, bonus[0]);
            bonus[bonus[0]] = (sbyte)(int)((slots * ratio) >> 8);
        }

        int list = bearer[62];

        bool again;
        // Each pass grants at most one use per list position, so positions sharing a level split
        // its budget in turn. With two level-1 positions and a budget of 3, they end with 2 and 1
        // uses.
        do
        {
            again = false;

            for (int i = 0; i < PowerSlots; i++)
            {
                int power = Tables.SpellListPower((sbyte)list, i);

                bonus[0] = power >= 0 ? (sbyte)Tables.PowerGroup(power) : (sbyte)0;
                if (power < 0 || bonus[0] < 0 || bonus[0] > SpellLevels || bonus[bonus[0]] == 0)
                    continue;

                bonus[bonus[0]]--;
                // Adds one use to the high nibble (wrapping at 16) and sets bit 0, the held mark.
                _flags[baseAt + i] = (byte)((((_flags[baseAt + i] >> 4) + 1) & 15) << 4 | 1);
                again = true;
            }
        }
        while (again);
    }

    int Position(int list, int power)
    {
        // List numbers of 10 or more, read as signed, have no positions.
        if ((sbyte)list >= 10) return -1;

        for (int i = 0; i < PowerSlots; i++)
            if (Tables.SpellListPower((sbyte)list, i) == (sbyte)power) return i;

        return -1;
    }

    bool Locate(int handle, int power, out byte[] bytes, out int at)
    {
        bytes = _flags;
        at = 0;

        // Party members index PartyBytes directly by power number. Out-of-range results return
        // false, and Holds and Uses then report nothing.
        if (handle < 4)
        {
            bytes = PartyBytes;
            at = handle * PowersPerMember + power;
            return (uint)at < (uint)bytes.Length;
        }

        var records = _world.CombatRecords;
        var bearer = records.Character(records.CharacterOfCombatant(_world.Objects.Entry(handle).Index));

        // A power absent from the bearer's list fails before any slot is bound.
        int position = Position(bearer[62], power);
        if (position < 0) return false;

        at = Memorise(handle) * PowerSlots + position;
        return true;
    }

    public bool Holds(int handle, int power)
    {
        return Locate(handle, power, out var bytes, out int at) && ((bytes[at] & 15) != 0);
    }

    public int Uses(int handle, int power)
    {
        return Locate(handle, power, out var bytes, out int at) ? bytes[at] >> 4 : 0;
    }

    public void Spend(int handle, int power)
    {
        if (handle < 4)
        {
            // Party spends never touch PartyBytes. They lower a counter that stops at zero.
            int counter = PartyCounterRow * handle + Tables.PowerGroup(power) + (power >= FirstPriestPower ? PriestCounters : 0);
            if ((uint)counter < (uint)PartyCounters.Length && PartyCounters[counter] != 0) PartyCounters[counter]--;
            return;
        }

        if (!Locate(handle, power, out var bytes, out int at) || (bytes[at] >> 4) <= 0)
            return;

        // Takes one use off the high nibble and leaves the held bit alone.
        bytes[at] -= 16;
    }

    // pick: gathers the usable powers of one group, in list order, for the candidate search.
    public int Usable(int handle, Span<short> into, int kinds, int group)
    {
        int capacity = (byte)group == 255 ? ListCapacity : GroupCapacity;        // group 255 takes the whole list

        int count = 0;

        for (int sorting = 0; sorting < PowersPerMember; sorting++)
        {
            // Group and kind filters run before Holds, which binds and fills a slot on first use.
            if ((byte)group != 255 && (sbyte)Tables.PowerGroup(sorting) != (sbyte)group) continue;
            if ((Tables.PowerKinds(sorting) & (sbyte)kinds) == 0) continue;
            if (!Holds(handle, sorting)) continue;

            // Writing stops at the capacity or the span's length, whichever comes first, but
            // counting goes on.
            if (count < capacity && count < into.Length) into[count] = (short)sorting;
            count++;
        }

        return Math.Min(count, capacity);
    }

    // pick's slot count: the bearer's casting-class levels against its Wisdom score.
    public int SpellSlots(int handle, int mask, int level)
    {
        if (handle < 4 && PartyUnlimited) return GroupCapacity;

        var records = _world.CombatRecords;
        var bearer = records.Character(records.CharacterOfCombatant(_world.Objects.Entry(handle).Index));

        int total = 0;

        for (int slot = 0; slot < 3; slot++)
        {
            sbyte levels = (sbyte)bearer[33 + slot];
            if (levels == 0) continue;
            if (slot != 0 && bearer[24] == 1 && (sbyte)bearer[36 + slot] >= (sbyte)bearer[36]) continue;      // only the primary class
            if ((AiTables.ClassMask(levels) & mask & 255) == 0) continue;

            // Each class slot is checked against its own bearer[36+slot] value and the Wisdom
            // score, in that order. SlotsOfLevel reads one per nibble of the slot rows.
            Span<sbyte> claims = stackalloc sbyte[2]
            {
                (sbyte)bearer[36 + slot],
                (sbyte)CombatStats.AbilityScore(_world.Objects, handle, 4),                  // Wisdom
            };

            total += SlotsOfLevel(levels, claims, level);
        }

        return total;
    }

    int SlotsOfLevel(int classId, ReadOnlySpan<sbyte> scores, int level)
    {
        int total = 0;

        // Each nibble of rows, low first, selects one limit entry. The walk stops when rows run
        // out or scores do.
        for (int rows = Tables.SlotRows(classId), slot = 0; rows != 0 && slot < scores.Length; slot++, rows >>= 4)
        {
            int limit = Tables.SlotLimit(rows & 15);

            // A limit packs spell level plus one in bits 4-7, a parity in bit 0 and a cap in bits
            // 8-11.
            int spellLevel = ((limit & 0xF0) >> 4) - 1;
            int parity = limit & 1;
            int maximum = (limit & 0xF00) >> 8;

            int score = scores[slot];
            // Example: score 10, parity 0, level 1, spell level 0 gives 10 - 5 - 1 = 4.
            int charge = score - (score + parity) / 2 - (level + spellLevel);

            // A lone slot is doubled when the score's parity matches. For example, score 7, parity
            // 1, level 1, spell level 1 gives 1, then 2.
            if (charge == 1 && ((score & 1) ^ parity) == 0) charge++;

            // Clamped to between zero and the packed cap.
            int slots = Math.Min(Math.Max(charge, 0), maximum);

            total += (sbyte)slots;
        }

        return (sbyte)total;
    }

    readonly GameWorld _world;
    readonly int[] _owner;
    /// <summary>
    /// Per slot: low nibble nonzero means held, high nibble is the remaining uses.
    /// </summary>
    readonly byte[] _flags;
    readonly byte[] _stamp;
    /// <summary>
    /// High-water mark of slots ever used; lookups scan only this far.
    /// </summary>
    byte _count;
    byte _stamps;
}
