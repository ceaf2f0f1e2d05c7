namespace DarkSun.Core.World.Inventory;

/// <summary>The forty-six parts-resource bitmaps, indexed as the executable's own table is
/// (segment 413F <c>sub_2DEBE(Count, ...)</c>, segment 2E46).</summary>
public sealed class PieceBitmaps
{
    /// <summary>The bitmap table's length (segment 413F <c>sub_2DEBE(Count)</c>).</summary>
    public const int Count = 46;

    /// <summary>The first bitmap is the full-screen plate (sub_255B8 perform 0x17).</summary>
    public const int WindowBackground = 0;

    /// <summary>The selector's eight-frame hand bitmap (3B6A:0028, EXT.C:033F).</summary>
    public const int ScreenFrames = 8;

    /// <summary>The window frame bitmap (sub_255B8 perform 0x15).</summary>
    public const int WindowFrame = 12;
    private readonly IPieceBitmapSource _source;

    public PieceBitmaps(IPieceBitmapSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    /// <summary>The bitmap at <paramref name="index"/>, or null when it is missing from its
    /// resource or outside the table.</summary>
    public IPieceBitmap? Load(int index)
    {
        // The ushort cast also rejects negatives: -1 becomes 65535, which is not below 46.
        if ((ushort)index >= Count)
            return null;

        // The source can also return null for an index inside the table.
        IPieceBitmap? bitmap = _source.Read((ushort)index);
        return bitmap;
    }

    /// <summary>Segment 3267 <c>DrawPieceBitmap</c>.</summary>
    public void Draw(int index, int x, int y, int frame = 0) => Load(index)?.Draw(x, y, frame);

    /// <summary>Segment 3267's <c>DrawPieceBitmap2</c>.</summary>
    public void DrawCentred(int index, int x, int y, int frame)
    {
        IPieceBitmap? bitmap = Load(index);
        if (bitmap == null)
            return;

        // Halved with integer division: a bitmap 31 wide centred at x 100 starts at 85.
        var width = (short)bitmap.Width(frame);
        var height = (short)bitmap.Height(frame);
        bitmap.Draw((short)(x - width / 2), (short)(y - height / 2), frame);
    }

    /// <summary>Draws the window plate at the first bitmap (sub_255B8 perform 0x17).</summary>
    public int DrawWindowBackground(int left, int top)
    {
        // Returns 0 whether or not the bitmap exists; a missing plate draws nothing.
        Draw(WindowBackground, left, top, 0);
        return 0;
    }

    /// <summary>Draws the window frame bitmap (sub_255B8 perform 0x15).</summary>
    public int DrawWindowFrame(int left, int top)
    {
        Draw(WindowFrame, left, top, 0);
        return 0;
    }
}

/// <summary>Every index of the executable's table read once and retained (segment 2E0A).</summary>
public sealed class PreloadedPieceBitmaps : IPieceBitmapSource
{
    /// <summary>
    /// Slots that are never set stay null, and Read returns null for them.
    /// </summary>
    private readonly IPieceBitmap?[] _bitmaps = new IPieceBitmap[PieceBitmaps.Count];
    public IPieceBitmap? Read(int index) => (uint)index < (uint)_bitmaps.Length ? _bitmaps[index] : null;
    /// <summary>
    /// No bounds check here: an index outside 0–45 throws.
    /// </summary>
    internal void Set(int index, IPieceBitmap bitmap) => _bitmaps[index] = bitmap;
}

/// <summary>The executable's table of forty-six UI bitmaps: eighteen by resource id read from its
/// own data segment, fourteen from a fixed base id, then fourteen object pictures
/// (segments 4148/413F/2E46).</summary>
public sealed class PieceBitmapTable
{
    /// <summary>The first group, read from the executable's data segment
    /// (segment 413F <c>sub_2DEBE(18, 9, ...)</c>).</summary>
    public const int FirstGroup = 18;

    /// <summary>
    /// The second group's ids are consecutive from 20000: slot 18 is 20000 and slot 31 is 20013.
    /// </summary>
    public const int SecondGroup = 14;

    /// <summary>The third group (segment 413F <c>sub_2DEBE(14, 62DDh)</c>).</summary>
    public const int ThirdGroup = 14;

    /// <summary>The first group's resource-id words in the data segment.</summary>
    private const int IdWords = 0x1A5B;
    private const int SecondBase = 20000;
    private const int ObjectBase = 300;

    /// <summary>Every slot that does not point at a bitmap.</summary>
    private const int NoBitmap = -1;
    private readonly PartsData _data;

    public PieceBitmapTable(PartsData data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
    }

    /// <summary>The resource id of a slot, or <c>-1</c>.</summary>
    public int ResourceId(int index)
    {
        // Slots 0–17 read 2-byte ids: slot 5 reads the word at 0x1A5B + 10.
        if ((uint)index < FirstGroup)
            return _data.Word(IdWords + index * 2);
        // Slots 32 and up give -1 here; Load fetches slots 32–45 as object pictures instead.
        return (uint)(index - FirstGroup) < SecondGroup ? SecondBase + index - FirstGroup : NoBitmap;
    }

    /// <summary>Reads the whole table (segment 413F's <c>EnterReplay</c> reader).</summary>
    public PreloadedPieceBitmaps Load(IPieceBitmapResources resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        var loaded = new PreloadedPieceBitmaps();
        for (int i = 0; i < PieceBitmaps.Count; i++)
        {
            // The last fourteen slots, 32–45, ask ObjectBitmap for 300 to 313 (slot 32 asks for
            // 300) and are read as general resources.
            bool general = i >= PieceBitmaps.Count - ThirdGroup;
            int identity = general
                ? resources.ObjectBitmap(ObjectBase + i - FirstGroup - SecondGroup)
                : ResourceId(i);
            // A slot without an id is skipped and stays null.
            if (identity == NoBitmap)
                continue;

            // A resource that cannot be read also leaves its slot null rather than failing the
            // load.
            if (resources.Read(identity, general) is { } bitmap)
                loaded.Set(i, bitmap);
        }

        return loaded;
    }
}
