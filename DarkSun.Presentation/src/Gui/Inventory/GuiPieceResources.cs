using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>
/// The inventory pictures' Gui resolver: bitmaps from the stack's 'BMP ' resource store, then the object
/// archives' bitmap chunks; item bitmaps fall back to the object bitmap field (word 12) of the 16-byte
/// OJFF definition records.
/// </summary>
public sealed class GuiPieceResources(GuiInventoryKit kit) : IPieceBitmapResources
{
    private readonly GuiInventoryKit _kit = kit ?? throw new ArgumentNullException(nameof(kit));

    private const int BitmapWord = 12;
    private const int NoBitmap = -1;

    private static readonly GffTag Definition = GffTag.Parse("OJFF");

    /// <summary>The object archives in opening order (first match wins).</summary>
    private IReadOnlyList<GffArchive> Objects => _kit.Objects;

    public IPieceBitmap? Read(int resourceId, bool firstFrameOnly) => ReadBitmap(resourceId, firstFrameOnly);

    /// <summary>
    /// One picture by resource number, store first; a picture found nowhere reads as null.
    /// </summary>
    public GuiPieceBitmap? ReadBitmap(int resourceId, bool firstFrameOnly)
    {
        // The 'BMP ' store wins; the object archives are tried in order only until one has the
        // chunk.
        byte[]? data = _kit.Stack.Resources.Chunk("BMP ", resourceId);
        for (int index = 0; data is null && index < Objects.Count; index++)
            data = Objects[index].ReadChunk(Bitmap.BitmapType, resourceId);
        if (data is null) return null;

        GuiBitmap bitmap = new(data);
        // Single-frame reads cap the count at 1; a bitmap with no frames stays at 0.
        return new GuiPieceBitmap(_kit, bitmap, firstFrameOnly ? Math.Min(1, bitmap.FrameCount) : bitmap.FrameCount);
    }

    /// <summary>The item bitmap fallback: the field across the opened object archives, first opening wins.</summary>
    public int ObjectBitmap(int objectId)
    {
        foreach (GffArchive archive in Objects)
        {
            byte[]? data = archive.ReadChunk(Definition, objectId);
            // Only records of exactly 16 bytes count; any other length tries the next archive.
            if (data?.Length == 16) return data[BitmapWord] | (data[13] << 8);    // one little-endian word
        }
        // -1 when no archive has a usable record.
        return NoBitmap;
    }
}
