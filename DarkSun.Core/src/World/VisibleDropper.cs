using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// Recovers memory for the objects on the map, when placing or adding one finds the
/// map full.
/// </summary>
public sealed class VisibleDropper : IReclaimer {
    private readonly GameWorld _world;
    private readonly IReclaimer _others;

    /// <summary>
    /// The lowest owner whose object may be dropped.
    /// </summary>
    private const int FirstRemovable = 48;

    /// <summary>
    /// The highest object class there is.
    /// </summary>
    private const int TopClass = 6;

    /// <summary>
    /// The free entries above which dropping stops at once.
    /// </summary>
    private const int EnoughRoom = 100;

    /// <summary>
    /// The bit of the removal flag that says to remove with the captured effects.
    /// </summary>
    private const int RemoveWithEffects = 1;

    /// <summary>
    /// Initializes a dropper over the given world.
    /// </summary>
    /// <param name="world">The gameplay state to drop objects of.</param>
    /// <param name="others">The reclaimer the other objects are dropped through.</param>
    public VisibleDropper(GameWorld world, IReclaimer? others = null) {
        _world = world;
        _others = others ?? NoReclaimer.Instance;
    }

    /// <summary>
    /// Drops objects through the other reclaimer.
    /// </summary>
    /// <param name="level">The level to drop of.</param>
    /// <param name="kind">Which half of that level.</param>
    public void DropObjects(int level, int kind) {
        _others.DropObjects(level, kind);
    }

    /// <summary>
    /// Drops removable objects off the visible map up to and including the given
    /// class.
    /// </summary>
    /// <param name="placementClass">The highest class to drop of.</param>
    /// <param name="anyDistance">Zero drops only those outside the recorded window; otherwise any removable object.</param>
    /// <param name="removeAtOnce">The removal flag whose bit selects removing with the captured effects.</param>
    public void DropVisible(int placementClass, int anyDistance, int removeAtOnce) {
        // Nothing is dropped while the animation commands are disabled.
        if (!_world.Engine.Animations.CommandsEnabled) {
            return;
        }

        VisibleObjects view = _world.Resolver.Visible;
        ActorTable actors = _world.Actors;
        // The class is capped at 6. As a byte, -1 becomes 255, which is capped to 6 as well.
        byte classLimit = (byte)placementClass > TopClass ? (byte)TopClass : (byte)placementClass;
        (short minimumX, short minimumY, short maximumX, short maximumY) = view.Window;

        for (int slot = 0; (ushort)slot < view.Count; slot++) {
            VisibleRecord record = view.Get(slot);
            int placementClassOfRecord = record.Flags & 0x07;

            // Owners below 48 are kept, and so is every record with no image yet, since its owner
            // is negative.
            if (record.Owner < FirstRemovable) {
                continue;
            }

            // The test is on the image's body, middle.
            short bysY = (short)(record.Y - record.Z);
            // Both window edges are inclusive here, unlike the view test.
            bool inWindow = (short)record.X >= minimumX && (short)record.X <= maximumX
                            && bysY >= minimumY && bysY <= maximumY;

            // Only the low 16 bits of anyDistance count.
            if (inWindow && (short)anyDistance == 0) {
                continue;
            }

            if (placementClassOfRecord > classLimit) {
                continue;
            }

            // Read before reclaiming, so the record can go back to being built from its template,
            // since a negative owner is built from its negation.
            short template = actors.Template(record.Owner);

            // Class 6 is never removed with effects. It is only reclaimed.
            if (placementClassOfRecord < TopClass
                && ((short)removeAtOnce & RemoveWithEffects) != 0) {
                _world.Removal.Remove(slot, RemoveWithEffects, 0u);

                // Enough room, so no more is dropped at once.
                if ((ushort)(VisibleObjects.Capacity - view.Count) > EnoughRoom) {
                    return;
                }
            } else if (_world.Removal.Reclaim(record.Owner, 0, 0)) {
                // The owner is replaced only when the reclaim succeeds.
                view.SetOwner(slot, (short)-template);
            }
        }
    }
}
