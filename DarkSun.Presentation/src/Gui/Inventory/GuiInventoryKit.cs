using System.Runtime.CompilerServices;
using DarkSun.Content.Gff;
using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>
/// The window kit every inventory presentation shares: the GUI stack, the interface colours, the shared
/// drawn bitmaps, the handle table, the executable's inventory data, the bar surfaces and the popup
/// model's Gui host. The per-window pieces (the canvases) are built over it, one window apiece.
/// </summary>
public sealed class GuiInventoryKit
{
    private readonly GuiStackOptions _options;
    private PreloadedPieceBitmaps? _table;
    private PieceBitmaps? _pieces;

    internal GuiInventoryKit(GuiStack stack, GuiStackOptions options)
    {
        Stack = stack;
        _options = options;
        Parts = options.Parts;
        // A null archive list becomes empty, so picture lookups then use the resource store alone.
        Objects = options.Objects ?? [];
        // Objects and Parts are assigned first because the resolvers read them back through this
        // kit.
        Resources = new GuiPieceResources(this);
        Bars = new GuiBarSurfaces(this);
        stack.Manager.NotificationHandlers = Handles.Resolve;   // the control-data callbacks, for every window
    }

    /// <summary>The GUI stack this kit drives.</summary>
    public GuiStack Stack { get; }

    /// <summary>The interface colour registers.</summary>
    public InterfaceColours Colours { get; } = new();

    /// <summary>The shared window surface.</summary>
    public short Page => Stack.Cursor.Page;

    /// <summary>The inventory pictures' resolver.</summary>
    public GuiPieceResources Resources { get; }

    /// <summary>The executable's inventory data.</summary>
    public PartsData? Parts { get; private set; }

    /// <summary>The object archives the pictures fall back to.</summary>
    public IReadOnlyList<GffArchive> Objects { get; private set; }

    /// <summary>
    /// Hands the kit the executable's data for the session; it replaces the data and drops the cached
    /// piece tables.
    /// </summary>
    public void UseGameData(PartsData parts, IReadOnlyList<GffArchive> objects)
    {
        Parts = parts ?? throw new ArgumentNullException(nameof(parts));
        Objects = objects ?? throw new ArgumentNullException(nameof(objects));
        // Dropping both caches makes the next Pieces access rebuild the table from the new parts
        // data.
        _table = null;
        _pieces = null;
    }

    /// <summary>The callback handles.</summary>
    public GuiHandleTable Handles { get; } = new();

    /// <summary>The bar surfaces.</summary>
    public GuiBarSurfaces Bars { get; }

    /// <summary>Each opened window's canvas.</summary>
    private readonly ConditionalWeakTable<GuiOpenWindow, GuiWindowCanvas> _canvases = [];
    public GuiWindowCanvas Canvas(GuiOpenWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // One canvas per window for as long as the window lives; repeated calls for the same
        // window return the same canvas.
        return _canvases.GetValue(window, key => new GuiWindowCanvas(this, key));
    }

    /// <summary>The shared drawn bitmaps.</summary>
    public PieceBitmaps Pieces => _pieces ??= new PieceBitmaps(Table());

    /// <summary>One piece's picture.</summary>
    public IPieceBitmap? LoadPiece(int index) => Pieces.Load(index);

    /// <summary>The item-description popup model's Gui host, with its callback handle registered.</summary>
    public GuiItemDetailsHost Details(GameWorld world)
    {
        GuiItemDetailsHost host = new(this, world);
        host.RegisterHandle();
        return host;
    }

    /// <summary>The string dialog host over an open window, with an optional forward handler.</summary>
    public GuiStringDialogWindow StringDialog(GuiOpenWindow window, Func<GuiMessage, int>? forward = null) =>
        new(this, window, forward);

    /// <summary>
    /// Draws one of the shared bitmaps at a position, in one of four positioning modes; a missing bitmap
    /// draws nothing.
    /// </summary>
    public void DrawPicture(int id, int mode, int x, int y)
    {
        GuiPieceBitmap? bitmap = Resources.ReadBitmap(id, firstFrameOnly: false);
        // A width of -1 for frame 0 means the bitmap has no frames.
        if (bitmap is null || bitmap.Width(0) < 0) return;

        // Mode 0 draws at the position as given; mode 1 centres horizontally, 2 vertically, 3
        // both, taking the coordinate as the span to centre in.
        short at = (short)x, top = (short)y;
        if (mode is 1 or 3) at = Centre(at, bitmap.Width(0));
        if (mode is 2 or 3) top = Centre(top, bitmap.Height(0));
        bitmap.Draw(at, top, 0);
    }

    /// <summary>
    /// Marks a pending redraw when forced, then presents the display.
    /// </summary>
    public void Refresh(bool force)
    {
        if (force) Stack.Cursor.RedrawPending = 1;
        Stack.Display.Present();
    }

    /// <summary>
    /// Built once per parts data; without parts, every use of the pictures throws.
    /// </summary>
    private PreloadedPieceBitmaps Table() =>
        _table ??= new PieceBitmapTable(Parts
            ?? throw new NotSupportedException(
                "The interface pictures need the executable's data (GuiStackOptions.Parts)."))
            .Load(Resources);

    /// <summary>
    /// Centres size within a span of at, one pixel in: at 320 and size 140 give (180 &gt;&gt; 1) +
    /// 1 = 91. The subtraction wraps as 16-bit unsigned, so size must not exceed at.
    /// </summary>
    private static short Centre(short at, int size) =>
        (short)((((ushort)(at - (ushort)size)) >> 1) + 1);
}
