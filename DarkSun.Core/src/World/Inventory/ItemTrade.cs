using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>Picking something up and putting it down (ITEM.C:2ABB–2F18, EVENTS.C:2A2F–2AE8).</summary>
public sealed class ItemTrade
{
    /// <summary>The nodes a container's list holds.</summary>
    private const int Slots = 80;

    /// <summary>No second container (EVENTS.C pushes SS:FFFF).</summary>
    private const int NegativeLink = -1;

    /// <summary>Let the scripts handle a reference (ITEM.C passes <c>8</c>).</summary>
    private const int DropFlags = 8;

    /// <summary>Visible and collidable, added when in a scene.</summary>
    private const int SceneFlags = 3;

    /// <summary>The class byte of a record (ITEM.C <c>sub_1B819(AL,10h,...)</c>).</summary>
    private const int ClassByte = 16;

    /// <summary>The icon written into a newly created object (ITEM.C:2A69 writes <c>[SI+12]</c>).</summary>
    private const int IconField = 12;

    /// <summary>Too heavy to carry (<c>0x30</c>).</summary>
    private const int TooBigForCarrying = 0x30;
    /// <summary>
    /// Filled on the first read of Create unless a caller set its own delegate first.
    /// </summary>
    private CreateObject? _create;

    /// <summary>Leave the world and every selection list untouched (EVENTS.C <c>0x10001</c>).</summary>
    private const uint RemoveFlags = 0x10001;

    /// <summary>The inventory messages: too big, no room, a member gets the item, money found.</summary>
    private const int TextTooBig = 7575;
    private const int TextNoRoom = 7592;
    private const int TextGetsItem = 7616;
    private const int TextYouFind = 7562;

    /// <summary>A template's byte 8 bit that marks it as not carried.</summary>
    private const int NotCarried = 0x20;

    /// <summary>The members of the party.</summary>
    private const int PartySize = 4;

    /// <summary>How long the action prompt is shown.</summary>
    private const int PromptTicks = 6001;

    /// <summary>The side of a map cell in pixels.</summary>
    private const int CellPixels = 16;

    public ItemTrade(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    public GameWorld World { get; }

    /// <summary>Set by the input arbiter before it opens a container, so closing it returns to the
    /// scene and not to the main two-window arrangement (INPUT.C:<c>3A70:09D6</c>).</summary>
    public bool InventoryFromTrade { get; set; }

    private InventoryState State => World.Inventory.State;

    /// <summary>Whether the hand holds something (INPUT.C:0DF8 tests <c>[3AFC:0132] != -1</c>).</summary>
    public bool HasHeldItem => State.HeldNode != NegativeLink;

    /// <summary>The RDFF instantiator, for a reference that arrived without its object coming
    /// into being (INPUT.C:0FD2). Null means the asset containers are not loaded.</summary>
    public InstantiateRecords? Instantiate { get; set; }

    /// <summary>Creates the object a dropped item becomes; by default the world's actor creation.</summary>
    public CreateObject Create
    {
        // The default looks up World.Creation on every call, so creation can be attached to the
        // world after this object is built. Until it is, a drop throws.
        get => _create ??= new CreateObject((template, handle, x, y, z, placementClass, flags) =>
            (World.Creation ?? throw new ScriptUnsupportedException("Actor creation is not attached to the world."))
                .Create(template, handle, x, y, z, placementClass, flags));
        set => _create = value;
    }

    /// <summary>The character and combatant records (ITEM.C <c>3AF2:0228/0230</c>).</summary>
    private CombatRecords Records => World.CombatRecords;

    private IItemUsePresentation Presentation => World.ItemUse.Presentation;

    /// <summary>The inventory message table, #2 (ITEM.C <c>PartsData[368h+...]</c>).</summary>
    private InventoryTables Tables => World.Inventory.Tables
        ?? throw new ScriptUnsupportedException("The inventory tables are not loaded (LoadExecutableTables).");

    /// <summary>The item template of an object, instantiating it first when it is not yet born
    /// (ITEM.C:2ABB's <c>sub_3AE44(AX, sub_2C9E4(DI))</c>).</summary>
    public int ResolveItemTemplate(int handle)
    {
        // Anything that is still not an item after instantiation yields NoOperand.
        int template = GameWorld.NoOperand;
        // An unborn object has no kind yet, so it is instantiated first and its entry read again,
        // because kind and index change.
        if (World.Objects.Entry(handle).Kind == ObjectKind.None)
            EnsureInstantiated(handle);

        (ObjectKind kind, int index) = World.Objects.Entry(handle);
        if (kind == ObjectKind.Item)
            template = CombatRecords.Word(Records.Item(index), 10);

        return template;
    }

    /// <summary>Brings an object's body into being from its RDFF record, with its template and
    /// visible class (INPUT.C:0FD2–10A0).</summary>
    public int EnsureInstantiated(int handle)
    {
        InstantiateRecords instantiator = Instantiate
            ?? throw new ScriptUnsupportedException("The RDFF instantiator is not attached (ItemTrade.Instantiate).");

        int template = World.Actors.Template(handle);
        return instantiator.Invoke(handle, template, VisibleClass(handle));
    }

    private int VisibleClass(int handle)
    {
        // Each visible record is 8 bytes, and the class is in byte 5: visible index 3 reads offset
        // 29. An offset outside the records, including a negative one, gives class 0.
        int offset = World.Actors.VisibleIndex(handle) * 8 + 5;     // class in the low three bits
        ReadOnlySpan<byte> records = World.Resolver.Visible.Records;
        return (uint)offset < (uint)records.Length ? records[offset] & 7 : 0;
    }

    /// <summary>Puts the held item back on the map at <paramref name="x"/>,<paramref name="y"/>
    /// (ITEM.C:2C1A).</summary>
    public void DropHeld(int x, int y, bool inScene)
    {
        ContentList list = World.Contents.Gather(State.HeldOwner, State.HeldGraph);
        int node = FirstItemNode(list);
        // FirstItemNode returns the list count when no item is found; a node at or past Slots
        // falls back to record 0.
        int index = node < Slots ? list[node].Index : 0;

        // BP&2: DropFlags(8), and SceneFlags(3) when in a scene (ITEM.C:2C3D–2C48).
        int dropFlags = DropFlags | (inScene ? SceneFlags : 0);

        Span<byte> record = Records.Item(index);
        // The template passed is the negated word 0 of the item record, with no second container.
        int handle = Create(
            (short)-CombatRecords.Word(record, 0), NegativeLink,
            x, y, 0, record[ClassByte], dropFlags);

        // Only the low 16 bits are tested for -1, so a failed creation leaves the hand as it was.
        if ((short)handle == NegativeLink)
            return;

        ContentList into = World.Contents.Gather(handle);
        // The hand is cleared only after the item has actually moved into the new object.
        if (!World.Contents.Move(list, node, NegativeLink, into, NegativeLink, 0))
            return;

        State.HeldNode = NegativeLink;
    }

    /// <summary>Opens the body's container on the selector's active page (EVENTS.C <c>0x2A2F</c>).</summary>
    public void OpenInventory(int owner)
    {
        // Set before opening so that closing the container returns to the scene.
        InventoryFromTrade = true;
        World.Screens.OpenInventory((short)owner, GameWorld.NoOperand);
    }

    /// <summary>Gives the held item to a party member's container (NPC.C:2D6A – EVENTS.C
    /// <c>0x2ABB</c>).</summary>
    public void GiveHeldToMember(int member)
    {
        // Only seats 0–3 can receive; any other value, negative included, does nothing.
        if ((short)member is >= PartySize or < 0)
            return;

        ContentList held = World.Contents.Gather(State.HeldOwner, State.HeldGraph);
        // Taken before the search because Place adds it to each candidate's stored count.
        int heldCount = held.Count;           // 2ACB — before the search

        // 2AD4 – the held item's own record, and the rule for carrying it.
        int firstNode = FirstItemNode(held);
        // HeldNode must point at the item node, because the final Move moves HeldNode.
        State.HeldNode = (short)firstNode;
        int index = firstNode < Slots ? held[firstNode].Index : 0;
        ushort template = (ushort)CombatRecords.Word(Records.Item(index), 10);

        int destination = member;
        // Bits 0x30 of template byte 8 mean too big. Such an item is never stored: it is dropped
        // where the member stands, always without scene flags.
        if ((Records.Template(template)[8] & TooBigForCarrying) != 0)
        {
            DropAt(destination, inScene: false);                                   // 2B4D–2B7F
            Presentation.SetPrompt(PromptTicks, 1);                                // 2B87
            State.HeldNode = NegativeLink;                                           // 2B98
            Presentation.Message(Tables.Text(TextTooBig));                         // 2BB1
            return;
        }

        int destinationPosition = Place(destination, heldCount);

        if (destinationPosition == NegativeLink)
        {
            // 2BB8.. – the other members, skipping the empty slots.
            for (int seat = 0; seat < PartySize; seat++)
            {
                // A seat whose character word 16 is zero is empty and is skipped. The loop also
                // tries the first member again, which finds the same lack of room.
                if (CombatRecords.Word(Records.Character(seat), ClassByte) != 0)
                {
                    destinationPosition = Place(seat, heldCount);
                    if (destinationPosition != NegativeLink)
                    {
                        destination = seat;
                        break;
                    }
                }
            }
        }

        if (destinationPosition == NegativeLink)
        {
            // ITEM.C:2CAF–2CC7 → BLOCK.C:sub_23074. Inside the scene a dropped item is visible and
            // collidable; outside it is unflagged.
            DropAt(destination, inScene: World.SceneMode == SceneModes.Running);
            Presentation.SetPrompt(PromptTicks, 1);                                // 2C12
            State.HeldNode = NegativeLink;                                           // 2C79
            Presentation.Message(Tables.Text(TextNoRoom));                         // 2C8B
            return;
        }

        if (!World.Contents.Move(held, State.HeldNode, destinationPosition,
            World.Contents.Gather(destination), Slots - 1, 0))
            return;

        Presentation.SetPrompt(PromptTicks, 1);                                        // 2D14
        State.HeldNode = NegativeLink;                                               // 2D17

        // The announcement appears only when the item went to someone other than the member it was
        // given to.
        if (member != destination)
        {
            // Only the first-found "%Fs" pattern is meaningful; every occurrence is replaced by
            // the receiver's name.
            string announcement = Tables.Text(TextGetsItem).Replace("%Fs", CombatantName(destination), StringComparison.Ordinal);
            Presentation.Message(announcement);
        }
    }

    /// <summary>The first free storage node, failing when the held items and those already stored
    /// would not fit the list.</summary>
    private int Place(int member, int heldCount)
    {
        int position = World.Inventory.FreeStoragePosition(member);
        // 3 held plus 77 stored makes 80, which is not below Slots, so this fails. The free
        // position is looked up even when it is discarded.
        return heldCount + World.Contents.Gather(member).Count < Slots ? position : NegativeLink;
    }

    /// <summary>Drops the held item where a member that has no room stands (EVENTS.C <c>0x2B7F</c>
    /// / <c>0x2C1A</c>).</summary>
    private void DropAt(int member, bool inScene)
    {
        (ushort x, ushort y) = World.Actors.CachedPosition(World.PlaceFollowers ? member : World.Registers.SelectedActor);
        DropHeld((short)x, (short)y, inScene);
    }

    /// <summary>NPC.C:2D94 → BLOCK.C:2D35 – the name the game reports a share under.</summary>
    private string CombatantName(int member)
    {
        Span<byte> combatant = Records.Combatant(member);
        // The name is 16 bytes at offset 40, cut at the first zero byte. With no zero byte all 16
        // bytes are used.
        Span<byte> name = combatant.Slice(40, 16);    // 4191:3106
        int end = name.IndexOf((byte)0);
        return System.Text.Encoding.Latin1.GetString(end < 0 ? name : name[..end]);
    }

    /// <summary>Takes a greeted shopkeeper's stock into the player's own container
    /// (NPC.C:2796 → NPC.C:2B5C → BLOCK.C:2AD7 → sub_300D4).</summary>
    public void Greeted(int actor, int target)
    {
        // Nothing moves when the actor has no free storage position.
        int position = World.Inventory.FreeStoragePosition(actor);
        if (position == NegativeLink)
            return;
        ContentList destination = World.Contents.Gather(actor);
        ContentList stock = World.Contents.Gather(target);
        World.Contents.Move(stock, FirstItemNode(stock), position, destination, Slots - 1, 0);
    }

    /// <summary>Takes an item into the held-graph slot (ITEM.C:2ABB); money is added to the
    /// party's funds instead of being held.</summary>
    public void PickUp(int handle)
    {
        ObjectContents contents = World.Contents;
        if (World.Objects.Entry(handle).Kind == ObjectKind.None)
            EnsureInstantiated(handle);
        ContentList holder = contents.Gather(State.HeldOwner, State.HeldGraph);
        ContentList item = contents.Gather(handle);
        // A failed move leaves the object on the map and the hand unchanged.
        if (!contents.Move(item, FirstItemNode(item), NegativeLink, holder, NegativeLink, 0))
            return;

        // The icon the object carried on the map.
        short icon = (short)World.Actors.BitmapId(handle);

        // 2BF3–2C0D: the live item leaves the map without destroying its script state (BLOCK.C).
        World.Removal.Remove(World.Actors.VisibleIndex(handle), 1, RemoveFlags);

        // The hand graph's first item node is the one just taken (2A7A–2AAC).
        holder = contents.Gather(State.HeldOwner, State.HeldGraph);
        // The hand list is gathered again after the move and removal, and only its first item node
        // gets the icon read before Remove.
        for (int node = 0; node < holder.Count; node++)
        {
            if (holder[node].Kind == ObjectKind.Item)
            {
                CombatRecords.SetWord(Records.Item(holder[node].Index), IconField, icon);
                break;
            }
        }

        // Set before the currency test, so a non-money item stays in the hand at this node.
        State.HeldNode = (short)FirstItemNode(holder);
        Span<byte> record = Records.Item(State.HeldNode < Slots ? holder[State.HeldNode].Index : 0);
        // A null result means the item is not money, and it stays held. Money is added to the
        // funds, its pile freed and the hand emptied.
        if (World.Containers.AddCurrency(record) is not { } amount)
            return;

        // 2C10: the %u takes the amount with no thousands separator, and the pile is freed.
        string taken = Tables.Text(TextYouFind).Replace("%u", ((ushort)amount).ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
        contents.Graphs.Free(State.HeldOwner);
        State.HeldNode = NegativeLink;
        Presentation.Message(taken);
    }

    /// <summary>Acts on an unborn reference first bringing its body into being (INPUT.C:0FA4).</summary>
    public void Dispatch(int x, int y, int handle)
    {
        // A non-zero result from instantiation stops the dispatch before the kind is read.
        if (World.Objects.Entry(handle).Kind == ObjectKind.None && EnsureInstantiated(handle) != 0)
            return;

        switch (World.Objects.Entry(handle).Kind)
        {
            case ObjectKind.Item:
                // The hand is emptied onto the map first so that the pick-up finds a free hand,
                // and the new item is then put down for the active actor.
                DropHeld(x, y, World.SceneMode == SceneModes.Running);
                PickUp(handle);
                World.ItemUse.Services.PutDownHeld(World.CombatInput.ActiveActor, State.HeldOwner);
                break;
            case ObjectKind.Combatant:
                // Only party combatants 0–3 are handed the item; any other combatant is ignored.
                if ((short)handle < PartySize && (short)handle >= 0)
                    GiveHeldToMember(handle);
                break;
            default:
                DropHeld(x, y, World.SceneMode == SceneModes.Running);
                break;
        }
    }

    /// <summary>Picks up, drops, uses the held item with, or hands the held item to what is at
    /// (<paramref name="x"/>,<paramref name="y"/>); returns whether the hand still holds something.</summary>
    public bool ActAt(int handle, int x, int y)
    {
        // Instantiated up front so that the kind tests below see the born object.
        if (handle != NegativeLink && World.Objects.Entry(handle).Kind == ObjectKind.None)
            EnsureInstantiated(handle);

        // With an empty hand, whatever is there is picked up. The result is false after picking up
        // money, since money is never held.
        if (!HasHeldItem)
        {
            if (handle != NegativeLink)
                PickUp(handle);
            return HasHeldItem;
        }

        if (handle == NegativeLink)
        {
            // Drops only where the region flag is clear at cell (x/16, y/16); for example (40, 20)
            // is cell (2, 1). The drop always uses scene flags.
            if (RegionGrid.GetFlag40(World.Map, x / CellPixels, y / CellPixels) == 0)
                DropHeld(x, y, true);
            return HasHeldItem;
        }

        // A successful use with the target ends the action, with no hand-over or swap.
        if (World.ItemUse.Services.UseWith(World.Registers.SelectedActor, State.HeldOwner, handle))
            return HasHeldItem;

        (ObjectKind kind, int index) = World.Objects.Entry(handle);
        // && binds tighter than ||: any combatant, or an item whose template is carried.
        if (kind == ObjectKind.Combatant || kind == ObjectKind.Item && CarriedTemplate(index))
            Dispatch(x, y, handle);

        return HasHeldItem;
    }

    /// <summary>Whether the item's template is a real one that is carried.</summary>
    private bool CarriedTemplate(int index)
    {
        // NoOperand as an index means there is no item to test.
        if ((ushort)index == GameWorld.NoOperand)
            return false;
        ushort template = (ushort)CombatRecords.Word(Records.Item(index), 10);
        return template < CombatRecords.End && (Records.Template(template)[8] & NotCarried) == 0;
    }

    /// <summary>The node of an item among a list (the one the hand graph's nodes are taken from).</summary>
    private static int FirstItemNode(ContentList list)
    {
        // Returns the list count when the list has no item node.
        int node = 0;
        while (node < list.Count && list[node].Kind != ObjectKind.Item)
            node++;
        return node;
    }
}
