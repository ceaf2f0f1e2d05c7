using System.Buffers.Binary;
using System.IO;
using DarkSun.Content.Gff;

namespace DarkSun.Content.Graphics;

/// <summary>
/// One drawn glyph of an XBGM font.
/// </summary>
/// <param name="Width">Number of columns.</param>
/// <param name="Pixels">One palette index per pixel, row after row.</param>
public sealed record Glyph(int Width, byte[] Pixels);

/// <summary>
/// An XBGM font (GFF type FONT): drawn glyphs, a colour map, and a
/// background colour.
/// </summary>
/// <remarks>
/// A 264-byte header (glyph count, height, background colour, remap count,
/// 256 colour-map bytes, then a table of word offsets) followed by the glyph
/// records, each a word width and one byte per pixel.
/// </remarks>
public sealed record Font
{
    /// <summary>
    /// The gff type every XBGM font uses.
    /// </summary>
    public static readonly GffTag FontType = GffTag.Parse("FONT");

    /// <summary>
    /// The font's id in GFFRES.
    /// </summary>
    public const int UiFontId = 100;

    /// <summary>
    /// The size of the colour map.
    /// </summary>
    public const int ColorMapSize = 256;

    /// <summary>
    /// Eight header bytes (four words) plus the 256-byte colour map end at 264, where the glyph
    /// offset table starts.
    /// </summary>
    private const int GlyphTable = 264;

    /// <summary>
    /// The colour map entry that leaves a pixel undrawn.
    /// </summary>
    public const byte Transparent = 0xFF;

    public Font(
        int Height,
        ushort BackgroundColor,
        int RemapCount,
        byte[] ColorMap,
        IReadOnlyList<Glyph> Glyphs)
    {
        this.Height = Height;
        this.BackgroundColor = BackgroundColor;
        this.RemapCount = RemapCount;
        this.ColorMap = ColorMap;
        this.Glyphs = Glyphs;
        Neighbourhood = FontNeighbourhood.Unknown;
    }

    /// <summary>
    /// The height of the font.
    /// </summary>
    public int Height { get; init; }

    /// <summary>
    /// The colour of the font's rectangle before any glyph is drawn.
    /// </summary>
    public ushort BackgroundColor { get; init; }

    /// <summary>
    /// The number of colour map entries that deviate from the identity map.
    /// </summary>
    public int RemapCount { get; init; }

    /// <summary>
    /// Palette index for palette index.
    /// </summary>
    public byte[] ColorMap { get; init; }

    /// <summary>
    /// The glyphs, indexed by byte, some of them undrawn.
    /// </summary>
    public IReadOnlyList<Glyph> Glyphs { get; init; }

    /// <summary>
    /// The resource bytes the font was read from, if any.
    /// </summary>
    public byte[]? Image { get; init; }

    /// <summary>
    /// The bytes that follow the resource, read where an offset runs past its end.
    /// </summary>
    public FontNeighbourhood Neighbourhood { get; init; }

    /// <summary>
    /// Reads a font.
    /// </summary>
    /// <remarks>
    /// The whole GFF resource, file header included.
    /// </remarks>
    public static Font Read(ReadOnlySpan<byte> resource)
    {
        // The header must be whole before any of its words is read.
        if (resource.Length < GlyphTable)
            throw new InvalidDataException("A font has at least its 264-byte header.");

        // Reads a little-endian word at a byte offset; despite its name it reads every header
        // field.
        static ushort GlyphCount(ReadOnlySpan<byte> resource, int word) =>
            BinaryPrimitives.ReadUInt16LittleEndian(resource[word..]);

        // Word 0 is the glyph count and word 2 the height, which every glyph shares.
        int count = GlyphCount(resource, 0), height = GlyphCount(resource, 2);

        // The table holds one word per glyph, so 10 glyphs need bytes 264 to 283.
        if (GlyphTable + 2 * count > resource.Length)
            throw new InvalidDataException(
                $"The table of {count} glyphs does not fit the font.");

        var glyphs = new Glyph[count];
        for (int i = 0; i < count; i++)
        {
            // Table entries are offsets from the start of the whole resource, header included, so
            // a glyph can sit at most 65535 bytes in.
            int offset = GlyphCount(resource, GlyphTable + 2 * i);
            if (offset + 2 > resource.Length)
                throw new InvalidDataException($"Glyph {i} starts outside the font.");

            int width = GlyphCount(resource, offset);
            // A glyph takes a width word and width × height pixel bytes: width 6 at height 8 spans
            // 2 + 48 bytes.
            if (offset + 2 + width * height > resource.Length)
                throw new InvalidDataException($"Glyph {i} ends outside the font.");

            // The pixels are copied out, so the glyph does not depend on the caller's buffer.
            glyphs[i] = new Glyph(width, resource.Slice(offset + 2, width * height).ToArray());
        }

        // Background is word 4, remap count word 6, colour map bytes 8 to 263; keeping Image lets
        // Resource return the read bytes unchanged.
        return new Font(
            height,
            GlyphCount(resource, 4),
            GlyphCount(resource, 6),
            resource.Slice(8, ColorMapSize).ToArray(),
            glyphs)
        {
            Image = resource.ToArray(),
        };
    }

    /// <summary>
    /// The width of one glyph.
    /// </summary>
    public int Width(byte character) => Lookup(character);

    /// <summary>
    /// The advance of a string.
    /// </summary>
    /// <remarks>
    /// The widths are summed as a signed 16-bit value.
    /// </remarks>
    public int TextWidth(ReadOnlySpan<byte> text)
    {
        // A 16-bit accumulator wraps like the original sum: 32767 plus 1 becomes -32768.
        short width = 0;
        foreach (byte character in text)
        {
            if (character == 0) break; // NUL ends the text
            // The sbyte cast turns bytes 128 to 255 into -128 to -1, so their table entry lands at
            // 8 to 262, inside the colour map.
            width += (short)Lookup((sbyte)character);
        }
        return width;
    }

    /// <summary>
    /// The width word of a glyph, read through the glyph table of the
    /// resource bytes and its neighbourhood.
    /// </summary>
    private int Lookup(int index)
    {
        // Glyphs can answer only when no byte image or neighbourhood exists and the index is in
        // range; every other case goes through the bytes.
        if (Image is null && Neighbourhood.Count == 0 &&
            index >= 0 && index < Glyphs.Count)
        {
            return Glyphs[index].Width;
        }

        // A font built by hand is serialized on each such lookup.
        var image = Image ?? Resource();
        // Two reads: the table entry gives the glyph's offset, and the word there is its width.
        return Neighbourhood.WordAt(image,
            Neighbourhood.WordAt(image, GlyphTable + 2 * index));
    }

    /// <summary>
    /// Writes the font back out as its GFF resource.
    /// </summary>
    /// <remarks>
    /// The byte image read from the game's files round-trips exactly; a font
    /// built by hand is serialized word for word.
    /// </remarks>
    public byte[] Resource()
    {
        // The stored array itself is returned, not a copy.
        if (Image is not null) return Image;

        // Header, table, then a width word plus pixels per glyph: two 4×8 glyphs give 264 + 4 + 2
        // × 34 = 336.
        var data = new byte[
            GlyphTable + 2 * Glyphs.Count + Glyphs.Sum(g => 2 + g.Pixels.Length)];

        // The ushort casts keep only the low 16 bits of each value.
        BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)Glyphs.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), (ushort)Height);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4), BackgroundColor);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(6), (ushort)RemapCount);

        // A colour map shorter than 256 leaves the rest zero; a longer one is cut to 256.
        ColorMap.AsSpan(0, Math.Min(ColorMap.Length, ColorMapSize))
            .CopyTo(data.AsSpan(8));

        // The first glyph follows directly after the offset table.
        int offset = GlyphTable + 2 * Glyphs.Count;
        for (int i = 0; i < Glyphs.Count; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(
                data.AsSpan(GlyphTable + 2 * i), (ushort)offset);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset), (ushort)Glyphs[i].Width);
            Glyphs[i].Pixels.CopyTo(data, offset + 2);
            offset += 2 + Glyphs[i].Pixels.Length;
        }

        return data;
    }

    /// <summary>
    /// The widest of all the font's glyphs.
    /// </summary>
    /// <param name="errorCode">Zero unless the font has no glyphs.</param>
    public int MaxGlyphWidth(out int errorCode)
    {
        errorCode = 0;
        // The glyph count is narrowed to 16 bits here.
        return MaxGlyphWidth((short)Glyphs.Count, ref errorCode);
    }

    /// <summary>
    /// The widest of the first <paramref name="count"/> glyphs.
    /// </summary>
    /// <remarks>
    /// The running maximum starts at zero; a count of zero sets error code 9
    /// and returns -1. Widths are read as signed 16-bit values.
    /// </remarks>
    public int MaxGlyphWidth(short count, ref int errorCode)
    {
        // Zero glyphs gives error code 9 and -1; a negative count runs no iteration and returns 0.
        if (count == 0)
        {
            errorCode = 9;
            return -1;
        }

        // Because the maximum starts at zero, negative widths never lower the result below 0.
        int max = 0;
        for (int i = 0; i < count; i++)
            max = Math.Max(max, (short)Lookup(i));
        return max;
    }

    /// <summary>
    /// The drawn pixels of a glyph, and <see langword="null"/> for the
    /// glyphs the font does not draw (width zero).
    /// </summary>
    public Glyph? Drawn(byte character) =>
        character < Glyphs.Count && Glyphs[character].Width != 0 ? Glyphs[character] : null;

    /// <summary>
    /// Remaps one pixel, and <see langword="null"/> for a pixel the colour
    /// map makes transparent.
    /// </summary>
    public byte? Paint(byte pixel)
    {
        // A remap count of zero means the identity map, so even 0xFF is returned as drawn.
        if (RemapCount == 0) return pixel;

        var paint = ColorMap[pixel];
        return paint == Transparent ? null : paint;
    }

    /// <summary>
    /// Remaps one colour, keeping the count of remaps up to date.
    /// </summary>
    public Font Remap(byte from, byte to)
    {
        // Clones keep the original font unchanged.
        var map = (byte[])ColorMap.Clone();
        int count = RemapCount;

        // The count moves only when an entry crosses the identity: mapping 5 to 9 adds one, then 5
        // to 7 adds none, then 5 back to 5 removes one.
        if (map[from] == from && to != from) count++;
        else if (map[from] != from && to == from) count--;

        map[from] = to;

        // The byte image is patched too (map byte 8 + from, count word 6) so Resource still
        // matches the new map.
        var image = Image is null ? null : (byte[])Image.Clone();
        if (image is not null)
        {
            image[8 + from] = to;
            BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(6), (ushort)count);
        }

        // Glyphs and Neighbourhood are shared with the original.
        return this with { ColorMap = map, RemapCount = count, Image = image };
    }
}
