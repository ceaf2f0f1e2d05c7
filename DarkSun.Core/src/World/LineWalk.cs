namespace DarkSun.Core.World;

/// <summary>
/// The line-of-sight walk: the cells strictly between two points, tested
/// with the caller's blocking rule. The heights do not bend the line; the
/// map is flat.
/// </summary>
public static class LineWalk
{
    /// <summary>1 when a cell between the two points is blocked, else 0.</summary>
    public static int Run(int x1, int y1, int z1, int x2, int y2, int z2, Func<int, int, bool> blocked)
        => LinePoints.Walk(x1, y1, x2, y2, (x, y) => (x != x2 || y != y2) && blocked(x, y)) ? 1 : 0;
}
