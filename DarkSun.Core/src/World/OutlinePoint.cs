namespace DarkSun.Core.World;

/// <summary>
/// One point of an ellipse outline.
/// </summary>
public struct OutlinePoint(short x, short y)
{
    /// <summary>
    /// The fields are public and writable, so points can be changed in place.
    /// </summary>
    public short X = x;

    public short Y = y;
}
