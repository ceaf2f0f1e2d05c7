namespace DarkSun.Presentation.Gui;

using DarkSun.Content.Graphics;
using DarkSun.Core.Frontend;

/// <summary>The GUI's fonts, the shadowed family the controls use and the fixed one the text reader uses.</summary>
public sealed class GuiFontSet : IGuiMenuMetrics, IGuiFontMetrics
{
    private readonly byte[] _image;

    /// <summary>Makes the set over the shadowed font and the fixed font the interface is built on.</summary>
    public GuiFontSet(UiFont ui, Font text)
    {
        Ui = ui ?? throw new System.ArgumentNullException(nameof(ui));
        Text = text ?? throw new System.ArgumentNullException(nameof(text));
        // A byte copy of the shipped font, taken before any remap. Reset rebuilds both tables from
        // it.
        _image = Font.Read(ui.Image).Resource().ToArray();
    }

    /// <summary>Makes the set over one font resource (FONT 100): the shadowed face shares the array,
    /// its colour patches included, and the fixed face reads its own copy.</summary>
    public GuiFontSet(byte[] image) : this(new UiFont(image), Font.Read(image))
    {
    }

    /// <summary>The shadowed font the controls draw with.</summary>
    public UiFont Ui { get; }

    /// <summary>The fixed font the text reader draws with.</summary>
    public Font Text { get; set; }

    /// <summary>The shadowed font's row height.</summary>
    public int FontHeight => Ui.Height;

    /// <summary>One glyph's advance.</summary>
    public int GlyphWidth(sbyte character) => Ui.GlyphWidth(character);

    /// <summary>A string's advance, stopping at the first NUL.</summary>
    public int TextWidth(System.ReadOnlySpan<byte> text)
    {
        short width = 0;
        foreach (byte b in text)
        {
            if (b == 0)
            {
                break;
            }
            // Bytes from 128 to 255 are passed to GlyphWidth as negative sbyte values.
            width += (short)Ui.GlyphWidth((sbyte)b);
        }
        return width;
    }

    /// <summary>The fixed font's widest glyph.</summary>
    public int MaxGlyphWidth() => Text.MaxGlyphWidth(out _);

    /// <summary>A sprite's width.</summary>
    public int BitmapWidth(object bitmap, uint frame) => ((GuiBitmap)bitmap).Width(frame);

    /// <summary>A sprite's height.</summary>
    public int BitmapHeight(object bitmap, uint frame) => ((GuiBitmap)bitmap).Height(frame);

    /// <summary>Stores one colour under its index and the table the lookups read.</summary>
    public void StoreColor(int index, byte colour)
    {
        Ui.SetColor(index, colour);
        // The Ui table also takes negative indices, which hold the remap count. Only 0 to 255 are
        // written to the fixed font's map.
        if ((uint)index < 256)
        {
            Text.ColorMap[index] = colour;
        }
    }

    /// <summary>Remaps a source colour in either family.</summary>
    public void SetColor(int source, int destination)
    {
        // Remap returns a font that replaces Text. Ui receives the same mapping, and the new remap
        // count is then written into it.
        Text = Text.Remap((byte)source, (byte)destination);
        Ui.SetColor(source, (byte)destination);
        ushort count = (ushort)Text.RemapCount;
        WriteRemapCount(count);
    }

    private void WriteRemapCount(ushort count)
    {
        // The count is stored little-endian in slots -2 and -1. For example, 300 stores 44 and 1.
        Ui.SetColor(-2, (byte)count);
        Ui.SetColor(-1, (byte)(count >> 8));
    }

    /// <summary>Adopts a fixed font as this font, its colour table and remap count included.</summary>
    public void Adopt(Font font)
    {
        System.ArgumentNullException.ThrowIfNull(font);
        Text = font;
        for (int i = 0; i < 256; i++)
        {
            Ui.SetColor(i, font.ColorMap[i]);
        }
        WriteRemapCount((ushort)font.RemapCount);
    }

    /// <summary>One colour as this font reads it.</summary>
    public byte ColorOf(int source) => Ui.ByteAt(8 + source);

    /// <summary>Back to the shipped table.</summary>
    public void Reset()
    {
        // Rebuilding from the saved image discards every remap made since construction.
        Text = Font.Read(_image);
        for (int i = 0; i < 256; i++)
        {
            Ui.SetColor(i, _image[8 + i]);
        }
        WriteRemapCount((ushort)(_image[6] | _image[7] << 8));
    }
}
