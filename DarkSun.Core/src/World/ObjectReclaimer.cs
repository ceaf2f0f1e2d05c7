using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>Removes non-party objects from the visible list by placement class and kind.</summary>
public sealed class ObjectReclaimer : IReclaimer
{
    private ObjectStore objects;
    private ActorTable actors;
    private VisibleObjects visible;
    private WorldRegisters registers;
    private ActorRemoval removal;
    private IReclaimer inner;

    /// <summary>Monster_List_Fill_Holes's initial index.</summary>
    private const int FirstHandle = 5;

    /// <param name="removal">The departure path.</param>
    /// <param name="inner">The monster list pass that follows.</param>
    public ObjectReclaimer(ObjectStore objects, ActorTable actors, VisibleObjects visible,
        WorldRegisters registers, ActorRemoval removal, IReclaimer inner)
    {
        this.objects = objects;
        this.actors = actors;
        this.visible = visible;
        this.registers = registers;
        this.removal = removal;
        this.inner = inner;
    }

    public static ObjectReclaimer For(GameWorld world)
    {
        return new ObjectReclaimer(world.Objects, world.Actors, world.Resolver.Visible,
            world.Registers, world.Removal, new VisibleDropper(world, null));
    }

    /// <summary>The hole-filling walk: handles in order from the first NPC slot.</summary>
    public void DropObjects(int level, int kind)
    {
        // Both arguments are cut to 16 bits, as the callers pass them.
        level = (short)level;
        kind = (short)kind;                     // the callers' 16-bit arguments
        // Slots below FirstHandle are never examined.
        for (int slot = FirstHandle; slot < 320; slot++)
        {
            int type = (byte)objects.Entry(slot).Kind;
            // Empty slots (kind 0) and the selected actor are never removed.
            if (type == 0 || slot == registers.SelectedActor)
            {
                continue;
            }
            short visibleIndex = actors.VisibleIndex(slot);
            // The unsigned comparison also rejects a negative visible index. A placement class
            // above level keeps the object.
            if ((uint)visibleIndex >= (uint)visible.Count || visible.Class(visibleIndex) > level)
            {
                continue;
            }
            // A kind of 0 removes objects of every kind.
            if (kind == 0 || type == kind)
            {
                removal.Remove(visibleIndex, 1, 0);
            }
        }
    }

    /// <summary>Monster_List_Empty's loop calls the same routine.</summary>
    public void DropVisible(int placementClass, int anyDistance, int removeAtOnce)
    {
        // This hands the call entirely to the inner reclaimer.
        inner.DropVisible(placementClass, anyDistance, removeAtOnce);
    }
}
