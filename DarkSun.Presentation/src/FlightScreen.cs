using DarkSun.Content.Graphics;
using DarkSun.Core.World;

namespace DarkSun.Presentation;

/// <summary>
/// The double buffering of the flight view: a scratch surface and the
/// visible and working pages, opened in that order.
/// </summary>
public sealed class FlightScreen : IFlightScreen
{
    /// <summary>
    /// Matches the table's invalid handle, 65535 cast to short.
    /// </summary>
    private const short None = -1;

    /// <summary>
    /// The create below gives columns 0..64 (17 bytes) by 65 rows. That is 1105 bytes, taken as 70
    /// paragraphs.
    /// </summary>
    private const short ScratchSize = 64;

    /// <summary>
    /// Both pages are windows onto the preallocated handles 0 and 1.
    /// </summary>
    private const short WorkingPage = 1;
    private const ushort VisiblePage = 0;

    private readonly GraphicsSurfaces _surfaces;
    private readonly SurfaceCanvases _canvases;
    private readonly Func<int, int, IndexedImage> _sprite;
    private readonly Action _present;

    private short _scratch = None;
    private short _visible = None;
    private short _working = None;

    public FlightScreen(
        GraphicsSurfaces surfaces,
        SurfaceCanvases canvases,
        Func<int, int, IndexedImage> sprite,
        Action present)
    {
        _surfaces = surfaces;
        _canvases = canvases;
        _sprite = sprite;
        _present = present;
    }

    public short Scratch => _scratch;

    public short Visible => _visible;

    public short Working => _working;

    /// <summary>Hands the finished frame to the display.</summary>
    public void Present() => _present();

    /// <summary>
    /// Opens the scratch, the visible page and the working page in that
    /// order. Returns false when any of them cannot be created.
    /// </summary>
    public bool Open()
    {
        _scratch = (short)_surfaces.Create(0, 0, ScratchSize, ScratchSize);
        if (_scratch == None)
        {
            // A failure leaves the surfaces opened so far in place. Close releases only those.
            return false;
        }

        _visible = (short)_surfaces.CreateSub(VisiblePage, 0, 0, 0, 0);
        if (_visible == None)
        {
            return false;
        }

        _working = (short)_surfaces.CreateSub((ushort)WorkingPage, 0, 0, 0, 0);
        return _working != None;
    }

    /// <summary>
    /// Sets both pages to the frame's bounds, then composes the actor
    /// through the working page and copies the result between the pages.
    /// </summary>
    public void Frame(FlightFrame frame)
    {
        // Both windows get the same bounds, so every copy between them covers the same rectangle.
        foreach (ushort page in new[] { (ushort)_visible, (ushort)_working })
        {
            _surfaces.SetLeft(page, (short)frame.Left);
            _surfaces.SetTop(page, (short)frame.Top);
            _surfaces.SetRight(page, (short)frame.Right);
            _surfaces.SetBottom(page, (short)frame.Bottom);
        }

        // Save the clean working page before the actor is drawn. It is copied back afterwards so
        // the next frame starts without this actor. Changing the order of these four steps breaks
        // that.
        _canvases.Copy(_working, _scratch);
        // Drawn onto surface 1 itself, the root of the working window.
        _canvases.DrawChecked(
            WorkingPage,
            frame.X,
            frame.Y,
            _sprite(frame.Actor, frame.BitmapFrame),
            frame.Mirrored);
        _canvases.Copy(_working, _visible);
        _canvases.Copy(_scratch, _working);
    }

    /// <summary>
    /// Releases whichever of the scratch, visible and working pages were
    /// opened, in that order, and forgets all three.
    /// </summary>
    public void Close()
    {
        foreach (short page in new[] { _scratch, _visible, _working })
        {
            if (page != None)
            {
                _surfaces.Release(page);
            }
        }

        // Forgetting the handles lets Close run twice, and lets Open start over.
        _scratch = None;
        _visible = None;
        _working = None;
    }
}
