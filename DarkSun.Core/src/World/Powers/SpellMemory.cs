using System.Buffers.Binary;
using System.Text;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Powers;

/// <summary>
/// The spells and psionic powers the four active members have learned. The byte
/// tables are the combat AI's <see cref="CombatAi.SpellBook"/> and the
/// <see cref="GameWorld.CombatState"/> power flags; this class is their subsystem —
/// what the memory is, what it carries, and what learning and levelling it does —
/// over those blocks.
/// </summary>
/// <remarks>
/// A spell byte carries known as its low bit; a psionic byte carries the power's
/// level in its five high bits, and a power is trained up to level 30. A power's
/// group byte says where its levels count: bit 7 for sphere 1, bit 6 for the first
/// toggle, the second toggle otherwise.
/// </remarks>
public sealed class SpellMemory
{
    /// <summary>
    /// Spell memory is 4 × 138 = 552 bytes and psionic memory is 4 × 34 = 136. A sphere row holds
    /// three 16-bit sphere words at offsets 0, 2 and 4, then the chosen group at offset 6.
    /// </summary>
    public const int Members = 4, Spells = 138, Psionics = 34, SphereRow = 7;
    private const int FirstPriestSpell = 69, ClassBytes = 33, LevelBytes = 36;
    private const int PsionicRecord = 8, PowerRecordsAt = 412;
    private const int SpellRecord = 7, MaxLevel = 30, NoGroup = 255;
    private const int DataSegment = 297312;

    /// <summary>
    /// The spell and psionic record table, read out of the executable by
    /// <see cref="LoadTables"/>.
    /// </summary>
    private byte[] _power = new byte[1378];

    private readonly GameWorld _world;
    private byte[]? _names;

    public SpellMemory(GameWorld world) =>
        _world = world ?? throw new ArgumentNullException(nameof(world));

    /// <summary>
    /// Read the record table out of the executable and keep the executable for the
    /// power names.
    /// </summary>
    public void LoadTables(byte[] exe)
    {
        ArgumentNullException.ThrowIfNull(exe);
        // Psionic records are 8 bytes each from offset 0 (34 × 8 = 272). Spell records start at
        // 412. The last spell's class mask ends at 412 + 1 + 7 × 137 + 4 = 1376, which fits the
        // 1378 bytes.
        _power = exe.AsSpan(282512, 1378).ToArray();
        _names = exe;
    }

    private byte[] SpellBytes => _world.CombatAi.Book.PartyBytes;
    private byte[] PsionicBytes => _world.CombatState.PowerFlags;

    /// <summary>One byte of the spell memory, member by spell.</summary>
    public byte SpellByte(int member, int spell) => SpellBytes[Index(member, spell)];

    public void SetSpellByte(int member, int spell, byte value) => SpellBytes[Index(member, spell)] = value;

    private static int Index(int member, int spell)
    {
        // The unsigned cast also rejects negative members and spells.
        if ((uint)member >= Members || (uint)spell >= Spells)
            throw new ArgumentOutOfRangeException(nameof(member), $"No spell {spell} of member {member}.");
        // Member 2, spell 5 is byte 2 × 138 + 5 = 281.
        return member * Spells + spell;
    }

    #region Spells

    /// <summary>
    /// Whether a member knows a spell. A member or spell out of range reads as
    /// unknown.
    /// </summary>
    public bool Holds(int member, int spell) =>
        member is >= 0 and < Members && (uint)spell < Spells && _world.CombatAi.Book.Holds(member, spell);

    /// <summary>Whether a member could learn a spell — it does not already hold it.</summary>
    public bool CanLearn(int member, int spell) => !Holds(member, spell);

    /// <summary>Learn a spell, keeping the byte's high bits.</summary>
    public void Learn(int member, int spell)
    {
        // Out-of-range input is ignored silently. The high nibble is kept, bit 0 is set and bits
        // 1–3 are cleared.
        if (member is >= 0 and < Members && (uint)spell < Spells)
            SetSpellByte(member, spell, (byte)((SpellByte(member, spell) & 0xF0) | 1));
    }

    /// <summary>
    /// Learn everything in the spell table that the member's spell-casting classes
    /// may cast, unless already held. The classes are read from the character
    /// record.
    /// </summary>
    public void LearnClassSpells(int member)
    {
        uint classMasks = 0;
        var record = _world.CombatRecords.CharacterOf(member);
        // The three class bytes sit at record offsets 33 to 35, and a zero byte means no class.
        for (int i = 0; i < 3; i++)
        {
            var cls = (sbyte)record[ClassBytes + i];
            // Only classes whose mask has bit 1 set count. Their two low bits are dropped so that
            // bits 0 and 1 never match a spell's mask.
            if (cls != 0 && (ClassMask(cls) & 2u) != 0)
                classMasks |= ClassMask(cls) & ~3u;
        }
        for (int spell = 0; spell < Spells; spell++)
            if ((SpellClassMask(spell) & classMasks) != 0 && CanLearn(member, spell))
                Learn(member, spell);
    }

    /// <summary>The class flag value the engine tests against a spell's mask.</summary>
    private static uint ClassMask(int cls) => AiTables.ClassMask(cls);

    private uint SpellClassMask(int spell)
    {
        // The spell record's class mask, 7 bytes to a spell.
        int at = PowerRecordsAt + 1 + SpellRecord * spell;
        // A spell whose mask would run past the table reads as 0, so no class can learn it.
        return at + 4 <= _power.Length ? BinaryPrimitives.ReadUInt32LittleEndian(_power.AsSpan(at)) : 0;
    }

    /// <summary>
    /// Give a freshly created party member its spell book: arcane spells are cleared,
    /// then level 1 learns spells 7 and 8, level 2 adds 9 and 11, level 3 adds 15 and
    /// 22; divine spells are set from the priest class's flag in each spell's mask.
    /// </summary>
    public void SetUpSpellLists(int slot, int preserverLevel, int priestClass, bool arcane, bool divine)
    {
        if (slot is < 0 or >= Members)
            return;

        // Arcane spells 0 to 68 are always cleared first. A level outside 1 to 3 leaves them all
        // unknown.
        if (arcane)
        {
            for (int spell = 0; spell < FirstPriestSpell; spell++)
                SetSpellByte(slot, spell, 0);
            // The levels are cumulative, so level 3 falls through all three blocks and learns
            // spells 7, 8, 9, 11, 15 and 22.
            if (preserverLevel == 3)
            {
                Learn(slot, 15);
                Learn(slot, 22);
            }
            if (preserverLevel is 2 or 3)
            {
                Learn(slot, 9);
                Learn(slot, 11);
            }
            if (preserverLevel is >= 1 and <= 3)
            {
                Learn(slot, 7);
                Learn(slot, 8);
            }
        }
        if (divine)
            for (int spell = FirstPriestSpell; spell < Spells; spell++)
            {
                // Priest class c tests bit c + 1, and the & 31 keeps the shift in range. For
                // example, class 2 tests 0x8.
                uint flag = 1u << ((priestClass + 1) & 31);
                // This writes a bare 0 or 1, so unlike Learn it clears the byte's high bits.
                SetSpellByte(slot, spell, (byte)((SpellClassMask(spell) & flag) != 0 ? 1 : 0));
            }
    }

    #endregion

    #region Psionic powers

    /// <summary>One byte of the psionic memory, member by power.</summary>
    public byte PsionicByte(int member, int power) => PsionicBytes[member * Psionics + power];

    private void SetPsionicByte(int member, int power, byte value) => PsionicBytes[member * Psionics + power] = value;

    /// <summary>Whether a member knows a power.</summary>
    public bool Knows(int actor, int power) => _world.Psionics.Knows(actor, power);

    /// <summary>The power's level — the five bits above its flags, one for an actor outside the party.</summary>
    public int Level(int actor, int power) => actor < Members ? PsionicByte(actor, power) >> 3 : 1;

    /// <summary>
    /// Train a power up one level. Refused when the member does not know it, the
    /// power is at its maximum, or the actor is not one of the four.
    /// </summary>
    public bool Enhance(int actor, int power)
    {
        if (!Knows(actor, power) || actor >= Members || Level(actor, power) >= MaxLevel)
            return false;
        SetLevel(actor, power, Level(actor, power) + 1);
        return true;
    }

    /// <summary>Lower a power one level — refused at the first level.</summary>
    public bool Diminish(int actor, int power)
    {
        if (!Knows(actor, power) || actor >= Members || Level(actor, power) <= 1)
            return false;
        SetLevel(actor, power, Level(actor, power) - 1);
        return true;
    }

    /// <summary>
    /// The three low flag bits are kept. The level is masked to 0 to 31, so 30 with flags 2 stores
    /// 0xF2.
    /// </summary>
    private void SetLevel(int actor, int power, int level) =>
        SetPsionicByte(actor, power, (byte)((PsionicByte(actor, power) & 0x07) | ((level & 0x1F) << 3)));

    /// <summary>Power <c>power</c>'s group byte — sphere in the high bit, the group index below it.</summary>
    private int GroupByte(int power) => _power[3 + PsionicRecord * power];

    /// <summary>
    /// The member's levels and knows-flags in every group. A group counts as known
    /// when the member's sphere row names it or a known power of the first or second
    /// toggle lies in it. A sphere 1 power only adds its level; others add to their
    /// group's count and their toggle's levels.
    /// </summary>
    public PsionicSummary Summary(int member)
    {
        bool[] sphere = new bool[3];
        byte[] first = new byte[3];
        byte[] second = new byte[3];
        // These are byte sums, so a total past 255 wraps.
        byte levelsSphere1 = 0, levelsFirst = 0, levelsSecond = 0;
        int knows = 0;

        // A non-zero sphere word at row offset 0, 2 or 4 marks groups 0, 1 and 2 as known before
        // any power is counted.
        for (int g = 0; g < 3; g++)
            if (BinaryPrimitives.ReadInt16LittleEndian(Spheres.AsSpan(member * SphereRow + g * 2)) != 0)
            {
                sphere[g] = true;
                knows++;
            }

        for (int power = 0; power < Psionics; power++)
        {
            if (!Knows(member, power))
                continue;
            int group = GroupByte(power);
            byte level = (byte)Level(member, power);
            // Only group indices 0 to 2 have slots. A higher index still adds its level to its
            // toggle's total.
            int which = group & 0x3F;
            if ((group & 0x80) != 0)
                levelsSphere1 += level;
            else
            {
                if ((group & 0x40) != 0)
                {
                    if (which < 3)
                        first[which]++;
                    levelsFirst += level;
                }
                else
                {
                    if (which < 3)
                        second[which]++;
                    levelsSecond += level;
                }
                if (which < 3 && !sphere[which])
                {
                    sphere[which] = true;
                    knows++;
                }
            }
        }
        return new PsionicSummary(knows, sphere, first, second, levelsSphere1, levelsFirst, levelsSecond);
    }

    /// <summary>The member's chosen group.</summary>
    public byte ChosenGroup(int member) => Spheres[member * SphereRow + 6];

    /// <summary>
    /// Raise a power the member does not know by one level; a member with no levels
    /// in either toggle yet has its chosen group cleared.
    /// </summary>
    public void LearnPower(int member, int power)
    {
        if (member is < 0 or >= Members || Knows(member, power))
            return;
        // The summary is taken before the new level is written, so it reflects the member's state
        // without this power.
        var summary = Summary(member);
        if ((sbyte)summary.LevelsFirst + (sbyte)summary.LevelsSecond == 0)
            Spheres[member * SphereRow + 6] = NoGroup;
        // Learning is a one-level raise from whatever the byte holds.
        SetLevel(member, power, Level(member, power) + 1);
    }

    /// <summary>Drop a power — and, when it held a member's chosen sphere up, the choice with it.</summary>
    public void ForgetPower(int member, int power)
    {
        if (member is < 0 or >= Members || !Knows(member, power))
            return;
        var summary = Summary(member);
        int sphere = GroupByte(power) & 0x3F;
        // The choice is cleared only when this power is the one known power of the chosen group
        // across both toggles.
        if (sphere < 3 && summary.Second[sphere] + summary.First[sphere] == 1 && Spheres[member * SphereRow + 6] == sphere)
            Spheres[member * SphereRow + 6] = NoGroup;
        SetLevel(member, power, Level(member, power) - 1);
    }

    /// <summary>A power's name — a zero-ended string in the data segment at the offset its record holds.</summary>
    public string? PowerName(int power)
    {
        var exe = _names;
        if (exe is null || (uint)power >= Psionics)
            return null;
        // The name's offset is a 16-bit value at byte 6 of the power record, relative to the data
        // segment. For example, an offset of 0x10 reads from 297328.
        int pointer = 6 + PsionicRecord * power;
        if (pointer + 2 > _power.Length)
            return null;
        int at = DataSegment + BinaryPrimitives.ReadUInt16LittleEndian(_power.AsSpan(pointer));
        if (at >= exe.Length)
            return null;
        // When there is no zero terminator, the name runs to the end of the executable.
        int end = Array.IndexOf(exe, (byte)0, at);
        return Encoding.Latin1.GetString(exe, at, (end < 0 ? exe.Length : end) - at);
    }

    #endregion

    #region Save

    /// <summary>The spell memory's save block.</summary>
    public const int SpellBlock = Members * Spells;
    /// <summary>The psionic memory's save block.</summary>
    public const int PsionicBlock = Members * Psionics;
    /// <summary>The chosen spheres' save block.</summary>
    public const int SphereBlock = Members * SphereRow;

    /// <summary>The counters kept in the event memory.</summary>
    public const int CounterBlock = 120;
    /// <summary>
    /// The counters occupy event memory bytes 19197 to 19316.
    /// </summary>
    public const int CounterAt = 19197;

    public byte[] Spheres { get; set; } = new byte[SphereBlock];

    /// <summary>
    /// Load the four saved blocks, each checked for its size first.
    /// </summary>
    public void Load(ReadOnlySpan<byte> spells, ReadOnlySpan<byte> psionics, ReadOnlySpan<byte> spheres, ReadOnlySpan<byte> counters)
    {
        // Every size is checked before anything is copied, so a wrong block leaves all four
        // memories unchanged.
        Check(spells, SpellBlock);
        Check(psionics, PsionicBlock);
        Check(spheres, SphereBlock);
        Check(counters, CounterBlock);
        // The blocks are copied into the live combat tables, so the combat AI and combat state see
        // them at once.
        spells.CopyTo(SpellBytes);
        psionics.CopyTo(PsionicBytes);
        spheres.CopyTo(Spheres);
        for (int i = 0; i < CounterBlock; i++)
            _world.ItemUse.SetMemoryByte(CounterAt + i, counters[i]);
    }

    /// <summary>
    /// The four saved tables, read straight from the memories they are.
    /// </summary>
    public (byte[] Spells, byte[] Psionics, byte[] Spheres, byte[] Counters) Save() =>
    (
        SpellBytes.AsSpan(0, SpellBlock).ToArray(),
        PsionicBytes.AsSpan(0, PsionicBlock).ToArray(),
        Spheres.AsSpan(0, SphereBlock).ToArray(),
        Enumerable.Range(0, CounterBlock).Select(i => _world.ItemUse.MemoryByte(CounterAt + i)).ToArray()
    );

    private static void Check(ReadOnlySpan<byte> block, int size)
    {
        if (block.Length != size)
            throw new ArgumentException($"A save block of {size} bytes was expected, not {block.Length}.");
    }

    #endregion
}
