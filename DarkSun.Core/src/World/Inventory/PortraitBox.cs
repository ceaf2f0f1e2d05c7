namespace DarkSun.Core.World.Inventory;

/// <summary>The portrait of a combat record centred on a control (ITEM.C <c>sub_245C9</c>).</summary>
public sealed class PortraitBox
{
    /// <summary>0x1E in iconbox.c and iconbox.asm – the slot's own size, doubled for the
    /// PARTS[0] load panel.</summary>
    public const int Size = 30;

    /// <summary>ITEM.C <c>3AF2:0024h</c> – the 16-bit picture field of combat record 0.</summary>
    private const int PictureOffset = 24;

    /// <summary>Added to a record's picture to reach its bitmap index.</summary>
    private const int FirstPortrait = 0x20;

    /// <summary>A picture taller than this is top-aligned.</summary>
    private const int TallPicture = 32;

    private readonly PieceBitmaps _pieces;

    public PortraitBox(PieceBitmaps pieces)
    {
        _pieces = pieces ?? throw new ArgumentNullException(nameof(pieces));
    }

    /// <summary>The bitmap id of a combat record's picture.</summary>
    public static int PieceIndex(ReadOnlySpan<byte> combatRecord)
    {
        // The little-endian word at offset 24 plus 0x20: picture 5 is bitmap 37.
        return (ushort)(combatRecord[PictureOffset] | combatRecord[PictureOffset + 1] << 8) + FirstPortrait;
    }

    /// <summary>ITEM.C <c>sub_245C9</c>: the picture centred across the slot, top-aligned
    /// when it is taller than <see cref="TallPicture"/>, bottom-aligned when it is not, and
    /// clipped when it exceeds the slot.</summary>
    public void Draw(ReadOnlySpan<byte> combatRecord, int x, int y)
    {
        IPieceBitmap? bitmap = _pieces.Load(PieceIndex(combatRecord));
        if (bitmap == null)
            return;

        var width = (short)bitmap.Width(0);
        var height = (short)bitmap.Height(0);
        // A width of 20 at x 100 draws from 106. An odd difference rounds toward zero.
        var drawX = (short)(x + (Size - width) / 2 + 1);
        // A height of 20 at y 50 starts at 61 and ends at the slot's bottom. Heights 31 and 32 are
        // not tall, so they start above the slot and are clipped.
        var drawY = (short)((height > TallPicture) ? y + 1 : y + Size + 1 - height);
        // The clip keeps x+1..x+30 and y+1..y+30, the slot's inside.
        if (width > Size || height > Size)
        {
            bitmap.DrawClipped(drawX, drawY, 0, x + 1, y + 1, x + Size, y + Size);
            return;
        }

        bitmap.Draw(drawX, drawY, 0);
    }
}
