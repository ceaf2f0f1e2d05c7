using DarkSun.Content.Gff;
using DarkSun.Content.Items;
using DarkSun.Content.Scripting;
using DarkSun.Core.Objects;

namespace DarkSun.Persistence;

/// <summary>
/// The object list and the object pools inside a save, and their hand-off to an
/// <see cref="ObjectStore"/>.
/// </summary>
public static class SavedObjects
{
    /// <summary>The object catalog.</summary>
    public const int Catalog = 3;

    /// <summary>The combatant pool.</summary>
    public const int Combatants = 5;

    /// <summary>The character pool, of seventy-one-byte records.</summary>
    public const int Characters = 6;

    /// <summary>The item pool, four hundred of twenty-one bytes.</summary>
    public const int Items = 7;

    /// <summary>
    /// Builds the engine's object store from a bank's blocks and the global resource chunks they
    /// reference.
    /// </summary>
    public static ObjectStore Read(SaveBank bank, GffArchive gplData)
    {
        ArgumentNullException.ThrowIfNull(bank);
        ArgumentNullException.ThrowIfNull(gplData);

        // Blocks are cloned so the store never shares arrays with the bank.
        byte[] Block(int number) => bank.Blocks.TryGetValue(number, out byte[]? block)
            ? (byte[])block.Clone()
            : throw new InvalidDataException($"The save has no block {number}.");

        ObjectLayout layout = new ScriptLibrary(gplData).ReadObjectLayout();
        // The store takes these by position: items, combatants, item names, characters, item
        // table.
        byte[][] names = new[]
        {
            Block(Items),
            Block(Combatants),
            gplData.ReadChunk(ItemTable.NameType, 1),
            Block(Characters),
            gplData.ReadChunk(ItemTable.TableType, 1),
        };
        return new ObjectStore(layout, Block(Catalog), names);
    }

    /// <summary>Folds the engine's stores back into a bank's blocks.</summary>
    public static SaveBank Write(ObjectStore store, SaveBank bank)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(bank);

        // Other blocks are carried over; store kind Combatant goes to block 5 and Character to block
        // 6, the same numbering SavedBanks uses.
        return new SaveBank(bank.Number, new Dictionary<int, byte[]>(bank.Blocks)
        {
            [Catalog] = store.Catalog.ToArray(),
            [Items] = (byte[])store.Pool(ObjectKind.Item).Clone(),
            [Combatants] = (byte[])store.Pool(ObjectKind.Combatant).Clone(),
            [Characters] = (byte[])store.Pool(ObjectKind.Character).Clone(),
        });
    }
}
