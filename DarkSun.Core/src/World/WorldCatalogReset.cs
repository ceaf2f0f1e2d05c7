namespace DarkSun.Core.World;

using DarkSun.Core.Objects;
using System;

/// <summary>
/// The world catalog reset (sub_6E64E, 0x6E64E): clears the queue
/// state, releases the dynamic bitmaps, seeds the stock-slot free
/// lists, restores the reserved order slots, and refills the helper
/// status table -- recomposed over the object graph.
/// </summary>
public sealed class WorldCatalogReset(GameWorld world)
{
    private readonly GameWorld _world = world;

    public int Run()
    {
        ObjectStore objects = _world.Objects;
        CatalogFreeLists lists = _world.Resolver.FreeLists;
        _world.Orders.Reset();
        _world.Registers.Mode = 0;
        // Every list head is set to 9999 before any handle is released, freed or pushed.
        foreach (CatalogList list in Enum.GetValues<CatalogList>())
            lists.SetHead(list, 9999);
        objects.ClearCatalog();
        // Handles split into three ranges: 48-319 release their sprites, 320-519 go to the free
        // list, and 4-47 become order slots.
        for (int sprite = FirstActor; sprite < 320; sprite++)
            _world.Resolver.Release(sprite);
        for (int handle = 320; handle < EndListed; handle++)
            lists.Free(handle);
        for (int handle = 4; handle < FirstActor; handle++)
            lists.Push(handle, CatalogList.OrderSlots);
        // Slots 0-3 are never pushed as order slots; each is set idle with direction 255 and
        // prepended to the orders.
        for (int slot = 0; slot < 4; slot++)
        {
            _world.Orders.SetKind(slot, OrderKind.None);
            _world.Paths.SetDirection(slot, 255);
            _world.Orders.Prepend(slot);
        }
        _world.Registers.SelectedActor = 0;
        // These start values, 521 and 523, match the registers' default Reference.
        _world.Registers.Reference = ReferenceStart;
        objects.Party.GuestHandle = GuestStart;
        _world.Statuses.Fill(1);
        lists.SetCount(CatalogList.Actors, 0);
        lists.SetCount(CatalogList.Reserved, 0);
        return 1;
    }

    private const int FirstActor = 48;
    private const int EndListed = 520;
    private const int FirstOrderSlot = 4;
    private const short ReferenceStart = 521;
    private const int GuestStart = 523;
}
