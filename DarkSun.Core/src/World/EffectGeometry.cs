namespace DarkSun.Core.World;

/// <summary>
/// The ellipse geometry the particle passes step along.
/// </summary>
public sealed class EffectGeometry(GameWorld world)
{
    private const int HalfScale = 0x200;

    private readonly GameWorld world = world;

    /// <summary>
    /// The point on an ellipse in the direction of a position: the direction
    /// vector from the angle table, scaled by half of each radius.
    /// </summary>
    public (short X, short Y) EllipsePoint(short x, short y, short radiusX, short radiusY)
    {
        // Shifting left by 8 then dividing by 0x200 halves the radius: 40 gives 20. A table
        // component of 256 then gives 256 × 20 >> 8 = 20.
        short majorX = (short)(((long)radiusX << 8) / HalfScale);
        short minorY = (short)(((long)radiusY << 8) / HalfScale);

        (short directionX, short directionY) = this.world.Areas.AngleTable[this.world.Areas.Angle(0, 0, x, y)];

        return ((short)((long)directionX * majorX >> 8), (short)((long)directionY * minorY >> 8));
    }
}
