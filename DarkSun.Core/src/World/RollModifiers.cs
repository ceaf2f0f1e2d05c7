using System;
using System.IO;

namespace DarkSun.Core.World;

/// <summary>
/// The per-mod tables the combat rolls take their role adjustments from, read from the executable.
/// </summary>
public sealed class RollModifiers
{
    public RollModifiers(byte[] bytes)
    {
        _bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
    }

    public static RollModifiers FromExecutable(byte[] exe)
    {
        ArgumentNullException.ThrowIfNull(exe);
        // The table must end by 0x3EB30, that is 0x3EB10 plus 32 bytes.
        if (At + Length > exe.Length)
        {
            throw new InvalidDataException("The executable is too short for the roll modifiers.");
        }
        // A copy, so later changes to the executable's bytes leave the table as read.
        return new RollModifiers(exe.AsSpan(At, Length).ToArray());
    }

    /// <summary>
    /// A modifier at the given offset into the table, signed; 0 for an offset outside it.
    /// </summary>
    public int Signed(int offset)
    {
        // 0xFF reads as -1. Any offset outside 0 through 31 reads 0.
        return offset >= 0 && offset < _bytes.Length ? unchecked((sbyte)_bytes[offset]) : 0;
    }

    /// <summary>
    /// The role modifiers a roll takes its numbers from: a signed byte each, 32 bytes at offset 0x3EB10.
    /// </summary>
    private const int At = 0x3EB10, Length = 32;

    private readonly byte[] _bytes;
}
