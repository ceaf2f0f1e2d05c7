/*
 * Moves an actor whose handle is 48 or more into a free order slot, so that it can plan like a
 * slot actor. Resolve copies the actor's record and object entry into a slot taken from the
 * OrderSlots free list. It then redirects the visible owner, the registers, order targets and
 * effect references to that slot, and releases the old handle. Release files a handle into one of
 * three free lists by its range.
 */
using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// Gives a non-member actor a free order slot.
/// </summary>
public sealed class OrderSlotResolver
{
    private readonly ObjectStore objects;
    private readonly ActorTable actors;
    private readonly OrderTable orders;
    private readonly CatalogFreeLists freeLists;
    private readonly VisibleObjects visible;
    private readonly WorldRegisters registers;
    private readonly IEffectReferences effects;

    public OrderSlotResolver(ObjectStore objects, ActorTable actors,
        OrderTable orders, CatalogFreeLists freeLists,
        VisibleObjects visible, WorldRegisters registers,
        IEffectReferences effects)
    {
        this.objects = objects;
        this.actors = actors;
        this.orders = orders;
        this.freeLists = freeLists;
        this.visible = visible;
        this.registers = registers;
        this.effects = effects;
        Orders = orders ?? throw new ArgumentNullException(nameof(orders));
        FreeLists = freeLists ?? throw new ArgumentNullException(nameof(freeLists));
        Visible = visible ?? throw new ArgumentNullException(nameof(visible));
    }

    public OrderTable Orders { get; }

    public CatalogFreeLists FreeLists { get; }

    public VisibleObjects Visible { get; }

    /// <summary>Returns the slot an actor plans with; a transient slot for most actors.</summary>
    public int Resolve(int actor)
    {
        // Handles below 48 already are slots and are used as they are.
        if (((short)actor) < OrderTable.Slots)
            return (short)actor;
        int slot = freeLists.Pop(CatalogList.OrderSlots);
        // OrderPath.Run then leaves at once, because the returned handle lies past the table.
        if (slot == 9999)
            return (short)actor; // The free lists are exhausted.
        // The copies are made before the old record is filled with 255, and all references are
        // rewritten before Release clears the orders still aimed at the old handle.
        actors.CopyRecord((short)actor, slot);
        objects.CopyEntry((short)actor, slot);
        short visibleSlot = actors.VisibleIndex(slot);
        if (visibleSlot >= 0 && visibleSlot < 1250)
            visible.SetOwner(visibleSlot, (short)slot);
        actors.Fill((short)actor, 255);
        if (registers.EventActor == actor) registers.EventActor = (short)slot;
        if (registers.Target == actor) registers.Target = (short)slot;
        if (registers.SecondTarget == actor) registers.SecondTarget = (short)slot;
        if (registers.Result == actor) registers.Result = (short)slot;
        RewriteOrderTargets((short)actor, (short)slot);
        effects.Rewrite((short)actor, (short)slot);
        Release((short)actor);
        return slot;
    }

    /// <summary>Re-aims the per-slot orders of one actor at its new slot and repairs the selection.</summary>
    public void RewriteOrderTargets(short oldHandle, short newHandle)
    {
        // A handle of 9999 or more read unsigned, which includes every negative one, is ignored,
        // as is a slot with no object.
        if ((ushort)newHandle >= 9999)
            return;
        if (objects.Entry(newHandle).Kind == ObjectKind.None)
            return;
        orders.RewriteTargets(oldHandle, newHandle);
        if (registers.SelectedActor == oldHandle)
            registers.SelectedActor = newHandle;
    }

    /// <summary>Releases one handle back to its free list and clears the orders aimed at it.</summary>
    public void Release(int handle)
    {
        CatalogList list = CatalogList.Actors;
        // Slots 0 to 47 are freed in the order table and go to OrderSlots. Handles 320 to 519 go
        // to Reserved, and all others go to Actors.
        if (handle < OrderTable.Slots)
        {
            orders.Free(handle);
            list = CatalogList.OrderSlots;
        }
        else if (handle >= 320 && handle < 520)
        {
            list = CatalogList.Reserved;
        }
        freeLists.Push(handle, list);
        orders.ClearOrdersAimedAt((short)handle);
    }
}
