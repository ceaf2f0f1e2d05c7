namespace DarkSun.Core.World;

/// The event scans of the arrival test (36A3:C3E9, 36A3:C42F): a creature
/// stepping through a defined event is where events fire, and it is also
/// the one place an eligible item arrival rests the item on the ground.
public interface IArrivalEvents
{
    void TileEntered(int handle, int tileX, int tileY, int partyClass);

    void Introduced(int handle);

    /// The ground position of the item event arrival needs: where the item
    /// stops when its own event was handled, where it stops anyway when it
    /// just arrived on one of the special map templates, nowhere otherwise.
    (int X, int Y) ItemPosition(int x, int y);
}

public sealed class NoArrivalEvents : IArrivalEvents
{
    public static NoArrivalEvents Instance { get; } = new();

    public void TileEntered(int handle, int tileX, int tileY, int partyClass)
    {
    }

    public void Introduced(int handle)
    {
    }

    /// <summary>
    /// Leaves every item exactly where it arrived; entering a tile and an introduction do nothing.
    /// </summary>
    public (int X, int Y) ItemPosition(int x, int y) => (x, y);
}
