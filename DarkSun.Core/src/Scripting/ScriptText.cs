using System;

namespace DarkSun.Core.Scripting;

/// <summary>Text packed inline in the script code.</summary>
public static class ScriptText
{
    /// <summary>The most characters a text holds.</summary>
    public const int MaxLength = 299;

    /// <summary>The <c>0x03</c> terminator.</summary>
    public const byte End = 3;

    /// <summary>Unpacks the literal packed inline at the cursor into <paramref name="buffer"/>
    /// (299 bytes plus a NUL), advancing the cursor past the terminator.
    /// Returns <see langword="false"/> when the buffer fills before a terminator.</summary>
    /// <remarks>Characters are seven bits wide; those outside <c>0x20..0x7E</c> become spaces.</remarks>
    public static bool Unpack(IInstructionStream code, Span<byte> buffer)
    {
        ArgumentNullException.ThrowIfNull(code);
        // value holds the last two bytes read and shifter picks which 7 bits of them form the next
        // character.
        int value = 0;
        int shifter = 1;
        for (int character = 0; character < MaxLength; character++)
        {
            if (shifter > 0)
            {
                // Only the previous byte is kept in the high half, so value never exceeds 16 bits.
                value = (value << 8 & 0xFF00) | code.ReadByte();
            }
            byte group = (byte)(value >> shifter & 0x7F);
            if (group == End)
            {
                buffer[character] = 0;
                return true;
            }
            buffer[character] = group is >= 32 and <= 126 ? group : (byte)32;
            // Shifter runs 1 through 7, then 0. At 0 no byte is read and the low 7 bits of the
            // last byte give the eighth character, so seven bytes yield eight characters.
            if (++shifter > 7)
            {
                shifter = 0;
            }
        }
        // Without a terminator the NUL lands at index 299, so buffer needs MaxLength + 1 bytes.
        buffer[MaxLength] = 0;
        return false;
    }

    /// <summary>The transform applied to each byte <see cref="ReadBytes"/> reads.</summary>
    internal static byte Transform(byte value) =>
        (byte)(value << 2 | (value & 0xC0) >> 6);

    /// <summary>Reads transformed bytes up to and including the terminator, at most
    /// <see cref="MaxLength"/>, and ends the buffer with a NUL.</summary>
    public static void ReadBytes(IInstructionStream code, Span<byte> buffer)
    {
        ArgumentNullException.ThrowIfNull(code);
        int character = 0;
        for (; character < MaxLength; character++)
        {
            byte value = Transform(code.ReadByte());
            buffer[character] = value;
            if (value == End)
            {
                break;
            }
        }
        // The NUL replaces the terminator when one was read; otherwise it lands at index 299.
        buffer[character] = 0;
    }
}
