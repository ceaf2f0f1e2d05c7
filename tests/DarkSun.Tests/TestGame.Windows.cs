using System.Buffers.Binary;
using System.Text;
using DarkSun.Content.Gff;

namespace DarkSun.Tests;

/// <summary>Interface window templates for the test game: WIND records and the control records
/// they name, in the layout GuiResourceRecords reads, added to RESOURCE.GFF.</summary>
public sealed partial class TestGame
{
    /// <summary>
    /// Adds the window template WIND/<paramref name="id"/> to RESOURCE.GFF: a body of
    /// <paramref name="width"/>×<paramref name="height"/> pixels with no bitmap, and one entry per
    /// control. Each control is written as its own record — Tag "BUTN" (button), "APFM" (form
    /// control) or "EBOX" (edit box, room for 64 characters) — under its id, at (X, Y) in the window
    /// with the given size. A chunk already in the archive with the same tag and id is replaced, so
    /// windows may share a control id only with the same size.
    /// </summary>
    public void AddWindow(int id, int width, int height,
        params (string Tag, int Id, int X, int Y, int Width, int Height)[] controls)
    {
        const int name = 261, entrySize = 30;
        var window = new byte[name + controls.Length * entrySize];
        Encoding.Latin1.GetBytes("WIND", window);
        Write32(window, 8, id);
        Write16(window, 150 + 40, width);
        Write16(window, 150 + 42, height);
        window[243] = (byte)controls.Length;
        var chunks = new List<(string, int, byte[])> { ("WIND", id, window) };
        for (var i = 0; i < controls.Length; i++)
        {
            var (tag, control, x, y, w, h) = controls[i];
            var entry = window.AsSpan(name + i * entrySize);
            Encoding.Latin1.GetBytes(tag, entry[4..]);
            Write32(entry, 8, control);
            Write16(entry, 12, x);
            Write16(entry, 14, y);
            Write16(entry, 16, x + w - 1);
            Write16(entry, 18, y + h - 1);
            chunks.Add((tag, control, tag == "EBOX" ? EditBox(control, w, h) : Control(tag, control, w, h)));
        }
        AddResources([.. chunks]);
    }

    /// <summary>Adds (or replaces) chunks of RESOURCE.GFF, e.g. a "BMP " or "ICON" picture.</summary>
    public void AddResources(params (string Tag, int Id, byte[] Bytes)[] chunks) => AddChunks("RESOURCE.GFF", chunks);

    /// <summary>A BUTN or APFM record: no bitmaps, caption, icon or label.</summary>
    private static byte[] Control(string tag, int id, int width, int height)
    {
        var record = new byte[110];
        Encoding.Latin1.GetBytes(tag, record);
        Write32(record, 8, id);
        Write16(record, 40, width);
        Write16(record, 42, height);
        return record;
    }

    /// <summary>An EBOX record whose inclusive bounds are the box at 0,0; its text area is derived.
    /// It takes typing, as the game's edit boxes do (the selectable flag in the word at 150).</summary>
    private static byte[] EditBox(int id, int width, int height)
    {
        var record = new byte[152];
        Encoding.Latin1.GetBytes("EBOX", record);
        Write32(record, 8, id);
        foreach (var (at, value) in new[] { (16, 8), (18, 8), (20, 8), (22, 64), (34, width - 1), (36, height - 1),
            (150, DarkSun.Core.Frontend.GuiEbox.SelectableFlag) })
            Write16(record, at, value);
        return record;
    }

    private static void Write16(Span<byte> bytes, int at, int value) =>
        BinaryPrimitives.WriteInt16LittleEndian(bytes[at..], (short)value);

    private static void Write32(Span<byte> bytes, int at, int value) =>
        BinaryPrimitives.WriteInt32LittleEndian(bytes[at..], value);
}
