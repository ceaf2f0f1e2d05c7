/*
 * Decodes fixed-layout little-endian GUI records from raw chunk bytes into the Core.Frontend
 * types. Word reads unsigned 16 bits and Dword reads signed 32 bits; callers cast to short where a
 * field is a signed coordinate. Each reader checks the length it needs first and returns null
 * instead of throwing on a short record. Window reuses the control field offsets, shifted by its
 * body base, to build the window's own control record.
 */
using System.Buffers.Binary;
using System.Text;
using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui;

/// <summary>Readers for the BUTN/APFM, EBOX, ACCL and WIND resource records.</summary>
public static class GuiResourceRecords
{
    /// <summary>
    /// Byte offsets of control fields within a BUTN or APFM record; Window adds its body base of
    /// 150 to the same offsets.
    /// </summary>
    private const int Flags = 12;
    private const int DrawFlags = 14;
    private const int Width = 40;
    private const int Height = 42;
    private const int BitmapId = 44;
    private const int SecondBitmapId = 52;
    private const int Caption = 60;
    private const int Status = 88;
    private const int UserData = 98;     // APFM only
    private const int IconId = 100;
    private const int HoverId = 102;
    private const int DragX = 104;
    private const int DragY = 106;
    private const int Hotkey = 108;
    private const int Label = 109;

    public static GuiControlRecord? Control(ReadOnlySpan<byte> resource)
    {
        // 109 bytes cover every fixed field up to the hotkey byte at 108; the label from 109 on is
        // optional and is read separately.
        if (resource.Length < Label) return null;
        string tag = Tag(resource, 0);
        // The tag at offset 0 selects the extra fields: user data, hover and drag only for APFM,
        // label and icon only for BUTN. Position is always 0,0.
        bool button = tag == "BUTN", applet = tag == "APFM";
        int id = Dword(resource, 8);
        int left = 0, top = 0;
        int width = Word(resource, Width), height = Word(resource, Height);
        ushort control = (ushort)Word(resource, Flags);
        ushort status = (ushort)Word(resource, Status);
        int user = applet ? Dword(resource, UserData) : 0;
        ushort draw = (ushort)Word(resource, DrawFlags);
        // Caption is a 24-byte field cut at the first zero byte, or kept whole if it has none.
        string caption = Text(resource.Slice(Caption, 24));
        byte hotkey = resource[Hotkey];
        int surface = Dword(resource, BitmapId);
        int second = Dword(resource, SecondBitmapId);
        int hover = applet ? Word(resource, HoverId) : 0;
        string label = button ? ButtonLabel(resource) : "";
        uint icon = button ? (uint)Dword(resource, IconId) : 0;
        int dragX = applet ? (short)Word(resource, DragX) : 0;
        int dragY = applet ? (short)Word(resource, DragY) : 0;
        return new GuiControlRecord(
            tag, id, left, top, width, height, control, status, (uint)user, null,
            draw, caption, hotkey, (uint)surface, null, (uint)second, null,
            default, hover, false, label, icon, null, 0, 0, 0, 0,
            dragX, dragY, null);
    }

    public static GuiEboxResource? Ebox(ReadOnlySpan<byte> resource)
    {
        // 152 bytes reach the flags word at 150, the last field read.
        if (resource.Length < 152) return null;
        short left = (short)Word(resource, 30), top = (short)Word(resource, 32);
        short right = (short)Word(resource, 34), bottom = (short)Word(resource, 36);
        // Size comes from inclusive edges: left 10 and right 19 give a width of 10.
        var control = new GuiControlRecord(
            "EBOX", Dword(resource, 8), left, top,
            right - left + 1, bottom - top + 1,
            (ushort)Word(resource, 26), 0, 0, null, (ushort)Word(resource, 28),
            "", 0, (uint)Dword(resource, 58), null, (uint)Dword(resource, 66), null,
            default, 0, false, "", 0, null, 0, 0, 0, 0, 0, 0, null);
        var ebox = new GuiEbox
        {
            LineCapacity = Word(resource, 16), RecordCapacity = Word(resource, 18),
            PointCapacity = Word(resource, 20), TextSize = Word(resource, 22),
            Bounds = Rectangle(resource, 122), TextArea = Rectangle(resource, 130),
            Flags = (ushort)Word(resource, 150), EnterCommand = (ushort)Word(resource, 24),
            ControlId = control.Id,
        };
        return new GuiEboxResource(ebox, control);
    }

    public static GuiAcceleratorTable? Accelerators(ReadOnlySpan<byte> resource)
    {
        if (resource.Length < 14) return null;
        // Entries are 5 bytes each from offset 14, and the first byte of each is not read. Two
        // entries need 14 + 10 = 24 bytes, or the result is null.
        int count = Word(resource, 12);
        if (14 + count * 5 > resource.Length) return null;
        var entries = new GuiAccelerator[count];
        for (int i = 0; i < count; i++)
        {
            int at = 14 + i * 5;
            entries[i] = new GuiAccelerator((ushort)Word(resource, at + 1), (short)Word(resource, at + 3));
        }
        return new GuiAcceleratorTable(entries);
    }

    public static GuiOpenWindow? Window(ReadOnlySpan<byte> resource)
    {
        // Title length byte at 242, entry count at 243, title text from 261, then 30-byte entries
        // straight after the title. Title length 5 and 2 entries put the entries at 266 and need
        // 326 bytes.
        const int flags = 158, body = 150, nameLength = 242, count = 243, name = 261, entrySize = 30;
        if (resource.Length < name) return null;
        byte textLength = resource[nameLength], entries = resource[count];
        int entryOffset = name + textLength;
        if (entryOffset + entries * entrySize > resource.Length) return null;
        // The window starts with an empty control list; only Entries is filled below, with the
        // tag, id, edges and flags of each entry.
        var window = new GuiOpenWindow(new GuiControls(Array.Empty<GuiControlRecord>())) { Id = (uint)Dword(resource, 8), Flags = (ushort)Word(resource, flags), Title = Encoding.Latin1.GetString(resource.Slice(name, textLength)) };
        // The body header starts at 150, so width is read at 190, height at 192 and control flags
        // at 162.
        window.Body = new GuiControlRecord(
            "WIND", Dword(resource, 8), 0, 0,
            Word(resource, body + Width), Word(resource, body + Height), (ushort)Word(resource, body + Flags), 0, 0, null,
            (ushort)Word(resource, body + DrawFlags), "", 0, (uint)Dword(resource, body + BitmapId), null, (uint)Dword(resource, body + SecondBitmapId), null,
            default, 0, false, "", 0, null, 0, 0, 0, 0, 0, 0, null);
        for (int i = 0; i < entries; i++)
        {
            int at = entryOffset + i * entrySize;
            window.Entries.Add(new GuiWindowEntry(Tag(resource, at + 4), (uint)Dword(resource, at + 8))
            {
                Left = (short)Word(resource, at + 12),
                Top = (short)Word(resource, at + 14),
                Right = (short)Word(resource, at + 16),
                Bottom = (short)Word(resource, at + 18),
                Flags = (ushort)Word(resource, at + 28),
            });
        }
        return window;
    }

    /// <summary>
    /// Reads four consecutive signed 16-bit values from the given offset and passes them in that
    /// order.
    /// </summary>
    private static GuiRectangle Rectangle(ReadOnlySpan<byte> resource, int at) =>
        new((short)Word(resource, at), (short)Word(resource, at + 2), (short)Word(resource, at + 4), (short)Word(resource, at + 6));
    private static string Tag(ReadOnlySpan<byte> resource, int at) =>
        Encoding.Latin1.GetString(resource.Slice(at, 4));
    private static int Word(ReadOnlySpan<byte> resource, int at) =>
        BinaryPrimitives.ReadUInt16LittleEndian(resource[at..]);
    private static int Dword(ReadOnlySpan<byte> resource, int at) =>
        BinaryPrimitives.ReadInt32LittleEndian(resource[at..]);

    private static string Text(ReadOnlySpan<byte> bytes)
    {
        int end = bytes.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? bytes : bytes[..end]);
    }

    private static string ButtonLabel(ReadOnlySpan<byte> resource)
    {
        if (resource.Length <= Label) return "";
        // The length byte at 109 is capped by the bytes that follow it, so an overstated length
        // gives a shorter label instead of an exception. A record exactly 109 bytes long gives an
        // empty label.
        int length = Math.Min(resource[Label], resource.Length - Label - 1);
        return Encoding.Latin1.GetString(resource.Slice(Label + 1, length));
    }
}
