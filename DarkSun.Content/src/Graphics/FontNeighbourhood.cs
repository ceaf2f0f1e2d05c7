namespace DarkSun.Content.Graphics;

/// <summary>
/// The bytes that follow a font resource, read where an offset runs past
/// the resource's end.
/// </summary>
public sealed class FontNeighbourhood
{
    /// <summary>
    /// An empty neighbourhood.
    /// </summary>
    public static readonly FontNeighbourhood Unknown =
        new(new Dictionary<int, byte>());

    private readonly Dictionary<int, byte> _bytes;

    private FontNeighbourhood(Dictionary<int, byte> bytes) => _bytes = bytes;

    /// <summary>
    /// The number of bytes held.
    /// </summary>
    public int Count => _bytes.Count;

    /// <summary>
    /// The neighbourhood with words written at an offset.
    /// </summary>
    public FontNeighbourhood WithWords(int offset, IEnumerable<ushort> words)
    {
        // Each call copies, so instances never change and Unknown can be shared.
        var bytes = new Dictionary<int, byte>(_bytes);
        int at = offset;

        foreach (var word in words)
        {
            // Offsets wrap at 64 KiB as in ByteAt, low byte first; a word at 0xFFFF splits across
            // 0xFFFF and 0.
            bytes[at & 0xFFFF] = (byte)word;
            bytes[(at + 1) & 0xFFFF] = (byte)(word >> 8);
            at += 2;
        }

        return new FontNeighbourhood(bytes);
    }

    /// <summary>
    /// The byte at an offset, the record's own bytes first.
    /// </summary>
    public byte ByteAt(ReadOnlySpan<byte> record, int offset)
    {
        // Negative offsets wrap too: -2 reads 0xFFFE.
        offset &= 0xFFFF;
        // The record's own bytes win; past its end the neighbourhood answers, and bytes it lacks
        // read as zero.
        return offset < record.Length
            ? record[offset]
            : (_bytes.TryGetValue(offset, out var b) ? b : (byte)0);
    }

    /// <summary>
    /// The word at an offset, the record's own bytes first.
    /// </summary>
    public int WordAt(ReadOnlySpan<byte> record, int offset) =>
        ByteAt(record, offset) | (ByteAt(record, offset + 1) << 8);
}
