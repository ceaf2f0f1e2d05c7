using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// Every routine that makes a game object and links it into the registry — the
/// persistence half of the record, which <see cref="ActorCreation"/> completes for
/// combatants.
/// </summary>
public sealed class ActorFactory(RdffInstantiator instantiator, ObjectGraphs graphs, ObjectStore store,
                                 ActorCreation creation, IReclaimer reclaimer) : IActorFactory, IItemFactory
{
    /// <summary>
    /// This is bits 1 and 2. It includes ActorCreation's arrival bit (4) but not the sprite-origin
    /// bit (8), so the point passed is the feet point.
    /// </summary>
    private const int CloneFlags = 6;

    private const int NoHandle = -1;
    private const int RecordsPriority = -1;

    /// <summary>
    /// Instantiates <paramref name="template"/> under <paramref name="handle"/> just to read
    /// its footprint — never registered, linked or created — and frees it.
    /// </summary>
    public (int Status, int? TileBytes) CheckTemplate(int handle, int template, int placementClass)
    {
        // The status is passed back unchanged, and the footprint is read whatever the status.
        int status = instantiator.Instantiate(handle, template, (byte)placementClass);

        // Read before Free, which clears the type.
        byte? tileBytes = ActorFootprint.SizeByte(store, handle);
        // The slot is freed only if the instantiation left an object in it.
        if (store.Entry(handle).Kind != ObjectKind.None) graphs.Free(handle);

        return (status, tileBytes);
    }

    public int Create(int template, int pixelX, int pixelY, int placementClass) =>
        creation.Create(template, NoHandle, pixelX, pixelY, z: 0, placementClass, CloneFlags);

    public void Reclaim(int level) => reclaimer.DropVisible(level, 0, 0);

    /// <summary>Instantiates <paramref name="template"/> under <paramref name="handle"/>.</summary>
    public int Instantiate(int handle, int template) => instantiator.Instantiate(handle, template, RecordsPriority);
}
