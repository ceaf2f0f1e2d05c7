namespace DarkSun.Core.World.Inventory;

/// <summary>A multi-frame UI bitmap, clipped to an interior drawing surface.</summary>
public interface IPieceBitmap
{
    /// <summary>
    /// Size is per frame, so centring and clipping must pass the same frame that is drawn.
    /// </summary>
    int Width(int frame = 0);
    int Height(int frame = 0);

    /// <summary>Draws an animated piece such as a load bar without moving its origin.</summary>
    void Draw(int x, int y, int frame = 0);

    /// <summary>Draws a piece clipped to the given rectangle; by default it is drawn unclipped.</summary>
    void DrawClipped(int x, int y, int frame, int left, int top, int right, int bottom)
        => Draw(x, y, frame);
}
