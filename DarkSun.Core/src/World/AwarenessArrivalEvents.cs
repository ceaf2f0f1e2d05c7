namespace DarkSun.Core.World;

/// <summary>
/// Passes arrival events on to another handler, first queuing a contact
/// visual when an actor is introduced.
/// </summary>
public sealed class AwarenessArrivalEvents(GameWorld world, IArrivalEvents rest) : IArrivalEvents
{
    private readonly GameWorld world = world;
    private readonly IArrivalEvents rest = rest;

    public void TileEntered(int handle, int tileX, int tileY, int partyClass) =>
        rest.TileEntered(handle, tileX, tileY, partyClass);

    public void Introduced(int handle)
    {
        // The contact visual is queued before the inner handler runs, so it is already in the
        // queue whatever that handler does.
        world.QueuedVisuals.Contact((short)handle, flag: 0);
        rest.Introduced(handle);
    }

    public (int X, int Y) ItemPosition(int x, int y) => rest.ItemPosition(x, y);
}
