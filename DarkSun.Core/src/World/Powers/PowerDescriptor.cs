using System.Buffers.Binary;

namespace DarkSun.Core.World.Powers;

/// <summary>
/// An effect's visual descriptor, read as bytes and little-endian words.
/// </summary>
public readonly ref struct PowerDescriptor
{
    /// <summary>The descriptor's size in bytes.</summary>
    public const int Size = 32;

    /// <summary>The byte the target kind is read from.</summary>
    public const int TargetKindOffset = 12;

    /// <summary>
    /// The bytes are not copied. Being a ref struct, the descriptor cannot outlive the span.
    /// </summary>
    private readonly ReadOnlySpan<byte> _bytes;

    /// <summary>
    /// The length is not checked here. A span shorter than Size throws only when a field past its
    /// end is read.
    /// </summary>
    public PowerDescriptor(ReadOnlySpan<byte> bytes)
    {
        _bytes = bytes;
    }

    public ReadOnlySpan<byte> Bytes => _bytes;

    public byte RepeatInfo => _bytes[0];

    /// <summary>
    /// The descriptor's own duration word.
    /// </summary>
    public short DurationScale => Word(7);

    public byte TargetKind => _bytes[TargetKindOffset];

    public short LaunchAnimation => Word(13);

    public byte LaunchSound => _bytes[15];

    /// <summary>The power-object table row the projectile uses.</summary>
    public byte Projectile => _bytes[16];

    public byte ProjectileSound => _bytes[19];

    public ushort Flags => (ushort)Word(17);

    /// <summary>The power-object table row impacts are played with.</summary>
    public short Impact => Word(20);

    public byte Sound => _bytes[22];

    public sbyte EffectVisual => (sbyte)_bytes[23];

    public sbyte Condition => (sbyte)_bytes[25];

    public ushort DamageMask => (ushort)Word(26);

    public byte SaveFlags => _bytes[31];

    /// <summary>
    /// Reads offset and offset+1, low byte first.
    /// </summary>
    public short Word(int offset)
        => BinaryPrimitives.ReadInt16LittleEndian(_bytes[offset..]);
}
