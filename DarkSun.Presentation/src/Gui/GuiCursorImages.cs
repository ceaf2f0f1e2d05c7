/*
 * Looks up cursor sprites by resource id, trying the game resources first. Only non-icon requests
 * that the resources miss fall back to the window's loaded object archives, searched in order for
 * a "BMP " chunk with that id.
 */
namespace DarkSun.Presentation.Gui;

using System.Linq;
using DarkSun.Core.Frontend;

/// <summary>The cursor sprites, the window's own pictures in it tried before the inventory pictures.</summary>
internal sealed class GuiCursorImages : ICursorImages<GuiBitmap>
{
    private const string BitmapTag = "BMP ";

    private GuiGameResources resources;
    private System.Func<System.Collections.Generic.IReadOnlyList<DarkSun.Content.Gff.GffArchive>> objects;

    /// <summary>Makes the images over the resources and the window's loaded object archives.</summary>
    public GuiCursorImages(GuiGameResources resources,
        System.Func<System.Collections.Generic.IReadOnlyList<DarkSun.Content.Gff.GffArchive>> objects)
    {
        this.resources = resources;
        this.objects = objects;
    }

    /// <inheritdoc />
    public long? Size(bool icon, int resource)
    {
        // Icon requests never fall back; a non-icon miss searches the object archives.
        long? size = resources.Size(icon, resource);
        if (size.HasValue || icon)
        {
            return size;
        }
        // The first archive holding a matching chunk gives its length; with no match the result is
        // null.
        return Objects().Select(a =>
        {
            DarkSun.Content.Gff.GffChunk chunk = default;
            return a.TryFind(DarkSun.Content.Gff.GffTag.Parse(BitmapTag), resource, out chunk)
                ? (long?)chunk.Length
                : null;
        }).FirstOrDefault(s => s.HasValue);
    }

    /// <inheritdoc />
    public GuiBitmap? Read(bool icon, int resource)
    {
        GuiBitmap? bitmap = resources.Read(icon, resource);
        if (bitmap != null || icon)
        {
            return bitmap;
        }
        // The first chunk found is wrapped in a GuiBitmap; null when no archive has one.
        return Objects().Select(a => a.ReadChunk(DarkSun.Content.Gff.GffTag.Parse(BitmapTag), resource))
            .Where(b => b != null).Select(b => new GuiBitmap(b!)).FirstOrDefault();
    }

    /// <summary>
    /// A null archive list is treated as empty.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<DarkSun.Content.Gff.GffArchive> Objects()
        => objects() ?? System.Array.Empty<DarkSun.Content.Gff.GffArchive>();
}
