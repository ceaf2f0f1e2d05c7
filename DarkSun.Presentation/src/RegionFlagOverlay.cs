using DarkSun.Core.World;

namespace DarkSun.Presentation;

/// <summary>
/// The region data overlay. PlayGame.cs <c>DrawRegionDataOverlay</c> <c>&lt;00443&gt;</c>, toggled by
/// Ctrl-F (PressKeyCtrlOut <c>&lt;00227&gt;</c>) and redrawn on every repaint (DrawScene <c>&lt;0229&gt;</c>).
/// For each cell of the 21×14 view:
/// <list type="bullet">
///   <item>flag40 bit set → an outer black-frame square (fcBlack223, 254);</item>
///   <item>…with flag20 set → inner black square (32) — a searchable cell;</item>
///   <item>…else inner ocean green (fcOceanGreen2, 52) — an enclosed cell.</item>
/// </list>
/// <see cref="Columns"/>/<see cref="Rows"/> are published for the event-19 terrain readout
/// (<c>pwXterrain2</c>/<c>pwYterrain2</c>, <c>&lt;00226&gt;</c>); flag40 only — unlike the main
/// engine, the port routes every move through <see cref="RegionGrid.IsEnclosed"/> (the gate).
/// </summary>
public sealed class RegionFlagOverlay
{
    /// <summary>pwXterrain2/pwYterrain2 — the view size the readout cells fit.</summary>
    public const int Columns = 21;
    public const int Rows = 14;

    public const ushort OuterColour = 254;    // fcBlack223
    public const ushort Flag20Colour = 32;    // fcBlack32
    public const ushort ClearColour = 52;    // fcOceanGreen2
    private const int CellSize = 16;       // HexList cell size
    private const short ScreenPage = 0;        // PAGE0 — drawn into the current page, over the scene

    private SurfacePainter _painter;

    /// <summary><paramref name="painter"/> supplies the placed outlines (the engine's <c>drawList</c>).</summary>
    public RegionFlagOverlay(SurfacePainter painter)
    {
        _painter = painter;
    }

    /// <summary><paramref name="viewX"/>/<paramref name="viewY"/> are <c>pw_x_view</c>/<c>pw_y_view</c>, pixels.</summary>
    public void Draw(RegionGrid map, short viewX, short viewY)
    {
        // Integer division leaves a partly scrolled cell at the edge. For example, view 40 gives
        // column 2 drawn at x0 = 32 − 40 = −8.
        var left = viewX / CellSize;            // regCell = (px / 16) + b01XCell, b01XCell = 0
        var top = viewY / CellSize;

        // 21 × 14 cells cover 336 × 224 px, one more than fills 320 × 200, so the partial cells at
        // the edges are covered.
        for (var y = top; y <= top + Rows - 1; y++)
        for (var x = left; x <= left + Columns - 1; x++)
        {
            // Cells without flag40 are drawn neither outer nor inner, whatever flag20 holds.
            if (RegionGrid.GetFlag40(map, x, y) == 0)
                continue;

            var x0 = (short)((x * CellSize) - viewX);
            var y0 = (short)((y * CellSize) - viewY);
            var x1 = (short)(x0 + CellSize);
            var y1 = (short)(y0 + CellSize);

            _painter.Outline(ScreenPage, x0, y0, x1, y1, OuterColour);
            // The inner outline is inset one pixel on every side, so a 16-px frame nests a 14-px
            // one.
            _painter.Outline(ScreenPage, (short)(x0 + 1), (short)(y0 + 1), (short)(x1 - 1), (short)(y1 - 1),
                RegionGrid.GetFlag20(map, x, y) != 0 ? Flag20Colour : ClearColour);
        }
    }
}
