/*
 * Gives a newly created character a fixed kit from a byte table, chosen by the character's class
 * bits. Give asks Range for an inclusive span of table entries. Range reads the character record
 * that the member's combatant entry points to. Each entry names an item, which is instantiated
 * into a freshly popped actor handle and then moved into the member's contents. The destination is
 * picked from the flags of the item's template. Each popped handle is released before the next pop
 * or after the loop.
 */
using System.Buffers.Binary;

using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;

namespace DarkSun.Core.Characters;

/// <summary>
/// Starting equipment selected by a new character's class group.
/// </summary>
public sealed class StartingEquipment {
    private readonly GameWorld _world;
    private readonly CreationTables _tables;
    private readonly Func<int, int, int, int> _instantiate;
    private const int TableSegment = 0x38CE;
    private const int TableStride = 3;
    private const int InstantiatePriority = 7;
    private const int ItemTemplate = 10;
    private const int NoClass = 24;
    private const int ThriKreenRace = 8;
    private const int ThriKreenItem = 28;
    /// <summary>
    /// Entries are checked in order and the first mask sharing a bit with the class word wins.
    /// Class bits 0x0060 therefore match the first entry and give entries 8 to 12, not 0 to 2.
    /// </summary>
    private static readonly (int Mask, int First, int Last)[] Ranges = {
        (0b0000_0000_0010_0000, 8, 12),
        (0b0000_0000_0100_0000, 0, 2),
        (0b0000_0010_0000_0000, 3, 7),
        (0b0000_0000_0000_1111, 13, 16),
        (0b0000_0100_0000_0000, 17, 19),
        (0b0000_0001_0000_0000, 20, 23),
        (0b0000_0000_1000_0000, 26, 27),
    };

    /// <summary>Creates the starting-equipment driver for the given world.</summary>
    public StartingEquipment(GameWorld world, CreationTables tables, Func<int, int, int, int> instantiate) {
        _world = world;
        _tables = tables;
        _instantiate = instantiate;
    }

    /// <summary>
    /// Gives member equipment for its class.
    /// </summary>
    public void Give(int member) {
        var (first, last) = Range(member);
        var catalog = _world.Resolver.FreeLists;
        // 9999 marks that no handle is held, so the first pass has nothing to release.
        int handle = 9999;

        for (int index = first; index <= last; index++) {
            if (handle != 9999) {
                _world.Resolver.Release(handle);
            }
            // A pop of 9999 skips the entry. Otherwise the handle stays held until the next pass
            // or the final release, even when instantiation fails.
            handle = catalog.Pop(CatalogList.Actors);
            if (handle == 9999) {
                continue;
            }

            // Entries are three bytes: a little-endian item id at offset 0 and a signed byte at
            // offset 2. Entry 9 therefore reads bytes 27 to 29.
            short item = BinaryPrimitives.ReadInt16LittleEndian(_tables.Bytes(TableSegment, index * TableStride, 2));
            if (_instantiate(handle, item, InstantiatePriority) != 0) {
                continue;
            }
            short template = ItemTemplateOf(handle);
            // The low two bits of the template's flag word choose destination 78 over 77.
            int destination = (TemplateFlags(template) & 0x3) != 0 ? 78 : 77;
            var held = _world.Contents.Gather(handle);
            var characterContents = _world.Contents.Gather(member);
            sbyte row = (sbyte)_tables.Byte(TableSegment, index * TableStride + 2);
            // When the template is 9999 or above, or the move is refused, the gathered item graph
            // is released.
            if (template >= 9999 || !_world.Contents.Move(held, 0, row, characterContents, destination, 0)) {
                _world.Contents.Graphs.Release(held.Graph, 0);
            }
        }

        if (handle != 9999) {
            _world.Resolver.Release(handle);
        }
    }

    private (int First, int Last) Range(int member) {
        var record = CharacterRecord(member);
        // The byte at offset 24 is compared with 8 before any class bits, and a match gives only
        // entry 28; if no mask matches, entries 24 and 25 are used.
        if (record[NoClass] == ThriKreenRace) {
            return (ThriKreenItem, ThriKreenItem);
        }

        short classes = BinaryPrimitives.ReadInt16LittleEndian(record[18..]);
        foreach (var range in Ranges) {
            if ((classes & range.Mask) != 0) {
                return (range.First, range.Last);
            }
        }
        return (NoClass, 25);
    }

    private Span<byte> CharacterRecord(int member) {
        var store = _world.Objects;
        var combatants = store.Pool(ObjectKind.Combatant)
            ?? throw new ScriptUnsupportedException("The Combatant pool is not loaded.");
        var characters = store.Pool(ObjectKind.Character)
            ?? throw new ScriptUnsupportedException("The Character pool is not loaded.");
        int combatantStride = store.Layout.Stride(ObjectKind.Combatant);
        int characterStride = store.Layout.Stride(ObjectKind.Character);
        // The member's combatant entry holds, at offset 4, the index of its record in the
        // Character pool.
        short id = BinaryPrimitives.ReadInt16LittleEndian(combatants.AsSpan(store.Entry(member).Index * combatantStride + 4));
        return characters.AsSpan(id * characterStride, characterStride);
    }

    private short ItemTemplateOf(int handle) {
        var item = _world.Objects.Pool(ObjectKind.Item)
            ?? throw new ScriptUnsupportedException("The Item pool is not loaded.");
        return BinaryPrimitives.ReadInt16LittleEndian(item.AsSpan(_world.Objects.Entry(handle).Index * _world.Objects.Layout.Stride(ObjectKind.Item) + ItemTemplate));
    }

    private ushort TemplateFlags(short template) {
        var templates = _world.Objects.Pool(ObjectKind.ItemTemplate)
            ?? throw new ScriptUnsupportedException("The ItemTemplate pool is not loaded.");
        int offset = template * _world.Objects.Layout.Stride(ObjectKind.ItemTemplate);
        // Offsets past the pool, including negative ones that wrap when cast to uint, give flags 0
        // and so destination 77.
        return (uint)(offset + 2) > templates.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(templates.AsSpan(offset));
    }
}
