using System.Buffers.Binary;
using System.Text;
using DarkSun.Content.Gff;
using DarkSun.Persistence;

namespace DarkSun.Tests;

/// <summary>The party's screens in the test game: the window templates each screen opens, framed
/// so that an open window shows, and the bitmaps they draw.</summary>
public sealed partial class TestGame
{
    /// <summary>Where the music toggle sits in the options window (16500 at 55, 42).</summary>
    public const int MusicToggleX = 55 + 8, MusicToggleY = 42 + 6;

    /// <summary>Adds the templates of the options, roster, class, picker, creation, character,
    /// item, container, quick-spell, message and menu windows, and the options' slider pictures:
    /// frame (colour of tile 3) and fill (colour of tile 4).</summary>
    public void AddScreenWindows()
    {
        foreach (var id in new[] { 3024, 17502, 10501, 17500, 17501, 3011, 3012, 3013, 11500,
            15502, 15503, 13501, 14002, 15500, 3020, 10500 })
            AddWindow(id, 100, 60);
        AddWindow(13500, 320, 200, ("APFM", 11212 + HandCell, HandX, CellY, 16, 16),
            ("APFM", 11212 + PackCell, PackX, CellY, 16, 16),
            ("APFM", 11212 + ShopCell, ShopX, CellY, 16, 16));
        AddWindow(16500, 200, 90, ("BUTN", 16300, 4, 4, 8, 4));
        AddResources(("BMP ", 20106, TileImage(Colour(3))), ("BMP ", 20107, TileImage(Colour(4))));
        Framed();
    }

    /// <summary>The inventory's first hand cell and a stored (pack) cell, and where their controls sit in
    /// the inventory window (13500 at 0, 0).</summary>
    public const int HandCell = 7, PackCell = 18, HandX = 40, PackX = 80, CellY = 60;

    /// <summary>The shop's first cell (the secondary owner's panel) and where its control sits.</summary>
    public const int ShopCell = 30, ShopX = 200;

    /// <summary>The shopkeeper: handle 5, combatant record 1; its goods are handle 330.</summary>
    public const int Shopkeeper = 5, GoodsHandle = 330;

    /// <summary>
    /// Gives the shopkeeper (combatant 1, trading: word 6 set) two goods of <paramref name="price"/>
    /// each, items 3 and 4 of catalogue ids 1 and 2, chained from its pack link. Call after
    /// <see cref="AddPackItem"/>, whose layout it uses.
    /// </summary>
    public void AddShop(short price) => EditSave(blocks =>
    {
        blocks[SavedObjects.Catalog][3 * Shopkeeper] = 2;
        blocks[SavedObjects.Catalog][3 * Shopkeeper + 1] = 1;
        blocks[SavedObjects.Catalog][3 * GoodsHandle] = 1;
        blocks[SavedObjects.Catalog][3 * GoodsHandle + 1] = 3;
        var keeper = blocks[SavedObjects.Combatants].AsSpan(58);
        BinaryPrimitives.WriteInt16LittleEndian(keeper[6..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(keeper[10..], GoodsHandle);
        BinaryPrimitives.WriteInt16LittleEndian(keeper[12..], 9999);
        for (var item = 3; item <= 4; item++)
        {
            var record = blocks[SavedObjects.Items].AsSpan(21 * item);
            BinaryPrimitives.WriteInt16LittleEndian(record, (short)(item - 2));
            BinaryPrimitives.WriteInt16LittleEndian(record[6..], price);
            BinaryPrimitives.WriteInt16LittleEndian(record[8..], (short)(item == 3 ? 4 : 9999));
        }
    });

    /// <summary>The party member's item: handle 320, item record 0.</summary>
    public const int ItemHandle = 320;

    /// <summary>How many items <see cref="AddPackItem"/> chains in the pack.</summary>
    public const int PackItems = 3;

    /// <summary>
    /// Puts item 0 (handle 320) in the party member's pack at <paramref name="cell"/>, and items 1
    /// and 2, chained after it, in the cells after. The object layout keeps only the item's
    /// next-item link (field 1, word 8), slot byte (field 85, byte 17) and weight (field 6, word
    /// 14), and the combatant's weight (word 40), pack link (field 79, word 10) and worn link
    /// (field 77, word 12, empty): the edges the member's contents follow. GPLDATA.GFF gains the
    /// item names (16-byte records) and templates (18-byte records); the items are of template 0
    /// and name 0; the member's character record is marked active, of every class.
    /// </summary>
    public void AddPackItem(int cell = PackCell)
    {
        EditLayout(layout =>
        {
            // Every other field is absent (-1).
            layout.AsSpan(0, 990).Fill(0xFF);
            foreach (var (field, offset, type) in new[] { (1, 8, 22), (6, 14, 19), (85, 17, 16),
                (99 + 6, 40, 19), (99 + 77, 12, 21), (99 + 79, 10, 21) })
            {
                BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(2 * field), (short)offset);
                layout[990 + field % 99] = (byte)type;
            }
            // Edges: the item's next link; the combatant's pack and worn links (highest edge 1).
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(1099), 1);
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(1099 + 2 * 17), 79);
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(1099 + 2 * 18), 77);
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(1099 + 2 * (17 + 16)), 1);
            // Strides of the names and the templates.
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(1089 + 2 * 2), 16);
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(1089 + 2 * 4), 18);
        });
        var names = new byte[16 * 16];
        Encoding.Latin1.GetBytes("DAGGER", names);
        var templates = new byte[16 * 18];
        // Template 0's class mask (word 16): every class may use it.
        BinaryPrimitives.WriteUInt16LittleEndian(templates.AsSpan(16), 0xFFFF);
        AddChunks("GPLDATA.GFF", ("NAME", 1, names), ("IT1R", 1, templates));
        EditSave(blocks =>
        {
            blocks[SavedObjects.Catalog][3 * ItemHandle] = 1;
            BinaryPrimitives.WriteInt16LittleEndian(blocks[SavedObjects.Combatants].AsSpan(10), ItemHandle);
            BinaryPrimitives.WriteInt16LittleEndian(blocks[SavedObjects.Combatants].AsSpan(12), 9999);
            // Each item is followed by the next record (the link holds its record), in the next cell.
            for (var item = 0; item < PackItems; item++)
            {
                var record = blocks[SavedObjects.Items].AsSpan(21 * item);
                BinaryPrimitives.WriteInt16LittleEndian(record[8..], (short)(item + 1 < PackItems ? item + 1 : 9999));
                record[17] = (byte)(cell - 4 + item);
            }
            // Character word 16 set: the member is active, so its cells take items; word 18, its
            // classes, matches every template's mask.
            blocks[SavedObjects.Characters][16] = 1;
            BinaryPrimitives.WriteUInt16LittleEndian(blocks[SavedObjects.Characters].AsSpan(18), 0xFFFF);
        });
    }

    /// <summary>
    /// Lets the party member take a second class (what the class window offers): its character
    /// record at level 1 (byte 0x18) with the first class mask at 2 (byte 0x24), and prime score 17
    /// (combatant byte 0x22, where the zero-filled executable's tables point every class).
    /// </summary>
    public void ReadyForAClass() => EditSave(blocks =>
    {
        blocks[SavedObjects.Characters][0x18] = 1;
        blocks[SavedObjects.Characters][0x24] = 2;
        blocks[SavedObjects.Combatants][0x22] = 17;
    });

    /// <summary>Sets the frame flag on every window template, so each open window draws its border.</summary>
    private void Framed()
    {
        var archive = GffArchive.Parse(File.ReadAllBytes(Path.Combine(Folder, "RESOURCE.GFF")));
        var windows = archive.Chunks(GffTag.Parse("WIND")).Select(chunk =>
        {
            var bytes = archive.Read(chunk).ToArray();
            bytes[150 + 14] |= 1;
            return ("WIND", chunk.Id, bytes);
        });
        AddResources([.. windows]);
    }
}
