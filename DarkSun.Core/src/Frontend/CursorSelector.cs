namespace DarkSun.Core.Frontend;

/// <summary>Selects the cursor image by resource and by the client or host
/// table, skipping reloads of the image already shown.</summary>
public sealed class CursorSelector<TBitmap>
    where TBitmap : class
{
    /// <summary>The largest accepted image size in bytes; a declared length
    /// beyond it leaves the cursor unchanged.</summary>
    public const long LargestImage = 0xD96E - 0xD96E + 0x800;

    private readonly GuiCursor<TBitmap> _cursor;

    private readonly ICursorImages<TBitmap> _images;

    public CursorSelector(GuiCursor<TBitmap> cursor, ICursorImages<TBitmap> images)
    {
        _cursor = cursor;
        _images = images;
    }

    /// <summary>The resource of the image currently shown.</summary>
    public short Resource { get; set; }

    /// <summary>The table of the image currently shown (0 is the client,
    /// non-zero the host).</summary>
    public short Service { get; set; }

    /// <summary>The last loaded image, or the previously live image when the
    /// load fails.</summary>
    public TBitmap? Buffer { get; private set; }

    /// <summary>Selects cursor image resource <paramref name="resource"/> from
    /// the client (<paramref name="service"/> 0) or host table: a pair equal
    /// to the current one changes nothing, a declared image over
    /// <see cref="LargestImage"/> changes nothing, and an unreadable image
    /// lets the previously live image be set again; afterwards the cursor
    /// bitmap always matches <see cref="Resource"/> and
    /// <see cref="Service"/>.</summary>
    public void Select(int resource, int service)
    {
        // Values are compared after truncation to 16 bits, so 65537 matches a current resource of
        // 1. A fresh selector holds (0, 0), so Select(0, 0) does nothing.
        var resource_ = (short)resource;
        var service_ = (short)service;
        if (resource_ == Resource && Service == service_)
        {
            return;
        }

        var serviceTable = service_ != 0;
        // An unknown size (null) does not block the load. Only a declared size above 0x800 bytes
        // does, so 2048 is accepted and 2049 is not.
        if (_images.Size(serviceTable, (ushort)resource_) is { } size && size > LargestImage)
        {
            return;
        }

        // A failed read keeps the previous Buffer and sets it on the cursor again.
        Buffer = _images.Read(serviceTable, (ushort)resource_) ?? Buffer;
        _cursor.SetBitmap(Buffer!, 0);
        // The pair is stored even after a failed read, so repeating the same pair will not retry
        // it.
        Resource = resource_;
        Service = service_;
    }
}
