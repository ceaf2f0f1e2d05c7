/*
 * Wraps a resource archive and a data archive and builds GUI bitmaps from them on request,
 * returning null when the wanted chunk is absent.
 */
using System;
using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;

namespace DarkSun.Presentation;

/// <summary>
/// Reads the text window's portrait art from the resource and data archives.
/// </summary>
public sealed class TextWindowArt
{
    /// <summary>
    /// Chunk number of the empty portrait bitmap in the resource archive.
    /// </summary>
    private const int EmptyPortraitId = 12000;

    private readonly GffArchive _resource;
    private readonly GffArchive _gplData;

    /// <summary>
    /// Private, so instances come only from Load, which rejects null archives.
    /// </summary>
    private TextWindowArt(GffArchive resource, GffArchive gplData)
    {
        _resource = resource;
        _gplData = gplData;
    }

    public static TextWindowArt Load(GffArchive resource, GffArchive gplData)
    {
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(gplData);
        return new TextWindowArt(resource, gplData);
    }

    /// <summary>The empty portrait, bitmap chunk 12000 of the resource archive.</summary>
    public Gui.GuiBitmap? EmptyPortrait
    {
        get
        {
            var bytes = _resource.ReadChunk(Bitmap.BitmapType, EmptyPortraitId);
            return bytes is null ? null : new Gui.GuiBitmap(bytes);
        }
    }

    /// <summary>
    /// Each call reads the numbered portrait chunk from the data archive and builds a new
    /// GuiBitmap.
    /// </summary>
    public Gui.GuiBitmap? Portrait(int number)
    {
        var bytes = _gplData.ReadChunk(Bitmap.PortraitType, number);
        return bytes is null ? null : new Gui.GuiBitmap(bytes);
    }
}
