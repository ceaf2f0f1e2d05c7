using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World;

/// Dropping carried items (509F:1427): the parties content reader, the
/// combat record the item is built from (the carried slot's first word,
/// negated), and the creation both engines are wired to.
public sealed class ItemDrops
{
    /// <summary>
    /// As the item, it matches any item. As the count, Run reports success whatever was taken.
    /// </summary>
    private const int AnyItem = 32767;
    private const int FirstEntry = 1;
    private const int AnyFreeSlot = -1;
    private const int NegativeLink = -1;

    /// The placement flags that leave the created item on the ground.
    private const int OnTheGround = 0x000F;

    private const int IndexBytes = 800;
    /// <summary>
    /// Next answers this when a step yields no object, and that step is skipped.
    /// </summary>
    private const int NoHandle = 9999;
    private const int PartySlots = 4;
    private const int BodyLimit = 320;
    private const int ReferenceField = 72;
    private const int StackField = 82;
    private const int VisibleClassOffset = 16;

    public ItemDrops(GameWorld world)
    {
        _world = world;
    }

    private GameWorld _world;

    private ObjectStore Objects => _world.Objects;

    /// Removes up to count units of the item from the bodies the selector
    /// names and puts each unit on the ground at its body's square: a full
    /// gather of the carried content, then a scan from the first entry that
    /// only steps over entries it did not take (509F:1427).
    public int Run(int count, int item, int selector)
    {
        // Both are cut to 16 bits, so a count of 65536 becomes 0. A count of 0 or below takes
        // nothing and reports success.
        count = (short)count;
        item = (short)item;

        var byItem = item == AnyItem;
        var taken = 0;
        // One buffer serves every gather of every body.
        var indices = new byte[IndexBytes];

        var body = 0;

        while (true)
        {
            var handle = Objects.Next(ref body, (short)selector);

            if (handle != NoHandle && Objects.Entry(handle).Item1 == ObjectKind.Combatant)
            {
                var moved = false;
                var quantity = 0;

                // The carried list changes after each move, so it is gathered again and scanned
                // from the first entry. The for loop stops at the first move.
                do
                {
                    var contents = _world.Contents.Gather(handle, indices);
                    moved = false;

                    // Entry 0 is never taken.
                    for (var entry = FirstEntry; entry < contents.Count && taken < count && !moved; entry++)
                    {
                        if (contents[entry].Kind != ObjectKind.Item)
                        {
                            continue;
                        }

                        var index = contents[entry].Index;

                        // Only the asked-for item, unless any item will do.
                        if (!byItem && (short)Objects.RecordValue(ObjectKind.Item, index, ReferenceField) != item)
                        {
                            continue;
                        }

                        var stack = (short)Objects.RecordValue(ObjectKind.Item, index, StackField);

                        // A stack of zero or less counts as one unit.
                        if (stack <= 0)
                        {
                            stack = 1;
                        }

                        // The last one taken does not exceed what was asked
                        // for (4230:1982, 4230:1A0A).
                        quantity = (short)(taken + stack) > count ? (short)(count - taken) : stack;

                        // A party member's drop lands at the selected actor's square, not its own.
                        var droppedBy = handle < PartySlots
                            ? _world.Registers.SelectedActor
                            : handle;

                        var (x, y) = _world.Actors.CachedPosition(droppedBy);

                        // Place's taken parameter receives the units to drop, and its quantity
                        // parameter the carried stack.
                        if (Place(contents, entry, quantity, stack, (short)x, (short)y) != 0)
                        {
                            taken = (short)(taken + quantity);
                            moved = true;
                        }
                    }
                }
                while (moved && quantity < count);
            }

            // Checked after the body is handled, so the body that reaches the limit is still
            // processed.
            if ((short)body >= BodyLimit)
            {
                break;
            }
        }

        return count <= taken || count == AnyItem ? 1 : 0;
    }

    /// A full stack moves whole; a short one stays and loses its taken
    /// units, on a copy the size of the drop's own stack
    /// (5C20:1240..45E5:469F).
    private int Place(ContentList carried, int entry, int taken, int quantity, int x, int y)
    {
        var creation = _world.Creation
            ?? throw new ScriptUnsupportedException("Drop needs the actor creation of a loaded game.");

        var record = _world.CombatRecords.Item(carried[entry].Index);
        // The negated first word of the item's record is the template the new item is created
        // from.
        var combatant = (short)-CombatRecords.Word(record, 0);

        var dropped = (short)creation.Create(combatant, AnyFreeSlot, x, y, 0, record[VisibleClassOffset], OnTheGround);

        // A created object of kind 0 counts as a failure and is removed again, so no half-made
        // item stays.
        if (dropped == -1 || Objects.Entry(dropped).Item1 == 0)
        {
            if (dropped != -1)
            {
                _world.Removal.Remove(_world.Actors.VisibleIndex(dropped), 1, 0);
            }

            return 0;
        }

        int moved;

        // When the whole stack goes, the carried entry itself moves into the new item's list.
        // Otherwise, with stack 5 and a drop of 3, the new item gets 3 and 2 stay carried.
        if (quantity <= taken)
        {
            // The copy's own content is released before it is read back.
            var indices = new byte[IndexBytes];
            _world.Contents.Gather(dropped, indices);
            _world.Contents.Graphs.Release(indices, 0);

            var live = _world.Contents.Gather(dropped, indices);

            moved = _world.Contents.Move(carried, entry, AnyFreeSlot, live, AnyFreeSlot, 0) ? 1 : 0;
        }
        else
        {
            Objects.WriteField(dropped, StackField, taken);
            Objects.SetRecordValue(ObjectKind.Item, carried[entry].Index, StackField, quantity - taken);
            moved = 1;
        }

        // A failed move removes the new item, so no copy lies on the ground while the units stay
        // carried.
        if (moved == 0)
        {
            _world.Removal.Remove(_world.Actors.VisibleIndex(dropped), 1, 0);
        }

        return moved;
    }
}
