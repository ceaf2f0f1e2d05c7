using System.Buffers.Binary;

using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// One tick of the passive regeneration: once more than three hundred time
/// units have passed, each combatant among the first four objects gains one
/// point per elapsed interval of Psionic Points Current, and from rank 20 on
/// of Hit Points Current too, capped at their maximum.
/// </summary>
public sealed class PassiveRegeneration
{
    private GameWorld _world;

    /// <summary>
    /// The game time of the last tick, so a catch-up for missed intervals is
    /// proportional.
    /// </summary>
    public int LastTime {get; set;}

    private const int Interval = 300;
    private const int CombatSize = 58;
    private const int CharacterSize = 71;
    private const int CharacterMaxHitPoints = 8;
    private const int CharacterMaxPsionicPoints = 12;
    private const int RankThreshold = 20;
    private const int RankAt = 36;

    public PassiveRegeneration(GameWorld world) => _world = world;

    public void Tick()
    {
        int time = _world.Registers.Time;
        int elapsed = time - LastTime;
        // At exactly 300 units nothing happens, and LastTime stays put, so the elapsed time keeps
        // adding up until a later tick passes the interval.
        if (elapsed <= Interval)
            return;

        // Each whole interval gives one point. For example, 750 units elapsed gives 2 points, and
        // the leftover 150 is dropped when LastTime is set.
        int multiplier = elapsed / Interval;
        ObjectStore objects = _world.Objects;
        var children = objects.Pool(ObjectKind.Combatant);
        var characterPool = objects.Pool(ObjectKind.Character);
        for (int member = 0; member < 4; member++)
        {
            if (objects.Entry(member).Kind != ObjectKind.Combatant) continue;
            // Without either pool loaded, no member can be raised, so the loop ends.
            if (children == null || characterPool == null) break;

            // The object number is also the record index in both pools.
            Span<byte> combatant = children.AsSpan(member * CombatSize, CombatSize);
            Span<byte> character = characterPool.AsSpan(member * CharacterSize, CharacterSize);
            Raise(combatant, 2, multiplier,
                BinaryPrimitives.ReadInt16LittleEndian(character[CharacterMaxPsionicPoints..]));
            // The rank byte is read as signed.
            if ((sbyte)combatant[RankAt] >= RankThreshold)
                Raise(combatant, 0, multiplier, BinaryPrimitives.ReadInt16LittleEndian(character[CharacterMaxHitPoints..]));
        }
        // Set only after a tick that got past the interval.
        LastTime = time;
    }

    private static void Raise(Span<byte> record, int offset, int gain, short maximum)
    {
        // A value already above the maximum is lowered to it.
        short current = (short)(BinaryPrimitives.ReadInt16LittleEndian(record[offset..]) + gain);
        BinaryPrimitives.WriteInt16LittleEndian(record[offset..], current > maximum ? maximum : current);
    }
}
