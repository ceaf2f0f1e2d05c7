/*
 * Declares combat mode values, a line-obstruction test, a hover redraw host and a point rotation
 * that updates coordinates in place.
 */
namespace DarkSun.Core.World;

public static class CombatMode
{
    public const short None = 0, Starting = 1, Running = 2;
}

public delegate bool LineObstruction(int fromX, int fromY, int toX, int toY);

public interface IHoverHost
{
    void RestorePanels();
    int RedrawView(int viewX, int viewY);
    void DrawPanels();
}

public delegate void PointRotation(short centreX, short centreY, ref short x, ref short y, int turn);
