using System.Buffers.Binary;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// One 32-byte power record (Game.C:12320-12460): what distance rule applies, which condition gates
/// it, and how it scales with casting level. Cast range is base plus per-level times the caster's
/// level times four, and reach is doubled when the condition runs its visual to kind one.
/// </summary>
public readonly ref struct PowerRecord
{
    private readonly ReadOnlySpan<byte> _bytes;

    public PowerRecord(ReadOnlySpan<byte> bytes) => _bytes = bytes;

    /// <summary>
    /// Byte 12 picks the geometry: kinds 3, 4, 5, 7 and 8 pick a creature, kind 2 takes two points.
    /// </summary>
    public byte Kind => _bytes[12];

    /// <summary>
    /// Signed little-endian, so -1 and -2 survive as the markers RangeAtLevel treats specially.
    /// </summary>
    public short RangeBase => (short)(_bytes[1] | _bytes[2] << 8);

    public byte RangeStep => _bytes[3];

    public short ReachBase => (short)(_bytes[9] | _bytes[10] << 8);

    /// <summary>
    /// Reach grows by this per level without the times-four range gets.
    /// </summary>
    public byte ReachStep => _bytes[11];

    /// <summary>
    /// The condition, or 255 when the power has no extra requirement.
    /// </summary>
    public byte Condition => _bytes[23];
}

/// <summary>
/// The table a targeting consults: the 32-byte power records (range, condition, geometry) and
/// the caster's level in the power's own discipline. The port makes it one value so targeting and
/// aiming ask the same questions the cast and the resolver ask.
/// </summary>
public interface IPowerTable
{
    /// <summary>The 32-byte power record for a global power number.</summary>
    ReadOnlySpan<byte> Record(int power);

    /// <summary>The caster's level in the power's discipline; a psionic is the function's business, not the caller's.</summary>
    int Level(int caster, int power);

    /// <summary>
    /// True when the power's condition runs its map visual to kind one, which is what doubles its
    /// range. This is DoublesCastRange's question (Game.C:5649-5669).
    /// </summary>
    bool DoublesReach(int condition);

    /// <summary>Writes one byte of a power record; a table that cannot be written ignores it.</summary>
    public void Patch(int power, int offset, byte value)
    {
    }

    /// <summary>The projectile image for a selector; zero when the table has none.</summary>
    public int ProjectileImage(int selector) => 0;

    /// <summary>One byte of a psionic power's record; zero when the table has none.</summary>
    public byte PsionicRecordByte(int power, int offset) => 0;
}
