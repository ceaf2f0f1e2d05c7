using System.IO;
using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Content.World;
using DarkSun.Core.World;

namespace DarkSun.Presentation;

/// <summary>
/// Draws the game world from its visible records: the tiles, then the wall cells row by
/// row, with the objects and actors drawn in between them.
/// </summary>
public sealed class WorldRenderer
{
    /// <summary>The game world's window size, in native pixels.</summary>
    public const int ViewWidth = 320, ViewHeight = 200;
    /// <summary>
    /// CellSize must stay 16, because the code also divides by it with &gt;&gt; 4. ExtraCells
    /// visits cells past the view's right and bottom edges, since a wall stands up from its row's
    /// bottom edge and can reach into the view from a lower cell.
    /// </summary>
    private const int CellSize = 16, ExtraCells = 4;
    /// <summary>
    /// These are bits of VisibleRecord.Flags and of byte 0 of a 32-byte actor record, and that
    /// record's offsets. StaticActor writes the same layout.
    /// </summary>
    private const byte RecordHidden = 0x10, RecordMirrored = 0x80, RecordPositioned = 0x20;
    private const byte ActorHidden = 0x80, ActorAlternateBitmap = 0x04;
    private const int ActorFlagsOffset = 0, ActorXOffset = 3, ActorYOffset = 5,
        ActorAnchorXOffset = 7, ActorAnchorYOffset = 8, ActorBitmapIdOffset = 24, ActorFrameOffset = 17;
    private readonly IWorldArt _art;
    /// <summary>
    /// A 128-by-98 grid of tile ids, indexed as row * 128 + column. When null, no tiles are drawn.
    /// </summary>
    private readonly byte[]? _tiles;

    /// <summary>A world already loaded, cached by the caller.</summary>
    public WorldRenderer(IWorldArt art, byte[]? tiles, Palette palette)
    {
        _art = art ?? throw new ArgumentNullException(nameof(art));
        _tiles = tiles;
        Palette = palette ?? throw new ArgumentNullException(nameof(palette));
    }

    /// <summary>The active region's world: its map's tiles, its palette (or the kept one) and its art
    /// from the shared archive and the bitmap archives, in the order given.</summary>
    public WorldRenderer(GffArchive region, GffArchive shared, Palette? kept, IReadOnlyList<GffArchive> bitmaps)
        : this(Open(region, shared, kept, [.. bitmaps], out byte[]? tiles, out Palette palette), tiles, palette)
    {
    }

    /// <summary>The palette the region is drawn with.</summary>
    public Palette Palette { get; }
    /// <summary>The offset an actor is drawn at on top of its position, by actor index.</summary>
    public Func<int, (int DeltaX, int DeltaY)>? ActorOffset { get; set; }

    /// <summary>
    /// Opens the active region: the tiles of its map, its palette from the shared archive —
    /// or the kept one when the shared archive has none — and its art.
    /// </summary>
    private static IWorldArt Open(GffArchive region, GffArchive shared, Palette? kept,
        GffArchive[] bitmaps, out byte[]? tiles, out Palette palette)
    {
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(shared);
        RegionMap map = RegionMap.Read(region);
        tiles = map.Tiles;
        byte[]? paletteChunk = shared.ReadChunk(Palette.PaletteType, map.Id);
        // Throws InvalidDataException when the shared archive has no palette for the region and
        // none is kept.
        palette = paletteChunk is not null ? Palette.Read(paletteChunk)
            : kept ?? throw new InvalidDataException($"GPLDATA.GFF has no palette for region {map.Id}.");
        return new GameArt(region, shared, map.Id, bitmaps);
    }

    public void Draw(IndexedCanvas target, GameWorld world, int viewX, int viewY)
    {
        ArgumentNullException.ThrowIfNull(world);
        Draw(target, world.Resolver.Visible, world.Actors, world.Map, viewX, viewY);
    }

    /// <summary>Draws the world the visible objects and the actors describe — the record sequence,
    /// the wall table and the actor table, without the engine which owns them.</summary>
    public void Draw(IndexedCanvas target, VisibleObjects visible, ActorTable actors,
        RegionGrid? map, int viewX, int viewY) => Compose(target, null, visible, actors, map, viewX, viewY);

    /// <summary>The sprite an actor stands in at a frame.</summary>
    public IndexedImage? Sprite(ActorTable actors, int actor, int frame)
    {
        ArgumentNullException.ThrowIfNull(actors);
        return SpriteOf(actors.RecordBytes(actor), frame);
    }

    /// <summary>The actor drawn topmost at a screen position.</summary>
    /// <remarks>null over the tiles, the walls and the objects, and where nothing is drawn.</remarks>
    public int? ObjectAt(GameWorld world, int viewX, int viewY, int screenX, int screenY)
    {
        ArgumentNullException.ThrowIfNull(world);
        return ObjectAt(world.Resolver.Visible, world.Actors, world.Map, viewX, viewY, screenX, screenY);
    }

    /// <summary>The actor drawn topmost at a screen position, from the visible records,
    /// the actor table and the wall table.</summary>
    public int? ObjectAt(VisibleObjects visible, ActorTable actors, RegionGrid? map,
        int viewX, int viewY, int screenX, int screenY)
    {
        if ((uint)screenX >= ViewWidth || (uint)screenY >= ViewHeight)
        {
            return null;
        }

        // The whole view is composed again on a scratch canvas. Owners start at -1 because 0 is an
        // actor index.
        IndexedCanvas canvas = new(ViewWidth, ViewHeight);
        int[] owners = new int[canvas.Pixels.Length];
        Array.Fill(owners, -1);
        Compose(canvas, owners, visible, actors, map, viewX, viewY);
        // Later draws overwrite owners, so the pixel holds the topmost actor.
        return owners[screenY * canvas.Width + screenX] is >= 0 and var owner ? owner : null;
    }

    /// <summary>What the view window holds: the tiles, then the wall cells and the records.</summary>
    /// <remarks>owners, when not null, is the actor each pixel belongs to (-1 for the rest);
    /// where two sprites overlap, the later one's covered pixels are taken.</remarks>
    private void Compose(IndexedCanvas target, int[]? owners, VisibleObjects visible,
        ActorTable actors, RegionGrid? map, int viewX, int viewY)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(visible);
        ArgumentNullException.ThrowIfNull(actors);
        DrawTiles(target, viewX, viewY);
        DrawScene(new Surface(target, owners), visible, actors, map, viewX, viewY);
    }

    /// <summary>The tiles under the view, row by row, each cell across.</summary>
    private void DrawTiles(IndexedCanvas target, int viewX, int viewY)
    {
        if (_tiles is null)
        {
            return;
        }

        // The shift floors. With viewY 40 and a 200-pixel view, rows 2 through 14 are drawn (14 *
        // 16 = 224 < 240).
        for (int row = viewY >> 4; row * CellSize < viewY + target.Height; row++)
        {
            for (int column = viewX >> 4; column * CellSize < viewX + target.Width; column++)
            {
                // The unsigned compare also skips negative cells.
                if ((uint)column < 128 && (uint)row < 98
                    && _art.Tile(_tiles[(row * 128) + column]) is { } tile)
                {
                    target.Draw(tile, (column * CellSize) - viewX, (row * CellSize) - viewY, false);
                }
            }
        }
    }

    /// <summary>
    /// The wall cells, row by row from the top of the view, and the records between them:
    /// each record inside the view's span of x is drawn once the cells above its row are;
    /// then the rest of the cells, through the last row.
    /// </summary>
    private void DrawScene(Surface surface, VisibleObjects visible, ActorTable actors, RegionGrid? map, int viewX, int viewY)
    {
        int right = surface.Canvas.Width - 1, bottom = surface.Canvas.Height - 1;
        // Only the low 16 bits of viewX and viewY count. With viewX 40 on a 320-pixel canvas,
        // columns run from 2 through min(19 + 2 + 4, 127) = 25, inclusive.
        int firstColumn = (ushort)viewX / CellSize;
        int afterColumn = Math.Min((right >> 4) + firstColumn + ExtraCells, 127);
        int firstRow = (ushort)viewY / CellSize;
        int lastRow = Math.Min((bottom >> 4) + firstRow + ExtraCells, 97);
        int column = firstColumn, row = firstRow;
        int recordRow = 0, throughColumn = 0;

        (int from, int to, int fromX, int toX) = visible.InView(
            viewX, viewY, right + viewX, bottom + viewY);
        int at = from;
        for (; ; )
        {
            int nextRow = 0;
            for (; at < to; at++)
            {
                VisibleRecord record = visible.Get(at);
                // Records whose x lies outside the span from InView are skipped and never drawn.
                if ((short)record.X >= fromX && (short)record.X < toX)
                {
                    nextRow = record.Y >> 4;
                    break;
                }
            }

            if (at >= to)
            {
                break;
            }

            // Walls of the rows above the record's row are drawn first, so they lie under the
            // record and later rows lie over it.
            if (nextRow > row)
            {
                recordRow = nextRow;
                if (afterColumn > column)
                {
                    throughColumn = afterColumn;
                    DrawWalls();
                }
            }

            DrawRecord(surface, visible.Get(at), actors, viewX, viewY);
            // After the last record, recordRow moves past lastRow so no record row holds the
            // remaining walls back.
            if (++at >= to)
            {
                recordRow = lastRow + 1;
                break;
            }
        }

        // The rest of the cells, the records having all been drawn.
        for (; ; )
        {
            if (column > afterColumn)
            {
                if (row >= lastRow)
                {
                    return;
                }

                row++;
                column = firstColumn;
            }
            else if (row > lastRow)
            {
                return;
            }

            DrawWalls();
            if (lastRow < row)
            {
                return;
            }

            // With recordRow at lastRow, DrawWalls returns after each cell of the last row, so
            // this loop walks that row cell by cell.
            recordRow = lastRow;
        }

        // Draws cells forward from (column, row), wrapping past afterColumn. It stops past
        // lastRow, past throughColumn, or in a row at or below recordRow, after one cell of that
        // row when it wrapped into it.
        void DrawWalls()
        {
            for (; ; )
            {
                DrawWallCell(surface, map, column, row, viewX, viewY);
                if (++column > afterColumn)
                {
                    column = firstColumn;
                    if (++row > lastRow)
                    {
                        return;
                    }

                    if (row >= recordRow)
                    {
                        continue;
                    }
                }
                else if (row >= recordRow)
                {
                    return;
                }

                if (column > throughColumn)
                {
                    return;
                }
            }
        }
    }

    /// <remarks>A cell is drawn centred across its column and standing on its row's bottom edge.</remarks>
    private void DrawWallCell(Surface surface, RegionGrid? map, int col, int row, int viewX, int viewY)
    {
        // Wall index 0 draws nothing, and neither does a row past 97.
        if ((uint)row >= 98
            || map is null || map.Wall(col, row) is 0
            || _art.Wall(map.Wall(col, row)) is not { } wall)
        {
            return;
        }

        // Width and height are taken modulo 256. A 24-wide, 40-high wall at column 3, row 2 goes
        // at left 44 and top 8, less the view. Owner -1 means walls are never picked.
        int left = (col * CellSize) + (CellSize / 2) - (byte)(wall.Width >> 1) - viewX;
        int top = ((row + 1) * CellSize) - (byte)wall.Height - viewY;
        surface.Draw(wall, left, top, false, -1);
    }

    /// <summary>
    /// One record of the visible list: a hidden record or actor isn't drawn, a record
    /// flagged positioned is drawn at its own (x, y) less the actor's anchor and its z,
    /// and the rest of them at the actor's position, moved by <see cref="ActorOffset"/>.
    /// </summary>
    private void DrawRecord(Surface surface, VisibleRecord record, ActorTable actors, int viewX, int viewY)
    {
        // Owner is an actor index when 0 or more and a negated definition id when negative. Owners
        // of 320 and above are not drawn.
        if ((record.Flags & RecordHidden) != 0 || record.Owner >= 320)
        {
            return;
        }

        ReadOnlySpan<byte> bytes;
        if (record.Owner >= 0)
        {
            bytes = actors.RecordBytes(record.Owner);
        }
        else if (_art.Definition(-record.Owner) is { } definition)
        {
            // An object without an actor: one built from its definition.
            bytes = StaticActor(definition, record);
        }
        else
        {
            return;
        }

        if ((bytes[ActorFlagsOffset] & ActorHidden) != 0)
        {
            return;
        }

        int drawX, drawY;
        if ((record.Flags & RecordPositioned) != 0)
        {
            drawX = record.X - bytes[ActorAnchorXOffset] - viewX;
            drawY = record.Y - bytes[ActorAnchorYOffset] - (byte)record.Z - viewY;
        }
        else
        {
            drawX = (short)(bytes[ActorXOffset] | (bytes[ActorXOffset + 1] << 8)) - viewX;
            drawY = (short)(bytes[ActorYOffset] | (bytes[ActorYOffset + 1] << 8)) - viewY;
            // Only actors from the table are moved, not objects built from a definition.
            if (ActorOffset is { } offset && record.Owner >= 0)
            {
                (int deltaX, int deltaY) = offset(record.Owner);
                drawX += deltaX;
                drawY += deltaY;
            }
        }

        IndexedImage? sprite = SpriteOf(bytes, bytes[ActorFrameOffset]);
        if (sprite is not null)
        {
            // Objects without an actor claim no pixels, so ObjectAt finds only actors.
            surface.Draw(sprite, drawX, drawY, (record.Flags & RecordMirrored) != 0,
                record.Owner < 0 ? -1 : record.Owner);
        }
    }

    private IndexedImage? SpriteOf(ReadOnlySpan<byte> actor, int frame)
    {
        // The alternate-bitmap flag selects the next id: bitmap 300 with 0x04 set draws bitmap
        // 301.
        int bitmapId = (ushort)(actor[ActorBitmapIdOffset] | (actor[ActorBitmapIdOffset + 1] << 8))
            + ((actor[ActorFlagsOffset] & ActorAlternateBitmap) != 0 ? 1 : 0);
        return _art.Sprite(bitmapId, frame);
    }

    /// <summary>
    /// The 32-byte actor an object without an actor is drawn from: the definition's flags,
    /// bitmap and anchor, and the record's position less the anchor and the definition's z.
    /// </summary>
    private static byte[] StaticActor(ObjectDefinition definition, VisibleRecord record)
    {
        // The frame byte stays 0, so such objects draw frame 0. A definition whose flags set 0x80
        // is hidden.
        byte[] bytes = new byte[32];
        bytes[ActorFlagsOffset] = definition.Flags;
        BitConverter.TryWriteBytes(bytes.AsSpan(ActorBitmapIdOffset), definition.BitmapId);
        BitConverter.TryWriteBytes(bytes.AsSpan(ActorXOffset), (short)(record.X - definition.XOffset));
        BitConverter.TryWriteBytes(bytes.AsSpan(ActorYOffset), (short)(record.Y - definition.YOffset - definition.Z));
        bytes[ActorAnchorXOffset] = definition.XOffset;
        bytes[ActorAnchorYOffset] = definition.YOffset;
        return bytes;
    }

    /// <summary>A draw target and the record of which actor each of its pixels belongs to.</summary>
    private sealed class Surface(IndexedCanvas canvas, int[]? owners)
    {
        public IndexedCanvas Canvas { get; } = canvas;

        public void Draw(IndexedImage image, int left, int top, bool mirrored, int owner)
        {
            Canvas.Draw(image, left, top, mirrored);
            if (owners is null || owner < 0)
            {
                return;
            }

            // The bounds clip to the canvas, and only covered pixels take the owner. When
            // mirrored, x 0 of a 10-wide image reads column 9.
            for (int destY = Math.Max(0, top); destY < Math.Min(Canvas.Height, top + image.Height); destY++)
            {
                for (int destX = Math.Max(0, left); destX < Math.Min(Canvas.Width, left + image.Width); destX++)
                {
                    int imageX = destX - left;
                    int sourceX = mirrored ? image.Width - 1 - imageX : imageX;
                    if (image.Covered[((destY - top) * image.Width) + sourceX])
                    {
                        owners[(destY * Canvas.Width) + destX] = owner;
                    }
                }
            }
        }
    }
}
