namespace DarkSun.Core.World;

/// <summary>
/// The ten-byte condition array: one bit per effect type 0..79, with
/// <c>bit = 1 &lt;&lt; (type &amp; 7)</c> in byte <c>type / 8</c>.
/// </summary>
public sealed class ActorConditions
{
    public const int Size = 10;
    private const int TypeCount = 80;

    private readonly byte[] _bits;
    private ActorConditions(byte[] bits) => _bits = bits;

    /// <summary>The array in storage order, as every helper takes it.</summary>
    public ReadOnlySpan<byte> Bytes => _bits;

    /// <summary>
    /// The unsigned compare makes negative types and types of 80 or more read as absent instead of
    /// indexing out of the array.
    /// </summary>
    public bool Has(int effect) =>
        (uint)effect < TypeCount && (_bits[effect >> 3] & (1 << (effect & 7))) != 0;

    public bool Has(EffectKind effect) => Has((byte)effect);

    public static implicit operator ReadOnlySpan<byte>(ActorConditions conditions) => conditions._bits;

    /// <summary>
    /// There is no range check here. The effect must be below 80, and the span must reach byte
    /// effect / 8.
    /// </summary>
    public static bool Test(ReadOnlySpan<byte> bits, EffectKind effect) =>
        (bits[(byte)effect >> 3] & (1 << ((byte)effect & 7))) != 0;

    /// <summary>Byte <paramref name="index"/> of the array.</summary>
    public byte this[int index] => _bits[index];

    /// <summary>Every type the actor carries.</summary>
    public static ActorConditions Of(EffectTable effects, short actor)
    {
        ArgumentNullException.ThrowIfNull(effects);
        byte[] bits = new byte[Size];
        // An actor's records are contiguous from LowerBound. The walk stops at the first record of
        // another owner or at the table end.
        for (int i = effects.LowerBound(actor); effects.Owner(i) == actor && i < effects.Count; i++)
        {
            byte kind = effects.Kind(i);
            // Kinds of 80 or more are dropped. For example, kind 21 sets bit 5 of byte 2.
            if (kind / 8 < Size) bits[kind / 8] |= (byte)(1 << (kind & 7));
        }
        return new ActorConditions(bits);
    }

    public static ActorConditions FromBytes(ReadOnlySpan<byte> bits)
    {
        if (bits.Length != Size) throw new ArgumentException($"The conditions are {Size} bytes.", nameof(bits));
        // This is a copy, so later writes to the source span do not show here.
        return new ActorConditions(bits.ToArray());
    }
}
