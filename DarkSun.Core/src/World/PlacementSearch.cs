namespace DarkSun.Core.World;

/// <summary>
/// The ring search for a free spot to place an object: rings around the
/// tile up to a radius of twenty, the footprint's occupancy tested in the
/// region grid, the pixel at the tile's centre, in view mode required to
/// lie outside a sixty-four-pixel margin around the 320-by-200 view, and
/// optionally in line of sight of the starting tile.
/// </summary>
public sealed class PlacementSearch
{
    private Func<RegionGrid> _map;
    private Viewport _viewport;
    private LineObstruction _obstruction;

    private const int MaxRadius = 20;
    private const int Margin = 64;
    private const int ViewWidth = 320;
    private const int ViewHeight = 200;
    private const int ViewMode = 1;

    public PlacementSearch(Func<RegionGrid> map, Viewport viewport,
        LineObstruction obstruction = null)
    {
        _map = map;
        _viewport = viewport;
        _obstruction = obstruction;
    }

    public bool Find(int tileX, int tileY, int search, bool lineOfSight, int footprint,
        out int pixelX, out int pixelY)
    {
        // The low three bits are the half-width and the rest is the depth. For example, 19 gives 3
        // and 2, so seven columns by three rows are tested.
        int half = footprint & 7;
        int depth = footprint / 8;
        int offset = half;
        pixelX = 0;
        pixelY = 0;
        bool found = false;

        // Each radius scans the whole square, so inner tiles are tested again. Radius 0 tests only
        // the start tile, and the first hit in x-then-y order wins.
        for (int radius = 0; radius < MaxRadius && !found; radius++)
        {
            for (int x = tileX - radius; x <= tileX + radius && !found; x++)
            {
                for (int y = tileY - radius; y <= tileY + radius && !found; y++)
                {
                    // The region grid is 128 by 98 tiles.
                    if (x < 0 || y < 0 || x >= 128 || y >= 98)
                        continue;
                    if (!Fits(x, y, offset, depth))
                        continue;

                    // Tile centre in pixels: tile 5 gives 88.
                    int pixelCandidateX = (x << 4) + 8;
                    int pixelCandidateY = (y << 4) + 8;

                    // Set before the tests, so on failure the outputs hold the last fitting
                    // candidate, or 0 when none fit.
                    pixelX = pixelCandidateX;
                    pixelY = pixelCandidateY;
                    // Any search mode other than 1 skips the view test.
                    found = (search != ViewMode || OutsideView(pixelX, pixelY))
                        && (!lineOfSight || Clear(tileX, tileY, x, y));
                }
            }
        }
        return found;
    }

    private bool Fits(int x, int y, int half, int depth)
        => Fits(_map(), x, y, half, depth);

    public static bool Fits(RegionGrid map, int x, int y, int half, int depth)
    {
        for (int across = -half; across <= half; across++)
        {
            for (int deep = 0; deep <= depth; deep++)
            {
                // Depth runs upward from the tile, to y minus depth.
                if (RegionGrid.GetFlag40(map, x + across, y - deep) != 0)
                    return false;
            }
        }
        return true;
    }

    private bool OutsideView(int x, int y)
        => x + Margin < _viewport.X || x - Margin > _viewport.X + ViewWidth
        || y + Margin < _viewport.Y || y - Margin > _viewport.Y + ViewHeight;

    private bool Clear(int fromX, int fromY, int toX, int toY)
        // A trace from a tile to itself always passes, touching nothing.
        => fromX == toX && fromY == toY
        || !(_obstruction ?? throw new DarkSun.Core.Scripting.ScriptUnsupportedException(
            "The line-of-sight walk is not ported yet."))(fromX, fromY, toX, toY);
}
