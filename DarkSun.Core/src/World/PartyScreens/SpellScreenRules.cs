using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The spell screen's word on the rules it runs by. The order follows the binary.
/// </summary>
public sealed class SpellScreenRules
{
    /// <summary>
    /// The level the window reads as no level at all, 255 in the binary.
    /// </summary>
    public const byte AnyLevel = 0xff;

    /// <summary>
    /// The psionic powers, the table each one's mask and group are read from.
    /// </summary>
    public const int Powers = 34;

    /// <summary>
    /// The most listed for a single level.
    /// </summary>
    public const int LevelLimit = 0x0e;

    /// <summary>
    /// The most listed when any level is asked for.
    /// </summary>
    public const int FullLimit = LevelLimit * 3;

    /// <summary>
    /// The byte the level, the group, and the kind bits sit in.
    /// </summary>
    private const int GroupByte = 3;

    /// <summary>
    /// The mask for the level part of that byte.
    /// </summary>
    private const int LevelMask = 0x3f;

    /// <summary>
    /// The bit that puts a power under the second kind.
    /// </summary>
    private const int SecondKind = 0x40;

    /// <summary>
    /// The bit that puts a power under the third kind.
    /// </summary>
    private const int ThirdKind = 0x80;

    // The effect that takes a character out of use, the status of an active combatant,
    // and the highest spell level.
    private const int UnavailableEffect = 0x32;
    private const int ActiveStatus = 1;
    private const int LastLevel = 22;
    private const int FirstKindPower = 0;  // 36d1 FirstKind
    private const int SecondKindPower = 69;  // 36da Secondkind


    public SpellScreenRules(GameWorld world) => World = world ?? throw new System.ArgumentNullException(nameof(world));

    public GameWorld World { get; }

    /// <summary>
    /// The powers this character may handle, written into <paramref name="output"/> when it is
    /// long enough to hold them, and counted either way.
    /// </summary>
    public int ListPowers(int member, byte level, byte kinds, ushort[]? output)
    {
        // Up to 14 powers for one level, and 42 when every level is asked for.
        int limit = level == AnyLevel ? FullLimit : LevelLimit;
        int listed = 0;
        for (int power = 0; power < Powers; power++)
        {
            if (!World.Psionics.Knows(member, power)) continue;

            // Without a power table the byte reads 0: level 0 and kind 2.
            byte grouping = World.PowerTable?.PsionicRecordByte(power, GroupByte) ?? 0;
            // The level sits in the low six bits, so 0x85 is level 5.
            if (level != AnyLevel && (grouping & LevelMask) != level) continue;

            // Bit 0x40 gives 4, otherwise 2, and bit 0x80 adds 1. So 0x85 is kind 3 and 0xC5 is
            // kind 5; a kinds mask of 7 matches all four values.
            int kind = ((grouping & SecondKind) != 0 ? 4 : 2) | ((grouping & ThirdKind) != 0 ? 1 : 0);
            if ((kinds & kind) == 0) continue;

            if (output != null)
            {
                // With an output array the count stops at the limit, which that array must be able
                // to hold. Without one every match is counted, so the result can exceed the limit.
                if (limit <= listed) return limit;
                output[listed] = (ushort)power;
            }
            listed++;
        }
        return listed;
    }

    /// <summary>
    /// A character the screen has nothing for.
    /// </summary>
    public bool IsOutOfPlay(int slot)
    {
        CombatRecords combat = World.CombatRecords;
        // A race word of 0 means the slot has no character.
        if (DarkSun.Core.World.Combat.CombatRecords.Word(combat.Character(slot), 0x10) == 0) return true;
        // Byte 28 of the combatant record must be 1; any other status is out of play.
        if (combat.Combatant(slot)[28] != ActiveStatus) return true;

        return World.Rules.HasEffect(slot, UnavailableEffect);
    }

    /// <summary>
    /// Supplies the caster level the castable levels are capped by; the first argument is the
    /// member, the second a power value. Null is the real calculation through the power effects.
    /// </summary>
    public System.Func<int, int, int>? CasterLevelOf { get; set; }

    /// <summary>
    /// The next level above <paramref name="start"/> at which the member can cast the given kind,
    /// capped by the caster level.
    /// </summary>
    public int FirstCastableLevel(int slot, int kind, int start)
    {
        sbyte known = 0;
        // The search covers start + 1 through 22 and leaves 0 when no level qualifies.
        for (sbyte level = (sbyte)(start + 1); level <= LastLevel; level++)
        {
            // A level counts only with both castable spells and spell slots at it.
            if (World.SpellLists.CastableCount(slot, (byte)kind, level) != 0
                && World.CombatAi.Book.SpellSlots(slot, (byte)kind, level) != 0)
            { 
                known = level;
                break;
            }
        }

        if (!World.CombatAi.Book.PartyUnlimited && (int)(sbyte)kind is SpellScreenState.PriestSpells or SpellScreenState.WizardSpells)
        {
            // The cap is half of caster level plus one: caster level 7 and caster level 8 both cap
            // at 4.
            sbyte levelCap = (sbyte)((CasterLevelOf ?? DefaultCasterLevel)(slot, (sbyte)kind == SpellScreenState.PriestSpells ? FirstKindPower : SecondKindPower) + 1);
            levelCap >>= 1;
            // The cap can pull the result down to start or below, even with no castable level
            // there. Callers rely on this to wrap or stop.
            if (known > levelCap) known = levelCap;
        }

        return known;
    }

    private int DefaultCasterLevel(int slot, int power) => new DarkSun.Core.World.Powers.PowerEffects(World).CasterLevel(slot, power);
}
