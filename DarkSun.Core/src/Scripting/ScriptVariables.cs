/*
 * Holds the script variable banks as fixed-size arrays, one global set and one local set. CopyFrom
 * overwrites every bank in place, and Copy builds a new instance through it, so a copy shares no
 * arrays with its source.
 */
using System;

namespace DarkSun.Core.Scripting;

/// <summary>The global and local variable banks a chunk's opcodes read.</summary>
public sealed class ScriptVariables
{
    /// <summary>
    /// Each string is 42 bytes, and the ten strings sit back to back in one array, so string 3
    /// starts at byte 126.
    /// </summary>
    public const int StringSize = 42;
    public const int StringCount = 10;
    /// <summary>
    /// 101 flag bytes hold 808 global flags; the 9 local flag bytes hold 72.
    /// </summary>
    public const int GlobalFlagBytes = 101;
    public const int GlobalWordCount = 200;
    public const int GlobalLongCount = 20;
    public const int LocalFlagBytes = 9;
    public const int LocalWordCount = 32;
    public const int LocalLongCount = 10;

    /// <summary>Flags, packed eight to a byte.</summary>
    public byte[] GlobalFlags { get; } = new byte[GlobalFlagBytes];

    public short[] GlobalWords { get; } = new short[GlobalWordCount];
    public int[] GlobalLongs { get; } = new int[GlobalLongCount];
    public byte[] GlobalStrings { get; } = new byte[StringCount * StringSize];

    public byte[] LocalFlags { get; } = new byte[LocalFlagBytes];
    public short[] LocalWords { get; } = new short[LocalWordCount];
    public int[] LocalLongs { get; } = new int[LocalLongCount];
    public byte[] LocalStrings { get; } = new byte[StringCount * StringSize];

    /// <summary>Copies every bank from <paramref name="other"/>, for a save restore.</summary>
    public void CopyFrom(ScriptVariables other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Copies into the existing arrays because the properties have no setters; both sides size
        // their arrays from the same constants, so every copy fits.
        other.GlobalFlags.CopyTo(GlobalFlags, 0);
        other.GlobalWords.CopyTo(GlobalWords, 0);
        other.GlobalLongs.CopyTo(GlobalLongs, 0);
        other.GlobalStrings.CopyTo(GlobalStrings, 0);
        other.LocalFlags.CopyTo(LocalFlags, 0);
        other.LocalWords.CopyTo(LocalWords, 0);
        other.LocalLongs.CopyTo(LocalLongs, 0);
        other.LocalStrings.CopyTo(LocalStrings, 0);
    }

    public ScriptVariables Copy()
    {
        var copy = new ScriptVariables();
        copy.CopyFrom(this);
        return copy;
    }
}
