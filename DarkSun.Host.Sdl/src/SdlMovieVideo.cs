using System.Buffers.Binary;
using DarkSun.Content.Graphics;
using DarkSun.Core.Cinematics;
using DarkSun.Presentation.Gui;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The transition opcodes draw into scratch surfaces. These are taken from
/// and written into the GUI stack's surface table.
/// </summary>
internal sealed class SdlMovieVideo(GuiStack stack) : ITransitionVideo
{
    /// <summary>
    /// The surface table answers 0xFFFF when it cannot give a handle; Take turns that into -1 for
    /// the opcodes.
    /// </summary>
    private const ushort NoSurface = 0xFFFF;

    public int CreateSurface(ScreenRect area) =>
        Take(stack.Surfaces.Create(area.Left, area.Top, area.Right, area.Bottom));

    public int CreateSubSurface(int parent, ScreenRect area) =>
        Take(stack.Surfaces.CreateSub((ushort)parent, area.Left, area.Top,
            area.Right, area.Bottom));

    private static int Take(ushort handle) => handle == NoSurface ? -1 : handle;

    public void SetSurfaceLeft(int surface, short value) =>
        stack.Surfaces.SetLeft((ushort)surface, value);

    public void SetSurfaceRight(int surface, short value) =>
        stack.Surfaces.SetRight((ushort)surface, value);

    public void SetSurfaceTop(int surface, short value) =>
        stack.Surfaces.SetTop((ushort)surface, value);

    public void SetSurfaceBottom(int surface, short value) =>
        stack.Surfaces.SetBottom((ushort)surface, value);

    /// <summary>
    /// Copy and Release take signed handles and the setters unsigned ones, so a handle number
    /// reaches both unchanged only below 0x8000.
    /// </summary>
    public void CopySurface(int source, int destination) =>
        stack.Canvases.Copy((short)source, (short)destination);

    public void ReleaseSurface(int surface) => stack.Surfaces.Release((short)surface);

    /// <summary>
    /// A frame of the movie pixmap: a count word at +4, then four-byte
    /// offsets from +6 into bitmap containers. The table's own count word is
    /// what ties the frame indices to containers; a frame past it, or one that
    /// cannot be read, gives null.
    /// </summary>
    public static IndexedImage? Frame(byte[] container, int frame)
    {
        // The count word at +4 needs at least six bytes.
        if (container.Length < 6) return null;
        int count = BinaryPrimitives.ReadUInt16LittleEndian(container.AsSpan(4));
        // Computed in long so the end check cannot overflow. Frame 3 reads its entry at 6 + 12 =
        // 18 and needs a length of at least 22.
        long at = 6 + 4L * (ushort)frame;
        // A negative frame becomes a huge unsigned value and fails against the count.
        if ((uint)frame >= count || at + 4 > container.Length) return null;
        uint offset = BinaryPrimitives.ReadUInt32LittleEndian(container.AsSpan((int)at));
        // The offset must land inside the container; the bitmap is read from there to the end.
        if (offset >= (uint)container.Length) return null;
        BitmapFrame bitmap;
        // Only a malformed bitmap is turned into null; other exceptions still propagate.
        try { bitmap = BitmapFrame.Read(container.AsSpan((int)offset)); }
        catch (InvalidDataException) { return null; }
        var image = new IndexedImage(bitmap.Width, bitmap.Height);
        foreach (BitmapSpan span in bitmap.Spans) image.Draw(span);
        return image;
    }

    /// <summary>
    /// The colour keeps only its low 16 bits.
    /// </summary>
    public void PutPixel(int surface, int x, int y, int colour) =>
        stack.Painter.PutPixel((short)surface, (short)x, (short)y, (ushort)colour);

    public int GetPixel(int surface, int x, int y) =>
        stack.Painter.GetPixel((short)surface, (short)x, (short)y);
}
