using System.Buffers.Binary;
using DarkSun.Content.Graphics;

namespace DarkSun.Presentation.Gui;

/// <summary>A bitmap resource of the interface: its frames, decoded and indexed on the current system palette.</summary>
public sealed class GuiBitmap(byte[] resource)
{
    /// <summary>
    /// The frame count is a little-endian 16-bit value at bytes 4 and 5, so a resource under 6
    /// bytes counts 0.
    /// </summary>
    private const int FrameCountAt = 4;
    private readonly byte[] _resource = resource ?? throw new ArgumentNullException(nameof(resource));
    private Bitmap? _decoded;
    private readonly Dictionary<int, IndexedImage?> _images = new();

    /// <summary>The raw resource.</summary>
    public byte[] Resource { get { return _resource; } }

    /// <summary>How many frames the resource has; a resource too short to decode has none.</summary>
    public int FrameCount => _resource.Length < 6 ? 0
        : BinaryPrimitives.ReadUInt16LittleEndian(_resource.AsSpan(FrameCountAt));

    /// <summary>The decoded resource.</summary>
    public Bitmap Decoded { get { return _decoded ??= Bitmap.Read(_resource); } }

    /// <summary>A frame's width, or -1 when there is no such frame.</summary>
    public int Width(uint frame) => Decoded.Frame((int)Math.Min(frame, int.MaxValue))?.Width ?? -1;

    /// <summary>A frame's height, or -1 when there is no such frame.</summary>
    public int Height(uint frame) => Decoded.Frame((int)Math.Min(frame, int.MaxValue))?.Height ?? -1;

    /// <summary>The frame, indexed on the current system palette; null when there is no such frame.</summary>
    public IndexedImage? Image(uint frame)
    {
        // The frame is clamped rather than cast, so a large uint can't wrap to a negative index.
        int index = (int)Math.Min(frame, int.MaxValue);
        if (!_images.TryGetValue(index, out IndexedImage? image))
        {
            _images[index] = image = Decoded.Frame(index)?.ToImage();
        }

        return image;
    }

    /// <summary>Forgets the decoding and the images, when the system palette has been exchanged for another.</summary>
    public void Recoloured()
    {
        // Both must be cleared. Decoded reads the resource again on next use, and cached images
        // would otherwise keep their old indices.
        _decoded = null;
        _images.Clear();
    }
}
