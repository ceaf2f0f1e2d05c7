namespace DarkSun.Core.World;

/// <summary>
/// Maps creature templates to combat music tracks: up to fourteen template
/// words, a track byte per entry and a fallback track. A zero word ends the
/// lookup.
/// </summary>
public sealed class CombatMusicTable
{
    public const int Entries = 14;
    public const int BlockOffset = 6;

    /// <summary>
    /// Entry n's track is at byte 20 + 2n, so entry 3 is at byte 26. Byte 40 holds the fallback.
    /// </summary>
    private const int TracksAt = 20;
    private const int DefaultAt = 40;
    private const int Length = 64;

    public byte[] Cells { get; } = new byte[Length];

    public byte TrackFor(short template)
    {
        int entry = 0;

        // The scan stops at the first zero word, so entries after it never match. No match within
        // fourteen entries gives the fallback.
        while (entry < Entries && Word(entry) != 0 && Word(entry) != template)
        {
            entry++;
        }

        return entry >= Entries || Word(entry) == 0 ? this.Cells[DefaultAt] : this.Cells[TracksAt + (2 * entry)];
    }

    /// <summary>
    /// Words are little-endian: the low byte comes first.
    /// </summary>
    private short Word(int index) => (short)(this.Cells[2 * index] | (this.Cells[(2 * index) + 1] << 8));
}
