using DarkSun.Core.Text;

namespace DarkSun.Core.World.PartyScreens;

using DarkSun.Core.Characters;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using System;
using System.Buffers.Binary;

/// <summary>
/// The experience progression of the party: gaining a level in one class and the
/// advancement pass that detects a character qualifying for a new level. The level
/// gain message — the level words and the class name — is composed with the printf
/// formatter the game uses on resource text.
///
/// A message longer than the message line is printed in its short form instead.
/// </summary>
public sealed class PartyLevelUp
{
    /// <summary>The preserver class.</summary>
    public const int PreserverClass = 11;

    /// <summary>The psionic class.</summary>
    public const int PsionicClass = 12;

    /// <summary>The character record offset of the experience points.</summary>
    private const int Experience = 0;

    /// <summary>The character record offset of the highest level reached in each
    /// class.</summary>
    private const int HighestLevels = 63;
    /// <summary>
    /// A character has three class slots. A class already at level nine gains no level in the
    /// advancement pass.
    /// </summary>
    private const int Slots = 3;
    private const int TopLevel = 9;

    /// <summary>The highest combat status of a member that advances.</summary>
    private const int LastStatus = 2;
    /// <summary>
    /// The requirement word sits at ExperienceTable + RowBytes * row + 2 * level, and the row is
    /// the byte at RowTable + 2 * class. Each row holds 0x28 / 2 = 20 words, one per level.
    /// </summary>
    private const int RowTable = 0xCA;
    private const int ExperienceTable = 0x27C;
    private const int RowBytes = 0x28;

    /// <summary>The segments the experience table and the row table are read from.</summary>
    private const int ExperienceSegment = 14576;
    private const int RowSegment = 14548;

    /// <summary>The experience requirement counts in hundreds.</summary>
    private const int ExperienceStep = 100;

    /// <summary>The level gain message and its short form.</summary>
    private const int Message = 0x30C2;
    private const int ShortMessage = 0x30E1;

    /// <summary>The congratulation by the level reached.</summary>
    private const int ThirdEnding = 0x30DB;
    private const int SecondEnding = 0x30DE;
    private const int HigherEnding = 0x30D8;

    /// <summary>The class names the message refers to by index.</summary>
    private const int ClassNames = 0x11FC;

    /// <summary>The longest message the message line holds.</summary>
    private const int LongestMessage = 29;

    /// <summary>The character record offsets of the classes, the levels, the flag that
    /// limits the advancement to the first class, and the hit points.</summary>
    private const int Classes = 33;
    private const int Levels = 36;
    private const int Friends = 24;
    private const int HitPoints = 16;

    /// <summary>The combatant record offsets of the status and the name.</summary>
    private const int Status = 28;
    private const int CombatantName = 40;

    /// <summary>The combat record offset of the to-hit base.</summary>
    private const int ToHitBase = 31;
    private readonly GameWorld _world;
    private readonly CharacterRules _rules;
    private readonly CreationTables _tables;
    private readonly Action<int> _pickSpells;
    private readonly Action<int> _pickPowers;

    public PartyLevelUp(GameWorld world, CharacterRules rules, CreationTables tables,
                        Action<int> pickSpells, Action<int> pickPowers)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        _tables = tables ?? throw new ArgumentNullException(nameof(tables));
        _pickSpells = pickSpells ?? throw new ArgumentNullException(nameof(pickSpells));
        _pickPowers = pickPowers ?? throw new ArgumentNullException(nameof(pickPowers));
    }

    /// <summary>
    /// The party interface data (its text and its tables).
    /// </summary>
    private PartsData Data =>
        _world.InterfaceData ??
        throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>
    /// Gives a party member a level in one of its classes. The member has a slot for
    /// each of its classes; the level is added to the slot of the class, the hit points
    /// are rolled, and the legal classes, blows, to-hit base and saving throws are set
    /// again. A preserver picks spells and a psionic picks powers. The highest level
    /// reached in the class is kept.
    /// </summary>
    /// <param name="slot">The character record of the party member.</param>
    /// <param name="cls">The class to gain the level in.</param>
    /// <returns>The member is in the class.</returns>
    public bool GainLevel(int slot, int cls)
    {
        // Classes, levels and highest levels are signed bytes, one per slot, at the same slot
        // index.
        Span<byte> character = _rules.Character(slot);
        var found = false;
        // The search stops at the first slot holding the class, so only that slot gains the level.
        for (var i = 0; i < Slots && !found; i++)
        {
            if ((sbyte)character[Classes + i] != cls) continue;
            found = true;
            var level = (sbyte)character[Levels + i];
            level++;
            character[Levels + i] = (byte)level;
            var highest = (sbyte)character[HighestLevels + i];
            // The highest level holds the new level only while the hit points are rolled. It goes
            // back to its earlier value for the recalculations and the picks, and is raised again
            // at the end. Keep this order.
            if (highest < level) character[HighestLevels + i] = (byte)level;

            _rules.RollLevelHitPoints(slot, cls, level);
            character[HighestLevels + i] = (byte)highest;
            _rules.SetLegalClasses(slot);
            _rules.SetBlows(slot);
            var combat = _rules.Combat(slot);
            combat[ToHitBase] = (byte)_rules.ToHitBase(slot);
            _rules.SetSavingThrows(slot);
            if (cls == PreserverClass) _pickSpells(slot);
            if (cls == PsionicClass) _pickPowers(slot);

            // The highest level never falls back.
            if ((sbyte)character[HighestLevels + i] < level)
                character[HighestLevels + i] = (byte)level;
        }

        // False when no slot holds the class; the record is then left untouched.
        return found;
    }

    /// <summary>
    /// Advances the party through the experience levels. A character qualifies for a
    /// level when its experience points reach the requirement of the level it is in
    /// (the requirements are kept in hundreds). Unless it is forced, a class goes on
    /// gaining levels while the experience suffices; forced, each class gains one
    /// level. Each level gain is announced on the message line: the level reached and
    /// the class improved. Afterwards the psionic points of the member are raised.
    /// </summary>
    /// <param name="force">Gain the level even without the experience.</param>
    public void Advance(bool force)
    {
        CombatRecords records = _world.CombatRecords;
        // The party has four places. Only combatant entries with a status no higher than
        // LastStatus and nonzero hit points advance.
        for (var member = 0; member < 4; member++)
        {
            (ObjectKind kind, int number) = _world.Objects.Entry(member);
            if (kind != ObjectKind.Combatant) continue;
            Span<byte> combatant = records.Combatant(number);
            Span<byte> character = _rules.Character(member);
            if ((sbyte)combatant[Status] > LastStatus) continue;
            if (CombatRecords.Word(character, HitPoints) == 0) continue;

            for (var slot = 0; slot < Slots; slot++)
            {
                // With the flag at one, only the first class advances.
                if (character[Friends] == 1 && slot != 0) continue;
                var cls = (sbyte)character[Classes + slot];
                // Class zero marks an empty slot.
                if (cls == 0) continue;
                var level = (sbyte)character[Levels + slot];

                // The requirement is indexed by the current level and counts in hundreds. A word
                // of 25 asks for 2500 experience points.
                var requirement = _tables.Word(ExperienceSegment,
                    ExperienceTable + RowBytes * _tables.Byte(RowSegment, RowTable + 2 * cls) + 2 * level);
                var experience = BinaryPrimitives.ReadInt32LittleEndian(character[Experience..]);
                // Forcing skips the experience test but not the top level test that follows.
                if (requirement * ExperienceStep > experience && !force) continue;
                if (level >= TopLevel) continue;

                var reached = level + 1;
                // Reaching 2 takes the second ending, 3 the third, and 4 or more the higher one.
                // Anything below 3 also takes the second.
                var ending = reached > 3 ? HigherEnding : reached == 3 ? ThirdEnding : SecondEnding;
                var character10 = GameText.CString(combatant[CombatantName..]);
                var notice = PrintfFormatter.Format(Data.Text(Message),
                    character10, (short)reached, Data.Text(ending), Data.Text(Data.Word(ClassNames + 4 * cls)));
                // The message line holds 29 characters. A longer notice is replaced by the short
                // form, which carries only the name.
                if (notice.Length > LongestMessage)
                {
                    notice = PrintfFormatter.Format(Data.Text(ShortMessage), character10);
                }
                _world.Notice(notice);
                GainLevel(member, cls);
                // Unforced, the same slot is tried again, so a class keeps gaining levels until
                // the experience falls short or it reaches TopLevel.
                if (!force) slot--;
            }

            var active = _world.Screens.ActiveActor;
            // A negative active actor means none. The fixed record is then passed, cut to a
            // combatant record's length, so it must be at least that long.
            _rules.RaisePsionicPoints(member, active >= 0 ? records.Combatant(active) : NullRecord.AsSpan(0, combatant.Length));
        }
    }

    /// <summary>
    /// Gains a level for everyone without counting experience, after ending any
    /// dialogue.
    /// </summary>
    public void ForceLevels()
    {
        _world.EndDialogs();
        Advance(true);
    }

    /// <summary>
    /// Passed by Advance as the active combatant when there is no active actor.
    /// </summary>
    private static readonly byte[] NullRecord = Convert.FromHexString(
        "bc1f24080e0070000e0070000e0070002d202408ca1e24084b1f240860ca" +
        "00f00c04c93baf00393855ff00f080ce00f080ce00f080ce00f0e0cc");
}
