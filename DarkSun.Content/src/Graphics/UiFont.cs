using DarkSun.Core.Frontend;

namespace DarkSun.Content.Graphics;

/// <summary>
/// The font served to the engine as its <see cref="IGuiFontMetrics"/>:
/// glyph widths and colour-map patches, all read straight out of the GFF
/// resource bytes.
/// </summary>
public sealed class UiFont(byte[] resource, FontNeighbourhood? neighbourhood = null) : IGuiFontMetrics
{
    /// <summary>
    /// The same layout as Font: 8 header bytes, then the 256-byte colour map, then the glyph table.
    /// </summary>
    private const int TableOffset = 264;
    private const int ColorMapOffset = 8;

    /// <summary>
    /// The array is held, not copied; SetColor writes into the caller's bytes.
    /// </summary>
    private readonly byte[] _resource = resource ?? throw new ArgumentNullException(nameof(resource));

    private readonly FontNeighbourhood _neighbourhood =
        neighbourhood ?? FontNeighbourhood.Unknown;

    /// <inheritdoc />
    int IGuiFontMetrics.FontHeight => Height;

    /// <summary>The resource bytes, the caller's own array with any colour patches.</summary>
    public byte[] Image => _resource;

    /// <summary>The font height, the header's second word.</summary>
    public int Height => Word(2);

    /// <summary>One glyph's advance, read through the glyph table.</summary>
    public int GlyphWidth(sbyte character)
    {
        // The character is sign-extended and wrapped to 16 bits: -1 gives entry 0xFFFE, which plus
        // 264 wraps to 262, inside the colour map.
        ushort entry = (ushort)(2 * character);
        // The width word is signed, so 0xFFFF reads as -1.
        return (short)Word(Word((ushort)(entry + TableOffset)));
    }

    /// <summary>Patches one entry of the GFF colour map.</summary>
    public void SetColor(int index, byte color)
    {
        // The index wraps to 16 bits (-8 patches byte 0); offsets at or past the end are ignored,
        // never added to the neighbourhood.
        ushort at = (ushort)(index + ColorMapOffset);
        if (at < _resource.Length)
        {
            // The remap count word at offset 6 is left as it was.
            _resource[at] = color;
        }
    }

    /// <summary>The word at an offset, the neighbourhood supplying bytes past the record's end.</summary>
    public int WordAt(int offset) => Word((ushort)offset);

    /// <summary>The byte at an offset, the neighbourhood supplying bytes past the record's end.</summary>
    public byte ByteAt(int offset) => _neighbourhood.ByteAt(_resource, offset);

    /// <summary>
    /// A little-endian word at an offset that wraps at 64 KiB, the
    /// neighbourhood supplying the bytes past the record's end.
    /// </summary>
    private int Word(int offset) => _neighbourhood.WordAt(_resource, offset);
}
