/*
 * Serves GUI load requests from one GFF archive: raw chunks by tag and id, GuiBitmap wrappers,
 * control and window templates decoded by GuiResourceRecords, and cursor image sizes. The font
 * image is read at construction, so an archive without FONT/100 throws before any other call can
 * be made. Prepare recolours a loaded bitmap using RecolourTable and the flags delegate, so the
 * table must be set before bitmaps are prepared.
 */
using DarkSun.Content;
using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui;

/// <summary>The GUI toolkit's Load-phase adapter.</summary>
public sealed class GuiGameResources : IGuiResources, IGuiWindowResources, IWindowTemplates, ICursorImages<GuiBitmap>
{
    private const string BitmapTag = "BMP ";
    private readonly GffArchive _archive;
    private readonly Func<int> _guiFlags;

    /// <summary>The system font image (FONT/100).</summary>
    public byte[] FontImage { get; }

    /// <summary>The recolour table that <see cref="Prepare"/> applies, if any.</summary>
    public byte[]? RecolourTable { get; set; }

    public GuiGameResources(GffArchive archive, Func<int>? guiFlags = null)
    {
        _archive = archive ?? throw new ArgumentNullException(nameof(archive));
        // Without a delegate the flags always read as 0, so Prepare never recolours.
        _guiFlags = guiFlags ?? (() => 0);

        FontImage =
            archive.ReadChunk(Font.FontType, 100)
            ?? throw new InvalidDataException("RESOURCE.GFF has no FONT/100.");
    }

    public static GuiGameResources Open(string gameFolder, Func<int>? guiFlags = null)
        => new(
            GameFiles.Open(gameFolder, "RESOURCE.GFF"),
            guiFlags);

    /// <summary>The raw archive.</summary>
    public GffArchive Archive => _archive;

    // ── IGuiResources ─────────────────────────────────────────────────────
    public byte[]? Chunk(string tag, int id) =>
        _archive.ReadChunk(GffTag.Parse(tag), id);

    // ── IGuiWindowResources ───────────────────────────────────────────────
    public object? LoadBitmap(string tag, uint id) => LoadGuiBitmap(tag, id);

    /// <summary>
    /// Tags other than BMP and ICON give null without touching the archive, because the tag test
    /// short-circuits; a missing chunk also gives null.
    /// </summary>
    public GuiBitmap? LoadGuiBitmap(string tag, uint id) =>
        (tag is BitmapTag or "ICON")
        && Chunk(tag, (int)id) is { } resource
            ? new GuiBitmap(resource) : null;

    public Core.Frontend.GuiMenu? LoadMenu(uint id) => null;

    public int Prepare(object? bitmap)
    {
        // Returns -1 for anything that is not a GuiBitmap, 0 when no table is set or flag value 8
        // is clear, and otherwise the pixel count reported by the recolour pass.
        if (bitmap is not GuiBitmap gui) return -1;
        if (RecolourTable is not { } table
            || (_guiFlags() & 8) == 0) return 0;
        // The flags delegate is read again here, and the whole current flag value, not just the
        // tested bit, is passed on.
        int pixels = GuiBitmapRecolor.Apply(gui.Resource, _guiFlags(), table);
        gui.Recoloured();
        return pixels;
    }

    // ── IWindowTemplates ──────────────────────────────────────────────────
    public object? Read(string tag, uint id)
    {
        // The chunk is read before the tag is checked, so an unknown tag still does a lookup and
        // then yields null.
        if (Chunk(tag, (int)id) is not { } resource) return null;
        return tag switch
        {
            "BUTN" or "APFM" => GuiResourceRecords.Control(resource),
            "EBOX" => GuiResourceRecords.Ebox(resource),
            "ACCL" => GuiResourceRecords.Accelerators(resource),
            _ => null,
        };
    }

    public Core.Frontend.GuiOpenWindow? Read(int id)
    {
        if (Chunk("WIND", (ushort)id) is not { } resource) return null;
        return GuiResourceRecords.Window(resource);
    }

    // ── ICursorImages<GuiBitmap> ──────────────────────────────────────────
    public long? Size(bool icon, int resource) =>
        _archive.TryFind(GffTag.Parse(icon ? "ICON" : BitmapTag), resource, out var chunk)
            ? chunk.Length : null;

    public GuiBitmap? Read(bool icon, int resource) =>
        LoadGuiBitmap(icon ? "ICON" : BitmapTag, (uint)resource);
}
