using System;

namespace DarkSun.Core.World;

/// <summary>
/// The direction, one of eight, from the centre of the screen to a point on it.
/// </summary>
public static class ScreenDirection
{
    /// <summary>
    /// The middle of a 320 by 200 screen.
    /// </summary>
    private const int CentreX = 160, CentreY = 100;

    public static int Of(short x, short y)
    {
        short dx = (short)(x - CentreX), dy = (short)(y - CentreY);
        if (dx == 0)
        {
            return dy != 0 && dy >= 0 ? 4 : 0; // 4 below, 0 level with or above the middle line.
        }
        if (dy == 0)
        {
            return dx >= 0 ? 2 : 6; // 2 to the right, else 6.
        }
        // Quadrants 0 to 3 are up-left, down-left, down-right and up-right, giving 7, 5, 3 and 1.
        int quadrant = dx > 0 ? (dy > 0 ? 2 : 3) : (dy > 0 ? 1 : 0);
        short absX = Math.Abs(dx), absY = Math.Abs(dy);
        short scaledX = (short)((short)(absX << 7) / CentreX);
        short scaledY = (short)((short)((short)((short)(absY << 7) / CentreY) * 80) >> 7);
        // At dx 100 and dy 10, scaledX is 80 and the threshold 31, so the answer is right (2). At
        // dy 60, scaledY is 47, which is below 100, so the result is diagonal 3.
        short threshold = (short)((short)(scaledX * 50) >> 7);
        if (absY <= threshold)
        {
            return dx < 0 ? 6 : 2;
        }
        if (absX <= scaledY)
        {
            return dy >= 0 ? 4 : 0;
        }
        return Diagonals[quadrant];
    }

    private static readonly byte[] Diagonals = { 7, 5, 3, 1 };
}
