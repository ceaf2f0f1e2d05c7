namespace DarkSun.Core.World;

/// <summary>
/// A placed object's row: X, Y, the offset in the cell, the flags, whose high
/// bit mirrors it, and the object number, negative for a handle.
/// </summary>
public readonly record struct Placement(short X, short Y, sbyte YOffset, byte Flags, short ObjectNumber)
{
    public const byte MirroredFlag = 0x80;

    /// <summary>
    /// Only bit 7 counts. For ObjectId, an object number of -12 gives handle 12.
    /// </summary>
    public bool Mirrored => (Flags & MirroredFlag) != 0;

    /// <summary>The handle this row carries, absent for a non-negative object number.</summary>
    public int? ObjectId => ObjectNumber < 0 ? -ObjectNumber : null;
}
