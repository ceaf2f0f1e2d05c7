using DarkSun.Content.Graphics;
using DarkSun.Core.Frontend;

namespace DarkSun.Presentation;

/// <summary>
/// The drawing state the interface code works against: the clip region,
/// the drawing origin, the active font and the surfaces an image is
/// drawn through.
/// </summary>
public sealed class DrawContext : IGuiDrawContext
{
    /// <summary>
    /// Handles 0 and 1 are never deleted here. The surface table starts with both allocated, and
    /// its Release keeps them too.
    /// </summary>
    private const short FirstReleasableHandle = 2;

    private readonly GraphicsSurfaces _surfaces;

    public DrawContext(GraphicsSurfaces surfaces)
    {
        _surfaces = surfaces;
        ClipRegion = new GuiRegion();
    }

    /// <summary>
    /// The drawing offset, which <see cref="SetOrigin"/> replaces wholesale
    /// and which <see cref="Save"/> captures as it stands.
    /// </summary>
    public short OriginX { get; private set; }
    public short OriginY { get; private set; }

    public short DrawSurface { get; set; }

    public short PendingImage { get; private set; }

    public short PendingImageCopy { get; private set; }

    public short PendingFlag { get; private set; }

    /// <summary>The face text is measured and coloured with.</summary>
    public UiFont? ActiveFont { get; set; }

    /// <summary>Measures text up to its terminating zero byte.</summary>
    public short TextWidth(ReadOnlySpan<byte> text)
    {
        UiFont font = RequireFont();
        short width = 0;

        foreach (byte character in text)
        {
            if (character == 0)
            {
                break;
            }

            // Bytes above 127 reach the font as negative characters. The running sum wraps in 16
            // bits.
            width = (short)(width + font.GlyphWidth((sbyte)character));
        }

        return width;
    }

    public short FontHeight => (short)RequireFont().Height;

    /// <summary>Colours one of the face's glyphs.</summary>
    public void SetFontColor(int character, byte color) =>
        RequireFont().SetColor(character, color);

    public GuiRegion ClipRegion { get; }

    public short TextX { get; set; }

    public short TextY { get; set; }

    public GuiRectangle? GlyphClip { get; set; }

    public short ShownImage { get; private set; }

    /// <summary>
    /// Opens the draw surface and resets the context to the resident
    /// font, an empty clip and a zero origin. Returns -1 when the surface
    /// cannot be created.
    /// </summary>
    public int Initialise(UiFont residentFont)
    {
        // A failed create returns 65535, which reads as -1 once cast to short. That is why the
        // check below works.
        DrawSurface = (short)_surfaces.CreateSub(0, 0, 0, 1, 1);
        if (DrawSurface == -1)
        {
            return -1;
        }

        ShownImage = 0;
        PendingImage = 0;
        ActiveFont = residentFont;
        ClipRegion.Clear();
        OriginX = 0;
        OriginY = 0;
        return 0;
    }

    public int LoadClip(GuiRegion list)
    {
        GuiRegion.Copy(list, ClipRegion);
        return 0;
    }

    public int StoreClip(GuiRegion list)
    {
        GuiRegion.Copy(ClipRegion, list);
        return 0;
    }

    public int Save(SavedDrawContext window)
    {
        ArgumentNullException.ThrowIfNull(window);
        StoreClip(window.Clip);
        (window.OriginX, window.OriginY) = GetOrigin();
        return 0;
    }

    public int Restore(SavedDrawContext window)
    {
        ArgumentNullException.ThrowIfNull(window);
        LoadClip(window.Clip);
        SetOrigin(window.OriginX, window.OriginY);
        return 0;
    }

    /// <summary>
    /// Runs <paramref name="draw"/> once for each rectangle of the clip region, handing it a window
    /// over that rectangle on the page the draw surface belongs to, so what it paints stays inside
    /// the clip. Parts off the page are cut; each window is deleted after its draw.
    /// </summary>
    internal void EachClip(Action<short> draw)
    {
        if (DrawSurface < 0)
        {
            return;
        }

        ushort page = _surfaces.Root((ushort)DrawSurface);
        for (int index = 0; index < ClipRegion.Count; index++)
        {
            GuiRectangle clip = ClipRegion[index];
            short left = (short)Math.Max(clip.Left, _surfaces.Left(page));
            short top = (short)Math.Max(clip.Top, _surfaces.Top(page));
            short right = (short)Math.Min(clip.Right, _surfaces.Right(page));
            short bottom = (short)Math.Min(clip.Bottom, _surfaces.Bottom(page));
            ushort window = left <= right && top <= bottom
                ? _surfaces.CreateSub(page, left, top, right, bottom) : ushort.MaxValue;
            if (window != ushort.MaxValue)
            {
                draw((short)window);
                _surfaces.Delete(window);
            }
        }
    }

    private UiFont RequireFont() =>
        ActiveFont ?? throw new InvalidOperationException("No active font is set.");

    public void SetOrigin(int x, int y)
    {
        OriginX = (short)x;
        OriginY = (short)y;
    }

    public (short X, short Y) GetOrigin() => (OriginX, OriginY);

    /// <summary>
    /// Frees the current draw surface and pending image before they are replaced. Handles below 2
    /// are never deleted, and that includes -1. Delete ignores slots that are already free.
    /// </summary>
    public void SetPending(short image, short surface, short flag)
    {
        if (DrawSurface >= FirstReleasableHandle)
        {
            _surfaces.Delete((ushort)DrawSurface);
        }

        if (PendingImage >= FirstReleasableHandle)
        {
            _surfaces.Delete((ushort)PendingImage);
        }

        // The pending image is recorded twice. Only the first copy can be changed by a later call.
        DrawSurface = surface;
        PendingImage = image;
        PendingImageCopy = image;
        PendingFlag = flag;
    }
}
