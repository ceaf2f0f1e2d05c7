using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.World;

namespace DarkSun.Tests.CoreInventory;

/// <summary>The rules the inventory and party screens rest on, through the world's own inventory, trade and item use.</summary>
public class InventoryRulesTests
{
    private const int Member = 0, ItemHandle = 320, PackLink = 79, NextItem = 1, Slot = 85, ItemId = 72, Charges = 82;

    /// <summary>One member (handle 0, combatant 0) whose pack link holds item 0 (handle 320) at <paramref name="position"/>.</summary>
    private static GameWorld World(byte position)
    {
        short[] offsets = new short[ObjectLayout.Kinds * ObjectLayout.FieldCount];
        Array.Fill(offsets, (short)ObjectLayout.Unavailable);
        byte[] types = new byte[ObjectLayout.FieldCount];
        short[] edges = new short[ObjectLayout.Kinds * ObjectLayout.EdgeWords];
        // Items: the id at 0, the charges at 2, the next-item link at 4 and the slot byte at 17;
        // combatants: the pack link at 10.
        offsets[ItemId] = 0;
        offsets[Charges] = 2;
        offsets[NextItem] = 4;
        offsets[Slot] = 17;
        offsets[ObjectLayout.FieldCount + PackLink] = 10;
        (types[NextItem], types[Slot], types[PackLink], types[ItemId], types[Charges]) = (22, 16, 21, 19, 19);
        edges[0] = NextItem;
        edges[ObjectLayout.EdgeWords] = PackLink;
        var layout = new ObjectLayout(offsets, types, [21, 58, 16, 71, 16], edges);
        byte[][] pools = [new byte[400 * 21], new byte[42 * 58], new byte[16], new byte[17 * 71], new byte[16 * 16]];
        var store = new ObjectStore(layout, new byte[524 * 3], pools);
        store.SetEntry(Member, ObjectKind.Combatant, 0);
        store.SetEntry(ItemHandle, ObjectKind.Item, 0);
        BinaryPrimitives.WriteInt16LittleEndian(pools[1].AsSpan(10), ItemHandle);
        BinaryPrimitives.WriteInt16LittleEndian(pools[0].AsSpan(4), 9999);
        pools[0][17] = position;
        return new GameWorld(store, new ActorTable(new byte[10240]), new WorldRegisters(), new TriggerTable(200), null);
    }

    [Fact]
    public void ItemPickedUpFromOneCellIsPlacedInAnother()
    {
        GameWorld world = World(position: 14);
        var cells = world.Screens.Cells;
        cells.Build(Member);
        Assert.Equal(0, cells.ItemAt(18));

        world.Inventory.Pickup(18);
        Assert.NotEqual(-1, world.Inventory.State.HeldNode);
        Assert.Equal(1, world.Inventory.Place(20));

        cells.Build(Member);
        Assert.Equal(-1, cells.ItemAt(18));
        Assert.Equal(0, cells.ItemAt(20));
        Assert.Equal(-1, world.Inventory.State.HeldNode);
    }

    [Fact]
    public void MoneyTakenIntoTheInventoryIsThePartysSavedMoney()
    {
        GameWorld world = World(position: 14);
        world.Registers.Money = 100;
        Span<byte> coins = world.CombatRecords.Item(0);
        // Catalogue 1384 is currency; 25 coins in a stack of 4 under a stackable template 0.
        BinaryPrimitives.WriteInt16LittleEndian(coins, 1384);
        BinaryPrimitives.WriteInt16LittleEndian(coins[2..], 4);
        BinaryPrimitives.WriteInt16LittleEndian(coins[6..], 25);
        BinaryPrimitives.WriteInt16LittleEndian(coins[10..], 0);
        world.CombatRecords.Template(0)[15] = 2;

        Assert.Equal((short)100, world.Containers.AddCurrency(coins));
        Assert.Equal(200, world.Registers.Money);
        world.Inventory.State.Currency -= 30;
        Assert.Equal(170, world.Registers.Money);
    }

    [Fact]
    public void CastingAMemorisedSpellSpendsOneAndRemembersIt()
    {
        GameWorld world = World(position: 14);
        const int Power = 12, Level = 3;
        world.Rest.Cache.SetCounter(1, Member, Level, 2);
        world.ItemUse.MemorySlot = power => power == Power ? Level : 0;

        world.ItemUse.SetContext(Member, 0, Power);
        world.ItemUse.Finalize(1);

        Assert.Equal(1, world.Rest.Cache.Counter(1, Member, Level));
        Assert.Equal(Power + 1, world.QuickSpells.History(Member, 0));
    }

    /// <summary>Makes no item: it notes the template asked for and refuses.</summary>
    private sealed class RefusingFactory : IItemFactory
    {
        public List<int> Asked { get; } = [];
        public int Instantiate(int handle, int template)
        {
            Asked.Add(template);
            return 1;
        }
    }

    /// <summary>The member's pack holds stacks of item 7 (3, then 4 at handle 321); the
    /// receiver is combatant 1 (handle 5) with an empty pack.</summary>
    [Fact]
    public void AGiftTakesNoMoreThanItsCountAndMakesItemsOfTheStackItCuts()
    {
        const int Receiver = 5, Id = 7;
        GameWorld world = World(position: 14);
        var factory = new RefusingFactory();
        world.ItemFactory = factory;
        world.Objects.SetEntry(Receiver, ObjectKind.Combatant, 1);
        world.Objects.SetEntry(ItemHandle + 1, ObjectKind.Item, 1);
        BinaryPrimitives.WriteInt16LittleEndian(world.CombatRecords.Combatant(1)[10..], 9999);
        foreach (var (record, charges, next) in new[] { (0, 3, ItemHandle + 1), (1, 4, 9999) })
        {
            Span<byte> item = world.CombatRecords.Item(record);
            BinaryPrimitives.WriteInt16LittleEndian(item, Id);
            BinaryPrimitives.WriteInt16LittleEndian(item[2..], (short)charges);
            BinaryPrimitives.WriteInt16LittleEndian(item[4..], (short)next);
        }
        world.Resolver.FreeLists.Rebuild();

        // Five of any item: one stack moves whole, and the other is cut for what is still owed,
        // with items of its own id.
        Assert.Equal(5, world.Give(5, 32767, Receiver, Member));
        Assert.NotEmpty(factory.Asked);
        Assert.All(factory.Asked, template => Assert.Equal(Id, template));
    }
}
