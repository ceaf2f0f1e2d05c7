using DarkSun.Core.Objects;
using DarkSun.Core.World;

namespace DarkSun.Tests.CoreWorld;

public class CatalogFreeListTests
{
    [Fact]
    public void RebuiltListsHandSpritesBelow320AndObjectsFrom320AndTakeThemBack()
    {
        var world = WorldTestKit.NewWorld();
        CatalogFreeLists lists = world.Resolver.FreeLists;
        lists.Rebuild();

        // Each list starts at its highest free handle.
        int sprite = lists.Pop(CatalogList.Actors);
        int item = lists.Allocate((int)ObjectKind.Item, 3);
        Assert.Equal(319, sprite);
        Assert.Equal(519, item);
        Assert.Equal((ObjectKind.Item, 3), world.Objects.Entry(item));
        Assert.Equal(1, lists.Count(CatalogList.Reserved));

        lists.Free(item);
        world.Resolver.Release(sprite);

        Assert.Equal(ObjectKind.None, world.Objects.Entry(item).Kind);
        Assert.Equal(0, lists.Count(CatalogList.Reserved));
        Assert.Equal(0, lists.Count(CatalogList.Actors));
        Assert.Equal(item, lists.Head(CatalogList.Reserved));
        Assert.Equal(sprite, lists.Head(CatalogList.Actors));
    }

    [Fact]
    public void RestoredHeadsLandOnTheirOwnLists()
    {
        var world = WorldTestKit.NewWorld();
        CatalogFreeLists lists = world.Resolver.FreeLists;

        lists.Restore(orderSlots: 40, reserved: 500, actors: 300, reservedCount: 7, actorsCount: 9);

        Assert.Equal(40, lists.Head(CatalogList.OrderSlots));
        Assert.Equal(500, lists.Head(CatalogList.Reserved));
        Assert.Equal(300, lists.Head(CatalogList.Actors));
        Assert.Equal(7, lists.Count(CatalogList.Reserved));
        Assert.Equal(9, lists.Count(CatalogList.Actors));
    }
}
