namespace DarkSun.Core.World;

/// <summary>
/// A bit per effect kind, read from the game executable, telling whether the
/// kind is resident.
/// </summary>
public sealed class EffectKindFlags
{
    /// <summary>The table's length in bytes, one bit per kind.</summary>
    public const int Size = 10;

    /// <summary>
    /// This is the byte offset of the table within the executable file.
    /// </summary>
    private const int TableAt = 267104;

    private readonly byte[] _bits;

    public EffectKindFlags(ReadOnlySpan<byte> bits)
    {
        if (bits.Length != Size)
        {
            throw new ArgumentException($"The kind table is {Size} bytes.", nameof(bits));
        }

        // The bytes are copied, so later changes to the caller's buffer do not reach the flags.
        this._bits = bits.ToArray();
    }

    /// <summary>Reads the table out of a loaded game executable.</summary>
    public static EffectKindFlags FromExecutable(byte[] exe)
    {
        ArgumentNullException.ThrowIfNull(exe);

        if (exe.Length < TableAt + Size)
        {
            throw new InvalidDataException("The executable is too short for the effect kind table.");
        }

        return new EffectKindFlags(exe.AsSpan(TableAt, Size));
    }

    /// <summary>Whether the kind is one of the resident ones.</summary>
    public bool Has(int kind)
    {
        // Kind 10 reads byte 1, bit 2. Kinds of 80 and above are reported absent.
        int offset = kind / 8;

        return (uint)offset < Size && (this._bits[offset] & (1 << (kind & 7))) != 0;
    }
}
