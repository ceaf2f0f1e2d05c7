/*
 * Equips a member during character creation. It may first clear the member's carried items, then
 * asks StartingEquipment for a kit. Each item whose slot row is valid goes into free storage, or
 * into the held slot after MakeRoom empties it. The contents list is regathered into one 800-byte
 * scratch buffer after every change, since releases and moves alter it.
 */
using DarkSun.Core.Objects;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.Characters;

/// <summary>
/// Creates each class group's starting kit and places it in storage or in the held slot.
/// </summary>
public sealed class StartingEquipmentPass {
    private readonly GameWorld _world;
    private readonly StartingEquipment _equipment;
    private const int NoEdit = -1;
    private const int ItemKind = 1;
    private const int SlotBias = 4;
    private const int SlotLimit = 18;
    private const int NoPosition = -1;
    private const int HeldLink = -1;

    /// <summary>Creates the character-creation equipment sequence for the given world.</summary>
    public StartingEquipmentPass(GameWorld world, StartingEquipment equipment) {
        _world = world;
        _equipment = equipment;
    }

    private CombatRecords Records => _world.CombatRecords;

    /// <summary>
    /// Runs the starting-equipment sequence.
    /// </summary>
    public void Run(int member, int editSlot) {
        byte[] scratch = new byte[800];
        var contents = _world.Contents;
        var list = contents.Gather(member, scratch);
        // A zero byte at offset 28 of the combatant record clears existing items here and also
        // forces a new kit below. An edit slot of -1 forces a kit as well.
        if (Records.Combatant(member)[28] == 0) {
            for (int i = 0; i < list.Count; i++) {
                if (list[i].Kind == ObjectKind.Item) {
                    contents.Graphs.Release(scratch, i);
                    list = contents.Gather(member, scratch);
                    i = 0;
                }
            }
        }

        if (editSlot == NoEdit || Records.Combatant(member)[28] == 0) {
            _equipment.Give(member);
        }

        list = contents.Gather(member, scratch);
        int items = 0;
        for (int i = 0; i < list.Count; i++) {
            if (list[i].Kind == ObjectKind.Item) {
                items++;
            }
        }
        if (items == 0) {
            return;
        }

        for (int i = 0; i < list.Count; i++) {
            if (list[i].Kind != ObjectKind.Item) {
                continue;
            }
            int item = list[i].Index;
            // The signed byte at offset 17 plus 4 must land in 0 to 17. The uint cast rejects
            // negatives, so -4 gives row 0 and -5 is skipped.
            int row = (sbyte)Records.Item(item)[17] + SlotBias;
            if ((uint)row >= SlotLimit || _world.Inventory.BasicFilter(item, 0, member) != 0) {
                continue;
            }

            int handle = _world.Inventory.FreeStoragePosition(member);
            // With no free storage position, the held slot is emptied, the item goes into the held
            // graph and is then handed to the member.
            if (handle != NoPosition) {
                contents.Move(list, i, handle, list, 79, 0);
            } else {
                MakeRoom();
                var held = _world.Inventory.State;
                contents.Move(list, i, NoPosition, contents.Gather(held.HeldOwner, held.HeldGraph), HeldLink, 0);
                _world.ItemTrade.GiveHeldToMember(0);
            }

            list = contents.Gather(member, scratch);
            i = 0;
        }
    }

    private void MakeRoom() {
        var trade = _world.ItemTrade;
        if (!trade.HasHeldItem) {
            return;
        }
        // In a nonzero scene mode the held item is dropped at the selected actor's cached
        // position; otherwise its node is released.
        if (_world.SceneMode != 0) {
            (ushort x, ushort y) = _world.Actors.CachedPosition(_world.Registers.SelectedActor);
            trade.DropHeld((short)x, (short)y, false);
        } else {
            var store = _world.Inventory.State;
            _world.Contents.Graphs.Release(store.HeldGraph, store.HeldNode);
        }
    }
}
