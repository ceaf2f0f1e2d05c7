using System.IO;

namespace DarkSun.Content.Graphics;

/// <summary>
/// One colour of an XBGM palette, in VGA units (0 to 63 a channel).
/// </summary>
public readonly record struct VgaColor(byte Red, byte Green, byte Blue)
{
    /// <summary>
    /// The largest value a channel has.
    /// </summary>
    public const byte Max = 63;
}

/// <summary>
/// A 256-entry XBGM palette (gff type PAL / resource CPAL): 768 bytes,
/// three VGA components per colour and no header.
/// </summary>
public sealed class Palette
{
    /// <summary>
    /// The number of colours in a palette.
    /// </summary>
    public const int Colors = 256;

    /// <summary>
    /// The size of a palette resource.
    /// </summary>
    public const int Size = Colors * 3;

    /// <summary>
    /// The GFF type of a palette.
    /// </summary>
    public static readonly Gff.GffTag PaletteType = Gff.GffTag.Parse("PAL ");

    /// <summary>
    /// The GFF type of a still's palette.
    /// </summary>
    public static readonly Gff.GffTag StillPaletteType = Gff.GffTag.Parse("CPAL");

    /// <summary>
    /// The resource id of the palette.
    /// </summary>
    public const int ResourcePaletteId = 1000;

    private readonly VgaColor[] _colors;

    private Palette(VgaColor[] colors) => _colors = colors;

    /// <summary>
    /// The 256 colours.
    /// </summary>
    public IReadOnlyList<VgaColor> Entries => _colors;

    /// <summary>
    /// Reads a palette resource.
    /// </summary>
    /// <exception cref="InvalidDataException">
    /// The resource is not exactly 768 bytes or has a colour outside the
    /// VGA range.
    /// </exception>
    public static Palette Read(ReadOnlySpan<byte> bytes)
    {
        // The resource has no header, so its length must be exactly 768 bytes.
        if (bytes.Length != Size)
            throw new InvalidDataException($"A palette has {Size} bytes, not {bytes.Length}.");

        var colors = new VgaColor[Colors];
        for (int i = 0; i < Colors; i++)
        {
            // Colour i takes bytes 3i to 3i + 2 as red, green, blue: colour 10 is bytes 30 to 32.
            var (red, green, blue) = (bytes[3 * i], bytes[3 * i + 1], bytes[3 * i + 2]);
            // Values from 64 up are rejected rather than masked, so every stored component fits
            // six bits.
            if (red > VgaColor.Max || green > VgaColor.Max || blue > VgaColor.Max)
            {
                throw new InvalidDataException(
                    $"Palette colour {i} is outside the VGA range 0..{VgaColor.Max}.");
            }

            colors[i] = new(red, green, blue);
        }

        return new Palette(colors);
    }

    /// <summary>
    /// The color at an index.
    /// </summary>
    public VgaColor this[int index] => _colors[index];

    /// <summary>
    /// The resource back from colours, the inverse of <see cref="Read"/>.
    /// </summary>
    public byte[] ToBytes()
    {
        // Entries come only from Read, so this output always passes Read and reproduces the bytes
        // it read.
        var bytes = new byte[Size];

        for (int i = 0; i < Colors; i++)
        {
            var (red, green, blue) = _colors[i];
            bytes[3 * i] = red;
            bytes[3 * i + 1] = green;
            bytes[3 * i + 2] = blue;
        }

        return bytes;
    }
}
