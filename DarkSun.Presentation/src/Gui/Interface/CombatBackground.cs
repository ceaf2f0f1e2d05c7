namespace DarkSun.Presentation.Gui.Interface;

/// <summary>The view area behind a combat bubble: saved from a page before the bubble is drawn and put
/// back once it has been shown.</summary>
public sealed class CombatBackground
{
    private readonly GraphicsSurfaces _surfaces;
    private readonly SurfaceCanvases _canvases;
    private IndexedCanvas? _canvas;
    private int _left, _top, _width, _height;
    private byte[] _pixels = [];
    private bool[] _covered = [];

    public CombatBackground(GraphicsSurfaces surfaces, SurfaceCanvases canvases)
    {
        _surfaces = surfaces ?? throw new ArgumentNullException(nameof(surfaces));
        _canvases = canvases ?? throw new ArgumentNullException(nameof(canvases));
    }

    /// <summary>Keeps the page's pixels from (left, top) to (right, bottom), inclusive, cut to the page.</summary>
    public void Save(int page, int left, int top, int right, int bottom)
    {
        ushort root = _surfaces.Root((ushort)page);
        IndexedCanvas canvas = _canvases.Canvas(root);
        // Screen coordinates become canvas ones through the page's own corner.
        int originX = _surfaces.Left(root), originY = _surfaces.Top(root);
        _left = Math.Max(left - originX, 0);
        _top = Math.Max(top - originY, 0);
        _width = Math.Min(right - originX, canvas.Width - 1) - _left + 1;
        _height = Math.Min(bottom - originY, canvas.Height - 1) - _top + 1;
        _canvas = _width > 0 && _height > 0 ? canvas : null;
        if (_canvas is null)
        {
            return;
        }

        _pixels = new byte[_width * _height];
        _covered = new bool[_width * _height];
        for (int row = 0; row < _height; row++)
        {
            int from = (_top + row) * canvas.Width + _left;
            Array.Copy(canvas.Pixels, from, _pixels, row * _width, _width);
            Array.Copy(canvas.Covered, from, _covered, row * _width, _width);
        }
    }

    /// <summary>Puts the saved pixels back; nothing once restored, or when nothing was saved.</summary>
    public void Restore()
    {
        if (_canvas is not { } canvas)
        {
            return;
        }

        for (int row = 0; row < _height; row++)
        {
            int to = (_top + row) * canvas.Width + _left;
            Array.Copy(_pixels, row * _width, canvas.Pixels, to, _width);
            Array.Copy(_covered, row * _width, canvas.Covered, to, _width);
        }

        _canvas = null;
    }
}
