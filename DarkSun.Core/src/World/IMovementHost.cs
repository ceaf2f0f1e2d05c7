namespace DarkSun.Core.World;

/// The other engines' steps after a position record changes, and the
/// engine's prepare-then-move sequence around a teleport, as the Unit's
/// move-object procedure reaches for them (36A3:732A): the viewport and the
/// screen, the animation selector page, the lighting, the smoothers, the
/// event scan.
public interface IMovementHost
{
    void Moved(int actor, int x, int y, int mode);

    void PrepareTeleport();

    /// The screen's side of a position change, with the engine still on the
    /// base tables (36A3:7AFC): selects the actor's sprite at its new
    /// position and redraws.
    void Refresh();

    /// The items' side of the position service's next move (36A3:71F7): the
    /// items a party member moves carry with them.
    void PostPlacement(byte service);

    bool TransferToRegion(int actor, int region, int pixelX, int pixelY);

    void ChangeRegion(int region, int tileX, int tileY);
}

/// <summary>
/// Every step is a no-op and a region transfer always answers false, so callers see a failed
/// transfer and an unchanged screen.
/// </summary>
public sealed class NullMovementHost : IMovementHost
{
    public static NullMovementHost Instance { get; } = new();

    public void Moved(int actor, int x, int y, int mode)
    {
    }

    public void PrepareTeleport()
    {
    }

    public void Refresh()
    {
    }

    public void PostPlacement(byte service)
    {
    }

    public bool TransferToRegion(int actor, int region, int pixelX, int pixelY) => false;

    public void ChangeRegion(int region, int tileX, int tileY)
    {
    }
}
