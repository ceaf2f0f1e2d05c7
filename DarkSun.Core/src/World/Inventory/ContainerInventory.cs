using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// The single-container inventory screen driven by <c>SixCellInventoryCallback</c>:
/// an "Inventory" window that puts one container's six cells in front of its owner, lets
/// items be picked up and exchanged between those cells and the one held on the mouse, and
/// surfaces the details and use-with paths on right-click and on a click with an item held.
/// (ARCHITECTURE.md §3, §5.11)
/// </summary>
public sealed class ContainerInventory(GameWorld world)
{
    /// <summary>
    /// An item's record byte 17 holds its cell plus one, so valid stored values are 1..6.
    /// </summary>
    private const int Cells = 6;
    private const int NoNode = -1;
    private const int FirstCellControl = 11213;
    private const int NegativeLink = -1;
    private const int HeldPrompt = 6003;
    private const int IconField = 12;
    private const int ValueField = 6;
    private const int UseWithFlag = 32;

    public GameWorld World { get; } = world ?? throw new ArgumentNullException(nameof(world));

    public bool IsOpen { get; private set; }

    public IResourceSource? Resources { get; set; }

    private InventoryState State => World.Inventory.State;
    private IItemUsePresentation Presentation => World.ItemUse.Presentation;
    private Combat.CombatRecords Records => World.CombatRecords;

    /// <summary>SixCellWindowActive = 0; SixCellOwner; EnterSubScene; LoadDefinedObjects.</summary>
    public void Open(short owner)
    {
        State.SixCellState = 0;
        State.SixCellOwner = owner;
        World.SuspendScene();
        // A fresh 800-byte graph is used for this container's content lists.
        State.SixCellGraph = new byte[800];
        ShowCursor();
        // The window is opened before Rebuild, which draws into it.
        Presentation.OpenContainerWindow(owner);
        IsOpen = true;
        Rebuild();
        Presentation.SetPrompt(6001, 1);
    }

    private bool Holding => State.HeldNode != NoNode;

    /// <summary>
    /// ShowCursor: the held item's inventory icon (filling in the item's icon if it has
    /// none), or the plain area cursor when empty-handed.
    /// </summary>
    private void ShowCursor()
    {
        if (Holding)
        {
            var item = HeldFirstItem();
            if (Combat.CombatRecords.Word(Records.Item(item), 12) == 9999)
            {
                Combat.CombatRecords.SetWord(Records.Item(item), 12, ItemIcon(item));
            }
            Presentation.SetPrompt(HeldIcon(), 0);
            return;
        }
        Presentation.SetPrompt(6001, 1);
    }

    /// <summary>The first item carried on the mouse.</summary>
    public int HeldFirstItem() =>
        System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(State.HeldGraph.AsSpan(4));

    /// <summary>CursorHooked: the held item's icon image, falling back to the prompt image.</summary>
    public int HeldIcon()
    {
        if (!Holding)
        {
            return HeldPrompt;
        }
        var record = Records.Item(HeldFirstItem());
        var icon = Combat.CombatRecords.Word(record, 12);
        // A missing icon is looked up once and cached in record word 12.
        if (icon == 0)
        {
            icon = (short)ItemIcon(HeldFirstItem());
            Combat.CombatRecords.SetWord(record, 12, icon);
        }
        return icon;
    }

    /// <summary>ItemIconGrafNumFromOurTreasureTable: the inventory icon of a copied item record.</summary>
    public int ItemIcon(int item)
    {
        // Word 0 holds the catalog number negated: a word of -1400 gives catalog 1400.
        var catalog = (short)-Combat.CombatRecords.Word(Records.Item(item), 0);
        var definition = Resources?.Read(ResourceKind.Definition, catalog);
        // Without a resource source, or with a definition shorter than 14 bytes, the icon is 0.
        // Otherwise it is the little-endian short at bytes 12 and 13.
        if (definition is null || definition.Length < 14)
        {
            return 0;
        }
        return definition[12] | (definition[13] << 8);
    }

    /// <summary>BuildOurSixInventoryCells: sort the container into its six cells, then draw them.</summary>
    public void Rebuild()
    {
        Array.Fill(State.SixCellNodes, (short)NoNode);
        ContentList list;
        int own;
        // Each pass repairs at most one item and gathers again. The loop ends when no cell is
        // invalid, no cell is free, or nothing could be repaired. Every repair fills a free cell,
        // so there are at most six repairs.
        while (true)
        {
            list = World.Contents.Gather(State.SixCellOwner, State.SixCellGraph);
            own = World.Objects.Entry(State.SixCellOwner).Index;
            var broken = false;
            for (var i = 0; i < list.Count; i++)
            {
                if (!IsStoredItem(list, i, own))
                {
                    continue;
                }
                // Read as sbyte, so a stored 255 becomes -1, a cell of -2, and counts as invalid.
                var cell = (sbyte)Records.Item(list[i].Index)[17] - 1;
                if (cell is >= 0 and < Cells)
                {
                    // When two items claim the same cell, the later list entry wins.
                    State.SixCellNodes[cell] = (short)i;
                }
                else
                {
                    broken = true;
                }
            }
            if (!broken)
            {
                break;
            }
            var free = FirstFreeCell();
            if (free is not { } free0 || !RepairOne(list, own, free0))
            {
                break;
            }
        }
        for (var cell = 0; cell < Cells; cell++)
        {
            if (State.SixCellNodes[cell] != NoNode)
            {
                DrawIcon(cell);
            }
        }
        Presentation.RedrawContainer();
    }

    private static bool IsStoredItem(ContentList list, int i, int own)
    {
        var entry = list[i];
        // The container's own entry and indices of 9999 or above are not stored items.
        return entry.Kind == ObjectKind.Item && (ushort)entry.Index < 9999 && entry.Index != own;
    }

    /// <summary>CheckIfBrokenNode: a free cell, or none once all six are taken.</summary>
    private int? FirstFreeCell()
    {
        for (var cell = 0; cell < Cells; cell++)
        {
            if (State.SixCellNodes[cell] == NoNode)
            {
                return cell;
            }
        }
        return null;
    }

    /// <summary>ExamineForBadNodes: repair the first item stored in an invalid cell.</summary>
    private bool RepairOne(ContentList list, int own, int free)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (!IsStoredItem(list, i, own))
            {
                continue;
            }
            var cell = (sbyte)Records.Item(list[i].Index)[17];
            // The same test as in Rebuild, in one-based terms: only 1..6 is valid.
            if (cell > Cells || cell <= 0)
            {
                Records.Item(list[i].Index)[17] = (byte)(free + 1);
                return true;
            }
        }
        return false;
    }

    /// <summary>InitializeIcon: an item with no icon gets one filled in now.</summary>
    private void DrawIcon(int cell)
    {
        var item = World.Contents.Gather(State.SixCellOwner, State.SixCellGraph)[State.SixCellNodes[cell]].Index;
        var record = Records.Item(item);
        if (Combat.CombatRecords.Word(record, 12) == 0)
        {
            Combat.CombatRecords.SetWord(record, 12, ItemIcon(item));
        }
    }

    /// <summary>SixCellSceneDone: close the details and the window, and put down anything still held.</summary>
    public void Close()
    {
        // The owner is cleared before anything else in the close runs.
        State.SixCellOwner = 9999;
        if (World.ItemUse.DetailsOpen)
        {
            World.ItemUse.CloseDetails();
        }
        if (IsOpen)
        {
            Presentation.CloseContainerWindow();
            IsOpen = false;
        }
        World.ResumeScene();
        // An item still held after the window closes is put down for the active combatant.
        if (Holding)
        {
            World.ItemUse.Services.PutDownHeld(World.CombatInput.ActiveActor, State.HeldOwner);
        }
    }

    /// <summary>
    /// ChangeIfNeeded: empty-handed, a click on an item picks it up; with an item held, a click
    /// on an empty cell puts it there, and a click on an item either exchanges the two, or —
    /// when either item has the use-with flag — closes the window and uses the held item with
    /// this cell's item through a scratch handle.
    /// </summary>
    public void Select(int cell)
    {
        var services = World.ItemUse.Services;
        if (!Holding)
        {
            if (State.SixCellNodes[cell] != NoNode)
            {
                Pickup(cell);
            }
        }
        else if (State.SixCellNodes[cell] == NoNode)
        {
            Place(cell);
        }
        else
        {
            // The scratch handle points at the cell's item so its object flags can be checked like
            // the held one's.
            var scratch = World.ItemUse.ScratchHandle;
            var item = World.Contents.Gather(State.SixCellOwner, State.SixCellGraph)[State.SixCellNodes[cell]].Index;
            World.Objects.SetEntry(scratch, ObjectKind.Item, item);
            if ((services.ObjectFlags(State.HeldOwner) & UseWithFlag) != 0
                || (services.ObjectFlags(scratch) & UseWithFlag) != 0)
            {
                Close();
                World.ResumeScene();
                if (!services.UseWith(State.SelectedActor, State.HeldOwner, scratch))
                {
                    Presentation.Message(Text.OriginalText.Get(Text.OriginalMessage.NothingHappens));
                }
                // Returns without Rebuild because the window is already closed.
                return;
            }
            Exchange(cell);
        }
        Rebuild();
        ShowCursor();
    }

    /// <summary>
    /// SixCellInventoryCallback. Movement marks the window active; a left-click closes any open
    /// details and selects the cell; a right-click closes any open details and opens the
    /// cell's item details.
    /// </summary>
    /// <param name="x">The click's position, handed to the details.</param>
    /// <param name="y">The click's position, handed to the details.</param>
    public int Callback(int control, int action, int x = 0, int y = 0)
    {
        // Only the right-click branch checks the cell range; Select expects 0..5.
        var cell = control - FirstCellControl;
        switch (action)
        {
            case 2:
                State.SixCellState = 1;
                break;
            case 32:
                if (World.ItemUse.DetailsOpen)
                {
                    World.ItemUse.CloseDetails();
                }
                Select(cell);
                break;
            case 128:
                if (World.ItemUse.DetailsOpen)
                {
                    World.ItemUse.CloseDetails();
                }
                if (cell is >= 0 and < Cells && State.SixCellNodes[cell] != NoNode)
                {
                    var item = World.Contents.Gather(State.SixCellOwner, State.SixCellGraph)[State.SixCellNodes[cell]].Index;
                    World.ItemUse.OpenDetails(item, x, y, 0);
                }
                break;
        }
        return 0;
    }

    /// <summary>
    /// <c>ChangeItemsAroundInFirstNode</c>: swap the held item with the one in <paramref name="cell"/>,
    /// moving the container's item aside through a spare actor so neither list
    /// invalidates mid-move.
    /// </summary>
    public void Exchange(int cell)
    {
        var hop = World.Resolver.FreeLists.Pop(CatalogList.Actors);
        // 9999 means no spare actor; the exchange is abandoned with nothing moved.
        if (hop == 9999)
        {
            return;
        }
        var contents = World.Contents;
        // The container's item into the hop…
        var owner = contents.Gather(State.SixCellOwner, State.SixCellGraph);
        var hopOwner = new byte[800];
        var hostage = contents.Gather(hop, hopOwner);
        contents.Move(owner, State.SixCellNodes[cell], -1, hostage, -1, 0);
        // …the mouse's item into the container, and the hop's item onto the mouse.
        Place(cell);
        var mouse = contents.Gather(State.HeldOwner, State.HeldGraph);
        // Lists are gathered again after each move, because a move leaves the earlier lists stale.
        hostage = contents.Gather(hop, hopOwner);
        contents.Move(hostage, FirstItemNode(hostage), -1, mouse, -1, 0);
        mouse = contents.Gather(State.HeldOwner, State.HeldGraph);
        // If the mouse holds no item, FirstItemNode returns the list count.
        State.HeldNode = (short)FirstItemNode(mouse);
        World.Resolver.Release(hop);
    }

    private static int FirstItemNode(ContentList list)
    {
        var i = 0;
        while (i < list.Count && list[i].Kind != ObjectKind.Item)
        {
            i++;
        }
        // Returns list.Count when the list holds no item.
        return i;
    }

    /// <summary>LinkItemsIntoSixWindow: give the item on the mouse a cell of <paramref name="cell"/>.</summary>
    public void Place(int cell)
    {
        var contents = World.Contents;
        var owner = contents.Gather(State.SixCellOwner, State.SixCellGraph);
        var node = FirstItemNode(owner);
        var mouse = contents.Gather(State.HeldOwner, State.HeldGraph);
        var held = FirstItemNode(mouse);
        var item = mouse[held].Index;
        // If the move fails, the item stays held and its cell byte is untouched.
        if (contents.Move(mouse, held, -1, owner, 79, node))
        {
            Records.Item(item)[17] = (byte)(cell + 1);
            State.HeldNode = -1;
        }
    }

    /// <summary>
    /// UnlinkItemsFromSixWindow: move a cell's item onto the mouse; currency instead goes
    /// straight into the party's money.
    /// </summary>
    public void Pickup(int cell)
    {
        var contents = World.Contents;
        var owner = contents.Gather(State.SixCellOwner, State.SixCellGraph);
        var mouse = contents.Gather(State.HeldOwner, State.HeldGraph);
        // A failed move leaves both the container and the mouse unchanged.
        if (!contents.Move(owner, State.SixCellNodes[cell], -1, mouse, -1, 0))
        {
            return;
        }
        mouse = contents.Gather(State.HeldOwner, State.HeldGraph);
        State.HeldNode = (short)FirstItemNode(mouse);
        var entry = mouse[State.HeldNode];
        var item = entry.Index;
        if (AddCurrency(Records.Item(item)) is not { } value)
        {
            return;                                  // not currency: the item simply rides the mouse
        }
        // Currency, whatever the stack size, converts straight to character wealth: the
        // item is deleted, the mouse carries nothing.
        World.Contents.Graphs.Free(State.HeldOwner);
        State.HeldNode = -1;
        Presentation.Message($"YOU GET {(ushort)value}$");
    }

    /// <summary>
    /// <c>CheckThingType</c>'s currency branch: a currency item credits the party money either
    /// its value alone, or that value times its stack size when the template carries the
    /// stackable bit (<c>TemplateProperties</c> bit one). Returns the amount credited, or
    /// nothing for an item that is not currency.
    /// </summary>
    internal short? AddCurrency(Span<byte> record)
    {
        var definition = Combat.CombatRecords.Word(record, 0);
        var catalog = (short)(definition < 0 ? -definition : definition);
        // Only catalogs 1384..1389 and 1399 are currency, whatever the sign of word 0.
        if (catalog is < 1384 or > 1389 and not 1399)
        {
            return null;
        }
        var item = (ushort)Combat.CombatRecords.Word(record, 10);
        var quantity = Combat.CombatRecords.Word(record, 6);
        // For a stackable template word 6 times word 2 is credited, otherwise word 6 alone: 5 × 20
        // credits 100.
        var value = (Records.Template(item)[15] & 2) != 0 ? (short)(quantity * Combat.CombatRecords.Word(record, 2)) : quantity;
        State.Currency += (uint)value;
        return value;
    }
}
