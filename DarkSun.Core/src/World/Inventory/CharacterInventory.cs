/*
 * Keeps the character screen's item cells in step with the selected actor's object graph and
 * decides and carries out moves between those cells and the held-item graph. Rebuild clears the
 * cell map and fills it from each item's position byte, and PlaceContents lays out an open pack or
 * pouch. Pickup, Place, Exchange and Split move items through World.Contents and then re-gather
 * the graphs, so every cell index they read comes from a fresh Rebuild. Validate and BasicFilter
 * decide whether a move is allowed. Worn cells also apply or remove an item's passive effect
 * through ApplyWornReturningAx and RemoveWorn.
 */
using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.PartyScreens;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// Drives the character screen's item grid, but not the pixels. The windows,
/// the picture buffer bitmaps and the converted backgrounds it draws belong to
/// the presentation under it, reached through <see cref="IInventoryPresentation"/>.
/// </summary>
public sealed class CharacterInventory
{
    /// <summary>
    /// Cells below this are worn cells: Pickup, Place, Exchange and DrawCell treat cells 4 to 17 as
    /// worn, and Validate checks their slot class and hand rules.
    /// </summary>
    private const int WornCells = 18;

    /// <summary>
    /// An item's position byte plus this gives its cell, so position 0 is cell 4 and position 3 is
    /// cell 7.
    /// </summary>
    private const int FirstCell = 4;

    /// <summary>
    /// Cells 4 to 29 belong to the selected actor, and 30 to 35 are the secondary owner's six cells
    /// read in CellIcon.
    /// </summary>
    private const int StoredEnd = 30;

    private const int IconField = 12;

    private const int NoCell = -1;

    private const int ItemNode = 1;

    /// <summary>
    /// Pack region cells 36 to 41; Validate refuses containers here.
    /// </summary>
    private const int FirstPackCell = 36;

    /// <summary>
    /// Pouch region cells 42 to 47, the last region before CellsEnd.
    /// </summary>
    private const int FirstPouchCell = 42;

    private const int RegionCells = 6;

    private const int CellsEnd = 48;

    /// <summary>
    /// Effect bytes are stored one higher; after the decrement, values at or above this limit take
    /// the recalculation path instead of a power cast or a kind removal.
    /// </summary>
    private const int PassiveEffectLimit = 196;

    private const int ItemPosition = 17;

    private const int LoadField = 6;

    private const int StrengthOffset = 34;

    private const int FirstHandCell = 7;

    private const int SecondHandCell = 14;

    private const int GuardedCell = 6;

    private const int FirstStoragePosition = 14;

    private const int StoragePositions = 12;

    /// <summary>
    /// Written into the signed position byte, it reads back as -1 through ItemPosByte.
    /// </summary>
    private const int UnplacedPosition = 255;

    /// <summary>
    /// Validate refuses a move once the held and actor node counts together reach this.
    /// </summary>
    private const int ItemLimit = 80;

    /// <summary>
    /// Both hands' items must weigh more than this for the two-heavy refusal.
    /// </summary>
    private const int HeavyWeight = 30;

    /// <summary>
    /// Bits 4 and 5 (0x30) of template byte 8; either one marks an item as too big.
    /// </summary>
    private const int TooBigBits = 48;

    private const int TemplateSlotClass = 9;

    /// <summary>
    /// The Text constants are offsets into the decoded text table, shown through Message and
    /// Refuse.
    /// </summary>
    private const int TextInactive = 6174;

    private const int TextTooBig = 6340;

    private const int TextThrikreen = 6357;

    private const int TextCannotUse = 6377;

    private const int TextNullObject = 6398;

    private const int TextGrafted = 6413;

    private const int TextDeaf = 6429;

    private const int TextBanana = 6446;

    private const int TextNotReadied = 6474;

    private const int TextIllegal = 6502;

    private const int TextNoBagInBag = 6520;

    private const int TextNoBoxInBox = 6548;

    private const int TextTooHeavy = 6576;

    private const int TextTooMany = 6602;

    private const int TextTwoHanded = 6626;

    private const int TextTwoHeavy = 6651;

    private const int TextTwoHands = 6680;

    private const int TextTwoShields = 6700;

    /// <summary>
    /// Created lazily by State over the party objects and registers, then kept for the instance's
    /// life.
    /// </summary>
    private InventoryState? _state;

    public CharacterInventory(GameWorld world) => World = world ?? throw new ArgumentNullException(nameof(world));

    /// <summary>Gets the game.</summary>
    public GameWorld World { get; }

    /// <summary>Gets the inventory state, built on first use.</summary>
    public InventoryState State => _state ??=
        new InventoryState(World.Objects.Party, World.Registers);

    /// <summary>Gets or sets the presentation the screen is drawn with.</summary>
    public IInventoryPresentation? Presentation { get; set; }

    /// <summary>Gets or sets the decoded inventory tables.</summary>
    public InventoryTables? Tables { get; set; }

    /// <summary>
    /// Throws until Tables has been set, so any rule that reads slot classes, load limits or text
    /// fails before tables are loaded.
    /// </summary>
    private InventoryTables T =>
        Tables ?? throw new ScriptUnsupportedException(
            "The inventory tables are not loaded (LoadExecutableTables).");

    private CombatRecords Records => World.CombatRecords;

    private static int NodeKind(byte[] graph, int node) =>
        ObjectGraphs.Node(graph, node).Kind;

    private static int NodeIndex(byte[] graph, int node) =>
        ObjectGraphs.Node(graph, node).Index;

    private static int NodeParent(byte[] graph, int node) =>
        ObjectGraphs.Node(graph, node).Parent;

    private static int NodeProperty(byte[] graph, int node) =>
        ObjectGraphs.Node(graph, node).Property;

    /// <summary>
    /// Builds a content list from the root node's parent and property; Contents.Move uses these
    /// lists as move sources and targets.
    /// </summary>
    private static ContentList ListOf(byte[] graph) =>
        new(graph, NodeParent(graph, 0), (ushort)NodeProperty(graph, 0));

    /// <summary>
    /// Returns count itself when no node is an item, not -1, so HeldNode can end up one past the
    /// last node.
    /// </summary>
    private static int FirstItemNode(byte[] graph, int count)
    {
        int node = 0;
        while (node < count && NodeKind(graph, node) != ItemNode)
        {
            node++;
        }

        return node;
    }

    /// <summary>
    /// The graph of State.SelectedActor, not of any actor argument, so callers pass the selected
    /// actor to the methods that take one.
    /// </summary>
    private byte[] ActorGraph => State.CharacterGraphs[State.SelectedActor];

    /// <summary>
    /// Fills the graph for the owner and returns its list; the list's Count bounds every node loop
    /// here.
    /// </summary>
    private ContentList Gather(int owner, byte[] graph) => World.Contents.Gather(owner, graph);

    // item+17, one byte, -1 unplaced.
    private int ItemPosByte(int item) => (sbyte)Records.Item(item)[ItemPosition];

    /// <summary>
    /// An item's template index is the word at offset 10 of its item record.
    /// </summary>
    private int TemplateOf(int item) =>
        CombatRecords.Word(Records.Item(item), 10);

    private ReadOnlySpan<byte> Template(int template) => Records.Template(template);

    private int TemplateWord(int template, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(Template(template).Slice(offset));

    /// <summary>
    /// Signed 16-bit weight at template offset 4; TemplateWord reads the same layout unsigned.
    /// </summary>
    private int Weight(int template) =>
        BinaryPrimitives.ReadInt16LittleEndian(Template(template).Slice(4));

    /// <summary>Resets the screen's cell map and rebuilds it from the selected actor.</summary>
    public void Rebuild(short actor)
    {
        // Only cells 4 to 29 and the two regions are cleared; cells 0 to 3 and the secondary cells
        // 30 to 35 keep their values.
        short[] cellMap = State.CellMap;
        Array.Fill(cellMap, (short)NoCell, FirstCell, StoredEnd - FirstCell);
        Array.Fill(cellMap, (short)NoCell, FirstPackCell, RegionCells);
        Array.Fill(cellMap, (short)NoCell, FirstPouchCell, RegionCells);
        byte[] graph = ActorGraph;
        int count = Gather(actor, graph).Count;
        for (int item = 0; item < count; item++)
        {
            if (NodeKind(graph, item) != ItemNode)
            {
                continue;
            }

            int itemIndex = NodeIndex(graph, item);
            // A stored position of 3 gives cell 7, the first hand cell.
            int cell = ItemPosByte(itemIndex) + FirstCell;
            if (cell > 0 && cell < StoredEnd)
            {
                // An item nested inside a container is unplaced from the main grid, and only
                // root-level items claim a cell.
                if (ContainerOf(graph, item) != 0)
                {
                    Records.Item(itemIndex)[ItemPosition] = UnplacedPosition;
                }
                else
                {
                    cellMap[cell] = (short)item;
                }

                // An item sitting in the open pack's or pouch's cell is a container, so its
                // contents are laid out in the region.
                if ((State.PackOpen && cell == State.PackCell)
                    || (State.PouchOpen && cell == State.PouchCell))
                {
                    PlaceContents(item, count);
                }
            }
            else if (cell >= FirstPouchCell && cell < CellsEnd)
            {
                // Region items are mapped only when the pack is open and a parent container is
                // recorded; their own container and their contents are then laid out too.
                if (State.PackOpen && State.ContainerParent != 0 && cell == State.PackCell)
                {
                    cellMap[cell] = (short)item;
                    int container = ContainerOf(graph, item);
                    if (cellMap[State.ContainerParent] == container)
                    {
                        PlaceContents(container, count);
                        PlaceContents(item, count);
                    }
                }

                // With no region open, items positioned in region cells lose their placement.
                if (!State.PackOpen && !State.PouchOpen)
                {
                    Records.Item(itemIndex)[ItemPosition] = UnplacedPosition;
                }
            }
        }
    }

    /// <summary>
    /// Climbs parents while each node's property is below 99 and its layout type is 22, then
    /// returns the parent where the climb stopped; Rebuild and PlaceContents treat 0 as the actor's
    /// root.
    /// </summary>
    private int ContainerOf(byte[] graph, int node)
    {
        while (node > 0)
        {
            int property = NodeProperty(graph, node);
            if ((uint)property >= 99
                || World.Objects.Layout.Type(property) != 22)
            {
                break;
            }

            node = NodeParent(graph, node);
        }

        return NodeParent(graph, node);
    }

    /// <summary>
    /// Works in two passes: the first keeps items whose stored position already falls in the open
    /// region, and the second gives the others the first free cell.
    /// </summary>
    private void PlaceContents(int container, int count)
    {
        byte[] graph = ActorGraph;
        short[] cellMap = State.CellMap;
        // The pack region wins when both are open.
        int firstCell = State.PackOpen ? FirstPackCell : FirstPouchCell;

        for (int item = 0; item < count; item++)
        {
            if (NodeKind(graph, item) == ItemNode && ContainerOf(graph, item) == container)
            {
                int cell = ItemPosByte(NodeIndex(graph, item)) + FirstCell;
                if (cell >= firstCell && cell < firstCell + RegionCells)
                {
                    cellMap[cell] = (short)item;
                }
            }
        }

        for (int item = 0; item < count; item++)
        {
            if (NodeKind(graph, item) != ItemNode)
            {
                continue;
            }

            int itemContainer = ContainerOf(graph, item);
            int itemIndex = NodeIndex(graph, item);
            if (itemContainer == container)
            {
                int cell = ItemPosByte(itemIndex) + FirstCell;
                if (cell < firstCell || cell >= firstCell + RegionCells)
                {
                    cell = firstCell;
                    for (; cell < firstCell + RegionCells; cell++)
                    {
                        if (cellMap[cell] == NoCell)
                        {
                            // The chosen cell is written back as a position, so cell 38 stores 34
                            // and keeps that cell on the next Rebuild; when all six cells are
                            // full, the item keeps its old position.
                            Records.Item(itemIndex)[ItemPosition] = (byte)(cell - FirstCell);
                            cellMap[cell] = (short)item;
                            break;
                        }
                    }
                }
            }
            else if (itemContainer != 0)
            {
                // Items of other containers are unplaced so they cannot claim this region's cells.
                Records.Item(itemIndex)[ItemPosition] = UnplacedPosition;
            }
        }
    }

    /// <summary>Selects an actor and redraws the portrait the main screen shows.</summary>
    public void SelectActor(short actor)
    {
        State.SelectedActor = actor;
        Presentation!.DrawPortraits(actor);
        // The pack is closed before the refresh, so Rebuild does not lay out a pack for the newly
        // selected actor.
        State.PackOpen = false;
        RefreshCells(actor);
    }

    /// <summary>Rebuilds the actor's map and redraws every character cell and its item.</summary>
    public void RefreshCells(short actor)
    {
        Rebuild(actor);
        // Only the actor's cells 4 to 29 are redrawn; regions and secondary cells are not.
        for (int cell = FirstCell; cell < StoredEnd; cell++)
        {
            DrawCell(cell);
            if (State.CellMap[cell] != NoCell)
            {
                DrawCellItem(cell);
            }
        }
    }

    /// <summary>Draws one cell's item, making sure its icon is filled in first.</summary>
    public void DrawCellItem(int cell)
    {
        CellIcon(cell);
        Presentation!.DrawCellItem(cell);
    }

    /// <summary>Returns one cell's icon, filling it in from the item when it is not yet set.</summary>
    /// <returns>The icon, or 0 for an empty or untaken cell.</returns>
    public int CellIcon(int cell)
    {
        if (cell < FirstCell || cell >= CellsEnd)
        {
            return 0;
        }

        int node;
        // For cells 30 to 35 the cell number minus 30 indexes the secondary owner's node table, so
        // cell 32 reads CellNodes[2].
        if (cell >= StoredEnd && cell < FirstPackCell)
        {
            // These cells read the opened secondary owner graph.
            SecondaryOwnerCells secondary = World.SecondaryCells;
            short itemNode = secondary.CellNodes[cell - StoredEnd];
            if (itemNode == NoCell)
            {
                return 0;
            }

            node = NodeIndex(secondary.Graph, itemNode);
        }
        else
        {
            if (State.CellMap[cell] == NoCell)
            {
                return 0;
            }

            node = NodeIndex(ActorGraph, State.CellMap[cell]);
        }

        Span<byte> record = World.CombatRecords.Item(node);
        // A zero icon word means not yet set, so the icon is computed once and cached in the item
        // record.
        if (CombatRecords.Word(record, IconField) == 0)
        {
            CombatRecords.SetWord(record, IconField, (short)World.Containers.ItemIcon(node));
        }

        return (ushort)CombatRecords.Word(record, IconField);
    }

    /// <summary>
    /// Fills in the icons of the items in the six secondary owner cells from the
    /// opened secondary graph.
    /// </summary>
    public void DrawSecondaryItems()
    {
        SecondaryOwnerCells secondary = World.SecondaryCells;
        for (int cell = 0; cell < RegionCells; cell++)
        {
            short itemNode = secondary.CellNodes[cell];
            if (itemNode == NoCell)
            {
                continue;
            }

            int node = NodeIndex(secondary.Graph, itemNode);
            Span<byte> item = World.CombatRecords.Item(node);
            if (CombatRecords.Word(item, IconField) == 0)
            {
                CombatRecords.SetWord(item, IconField, (short)World.Containers.ItemIcon(node));
            }
        }
    }

    /// <summary>Draws a cell's frame: the darker one on an emptied worn cell.</summary>
    public void DrawCell(int cell)
    {
        if (cell >= FirstCell)
        {
            // An empty worn cell gets frame cell+5, e.g. cell 7 uses frame 12; filled or non-worn
            // cells use frame 0.
            Presentation!.DrawCellFrame(cell, cell < WornCells && State.CellMap[cell] == -1
                ? cell + 5
                : 0);
        }
    }

    /// <summary>Draws a cell in its selected frame.</summary>
    public void DrawSelectedFrame(int cell)
    {
        if (cell >= FirstCell)
        {
            Presentation!.DrawCellFrame(cell, 4);
        }
    }

    /// <summary>Draws a cell in its secondary-owner frame.</summary>
    public void DrawSecondaryFrame(int cell)
    {
        if (cell >= FirstCell)
        {
            Presentation!.DrawCellFrame(cell, 5);
        }
    }

    private void Message(int offset) => Presentation!.Message(T.Text(offset));

    /// <summary>Checks whether the selected actor could empty a cell; hand cells are locked by hand-holding effects.</summary>
    /// <returns>Non-zero if a cell could be emptied.</returns>
    public int CanRemove(int cell, int message)
    {
        short actor = State.SelectedActor;
        // The lock applies when the actor has any one of the HandHoldingEffects kinds.
        bool held = HandHoldingEffects.Any(
            effect => World.Rules.HasEffect(actor, effect));
        // Only cells 6, 7 and 14 are locked; every other cell stays removable.
        if (held && cell is (GuardedCell or FirstHandCell or SecondHandCell))
        {
            if (message != 0)
            {
                Message(TextGrafted);
            }

            return 0;
        }

        return 1;
    }

    /// <summary>Picks up whatever the cell holds.</summary>
    public void Pickup(int cell)
    {
        short actor = State.SelectedActor;
        // Rebuild first so CellMap reflects the current graph before the cell is read.
        Rebuild(actor);
        Gather(State.HeldOwner, State.HeldGraph);
        short cellNode = State.CellMap[cell];
        if (cellNode < 0)
        {
            return;
        }

        // Position -1 and slot class -1 move the node into the held graph without a placement.
        if (!World.Contents.Move(
                ListOf(ActorGraph),
                cellNode,
                -1,
                ListOf(State.HeldGraph),
                -1,
                0))
        {
            return;
        }

        int count = Gather(State.HeldOwner, State.HeldGraph).Count;
        State.HeldNode = (short)FirstItemNode(State.HeldGraph, count);
        if (cell < WornCells)
        {
            // The item has already moved, so its index is read through the held graph to remove
            // its worn effect.
            RemoveWorn(actor, NodeIndex(State.HeldGraph, State.HeldNode));
        }
    }

    /// <summary>Puts the item the selected actor holds into a cell.</summary>
    /// <returns>0 if the item could not be moved; otherwise 1, or the result of a worn item's power.</returns>
    public int Place(int cell)
    {
        short actor = State.SelectedActor;
        int container = 0;
        Rebuild(actor);
        int slotClass;
        if (cell < WornCells)
        {
            // Worn cells use slot class 77, switched to 78 on cells whose table slot class is 5 or
            // 12 when the held template's word 0 lacks bit 4; non-worn cells use 79.
            slotClass = 77;
            if (T.SlotClass(cell) is 5 or 12)
            {
                int template = TemplateOf(NodeIndex(State.HeldGraph, State.HeldNode));
                slotClass = (TemplateWord(template, 0) & 4) == 0
                    ? 78
                    : 77;
            }
        }
        else
        {
            slotClass = 79;
        }

        // A region cell only gets a container when a region is open, and the container is the node
        // in the open region's parent cell.
        if (cell >= FirstPackCell && (State.PackOpen || State.PouchOpen))
        {
            container = State.CellMap[State.PackOpen ? State.PackCell : State.PouchCell];
        }

        int count = Gather(State.HeldOwner, State.HeldGraph).Count;
        int node = FirstItemNode(State.HeldGraph, count);
        if (!World.Contents.Move(
                ListOf(State.HeldGraph),
                node,
                cell - FirstCell,
                ListOf(ActorGraph),
                slotClass,
                container))
        {
            return 0;
        }

        int result = 1;
        if (cell < WornCells)
        {
            // A second Rebuild maps the newly placed node so CellMap[cell] finds it for the worn
            // power.
            Rebuild(actor);
            result = ApplyWornReturningAx(actor, NodeIndex(ActorGraph, State.CellMap[cell]));
        }

        // The hand is cleared only after a successful move, and a failed move leaves HeldNode as
        // it was.
        State.HeldNode = NoCell;
        return result;
    }

    /// <summary>Puts the item the actor holds into the cell, and the cell's occupant into the actor's hand, through a spare actor slot.</summary>
    /// <returns>0, or 9999 if no free slot is left.</returns>
    public int Exchange(int cell)
    {
        // A temporary actor slot holds the cell's occupant while the held item goes into the cell;
        // 9999 means the free list is empty.
        int spare = World.Resolver.FreeLists.Pop(CatalogList.Actors);
        if (spare == 9999)
        {
            return spare;
        }

        short actor = State.SelectedActor;
        Rebuild(actor);
        if (cell < WornCells)
        {
            // The worn effect is removed before the occupant leaves the cell, while CellMap still
            // points at it.
            RemoveWorn(actor, NodeIndex(ActorGraph, State.CellMap[cell]));
        }

        byte[] spareGraph = new byte[800];
        Gather(spare, spareGraph);
        // The occupant goes into the spare graph, so the cell is empty when Place runs.
        World.Contents.Move(
            ListOf(ActorGraph),
            State.CellMap[cell],
            -1,
            ListOf(spareGraph),
            -1,
            0);
        // Place's result is not checked; the spare's item still goes to the hand afterwards.
        Place(cell);
        Gather(State.HeldOwner, State.HeldGraph);
        int spareCount = Gather(spare, spareGraph).Count;
        int node = FirstItemNode(spareGraph, spareCount);
        World.Contents.Move(
            ListOf(spareGraph),
            node,
            -1,
            ListOf(State.HeldGraph),
            -1,
            0);
        int count = Gather(State.HeldOwner, State.HeldGraph).Count;
        State.HeldNode = (short)FirstItemNode(State.HeldGraph, count);
        DrawCell(cell);

        // The spare slot is returned to the resolver once its item has moved to the hand.
        World.Resolver.Release(spare);
        return 0;
    }

    /// <summary>
    /// Refuses items too big to carry, item classes a thri-kreen cannot use, and
    /// items whose class mask has no bit in common with the character's.
    /// </summary>
    /// <returns>Non-zero if the actor could use the item in a cell.</returns>
    public int BasicFilter(int item, int message, int character)
    {
        int template = TemplateOf(item);
        if ((Template(template)[8] & TooBigBits) != 0)
        {
            return Refuse(message, TextTooBig);
        }

        Span<byte> record = Records.Character(character);
        // Only characters whose byte 24 is 8 get the class check; item classes 0, 5, 7, 11 and 12
        // pass.
        if (record[24] == 8)
        {
            byte itemClass = Template(template)[9];
            if (itemClass != 0
                && itemClass is not (5 or 7 or 11 or 12))
            {
                return Refuse(message, TextThrikreen);
            }
        }

        // The value returned is the shared mask bits, not 1, so 0x0006 against 0x0004 returns 4.
        int result = TemplateWord(template, 16)
            & BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(18));
        if (message != 0 && result == 0)
        {
            Message(TextCannotUse);
        }

        return result;
    }

    /// <summary>Decides whether the actor could have the item in the cell.</summary>
    /// <returns>Non-zero if the move is allowed.</returns>
    public int Validate(int item, int cell, int message)
    {
        // Checks run in a fixed order and the first failure wins with its own message, so
        // reordering them changes which refusal the player sees.
        short actor = State.SelectedActor;
        Span<byte> record = Records.Character(actor);
        // A zero word at offset 16 marks an inactive character, the same test Present uses on the
        // spell screen.
        if (BinaryPrimitives.ReadInt16LittleEndian(record.Slice(16)) == 0)
        {
            return Refuse(message, TextInactive);
        }

        int template = TemplateOf(item);
        if ((ushort)template >= 9999)
        {
            return Refuse(message, TextNullObject);
        }

        if ((Template(template)[8] & TooBigBits) != 0)
        {
            return Refuse(message, TextTooBig);
        }

        sbyte slotClass = (sbyte)Template(template)[9];
        int templateChar = TemplateWord(template, 0);
        short[] map = State.CellMap;
        int leftHandTemplate = 9999;
        int rightHandTemplate = 9999;
        bool occupied = false;
        // Without a cell map both hand templates stay 9999 and the cell counts as empty, so the
        // hand and removal checks pass.
        if (State.CellMapPresent)
        {
            if (map[SecondHandCell] != NoCell)
            {
                leftHandTemplate = TemplateOf(NodeIndex(ActorGraph, map[SecondHandCell]));
            }

            if (map[FirstHandCell] != NoCell)
            {
                rightHandTemplate = TemplateOf(NodeIndex(ActorGraph, map[FirstHandCell]));
            }

            occupied = map[cell] != NoCell;
        }

        if (occupied && CanRemove(cell, 0) == 0)
        {
            return Refuse(message, TextGrafted);
        }

        if (cell < WornCells && T.SlotClass(cell) != slotClass)
        {
            // In cell 11, an item whose first word has magnitude 31026 shows two messages instead
            // of the usual refusal.
            if (cell == 11
                && Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(Records.Item(item)))
                    == 31026)
            {
                if (message != 0)
                {
                    Message(TextDeaf);
                    Message(TextBanana);
                }

                return 0;
            }

            return Refuse(message, slotClass == 0 ? TextNotReadied : TextIllegal);
        }

        // Bit 3 of template byte 15 marks a container, and containers are refused in either
        // region.
        if ((Template(template)[15] & 8) != 0)
        {
            if (cell >= FirstPackCell && cell < FirstPouchCell)
            {
                return Refuse(message, TextNoBagInBag);
            }

            if (cell >= FirstPouchCell && cell < CellsEnd)
            {
                return Refuse(message, TextNoBoxInBox);
            }
        }

        // Load is the search total for kind 6 minus the character word at offset 14, compared
        // against the load limit for the signed strength byte.
        int storedWeight = World.Objects.Search(new ObjectSearchQuery(
            actor,
            0,
            0,
            new ushort[] { 6 },
            0,
            0,
            0)) - BinaryPrimitives.ReadInt16LittleEndian(record.Slice(14));
        sbyte strength = (sbyte)Records.CombatantOf(actor)[StrengthOffset];
        if (T.LoadLimit(strength, 1) < storedWeight)
        {
            return Refuse(message, TextTooHeavy);
        }

        if (Gather(State.HeldOwner, State.HeldGraph).Count
                + Gather(actor, ActorGraph).Count >= ItemLimit)
        {
            return Refuse(message, TextTooMany);
        }

        // Non-worn cells return 1 here, so they never reach BasicFilter.
        if (cell >= WornCells)
        {
            return 1;
        }

        // Each hand is checked against the other hand's item: cell 7 against cell 14, and cell 14
        // against cell 7.
        int blocking = cell == FirstHandCell
            ? leftHandTemplate
            : cell == SecondHandCell
                ? rightHandTemplate
                : 9999;
        if (blocking != 9999)
        {
            if ((Template(blocking)[15] & 64) != 0)
            {
                return Refuse(message, TextTwoHanded);
            }

            // Both items need bit 0 of word 0 and each must weigh over 30, so weights 31 and 35
            // are refused while 30 and 40 pass.
            if ((TemplateWord(blocking, 0) & 1) > 0
                && (templateChar & 1) > 0
                && Weight(template) > HeavyWeight
                && Weight(blocking) > HeavyWeight)
            {
                return Refuse(message, TextTwoHeavy);
            }

            // An item with bit 6 of byte 15 is refused whenever the other hand holds anything.
            if ((Template(template)[15] & 64) != 0)
            {
                return Refuse(message, TextTwoHands);
            }
        }

        if ((templateChar & 4) != 0
            && blocking != 9999
            && (TemplateWord(blocking, 0) & 4) != 0)
        {
            return Refuse(message, TextTwoShields);
        }

        return BasicFilter(item, message, actor);
    }

    private int Refuse(int message, int text)
    {
        if (message != 0)
        {
            Message(text);
        }

        return 0;
    }

    /// <summary>Finds the first of the member's twelve storage positions none of its items occupies.</summary>
    /// <returns>The position, or -1 if all twelve are taken.</returns>
    public int FreeStoragePosition(int actor)
    {
        // Reads the member's items through a private 800-byte graph, so the selected actor's graph
        // is left untouched.
        byte[] graph = new byte[800];
        int count = Gather(actor, graph).Count;
        bool[] used = new bool[StoragePositions];
        for (int item = 0; item < count; item++)
        {
            if (NodeKind(graph, item) == ItemNode)
            {
                int position = ItemPosByte(NodeIndex(graph, item));
                if (position >= FirstStoragePosition
                    && position < FirstStoragePosition + StoragePositions)
                {
                    // Positions 14 to 25 (cells 18 to 29); if 14 and 15 are taken, 16 is returned.
                    used[position - FirstStoragePosition] = true;
                }
            }
        }

        for (int index = 0; index < StoragePositions; index++)
        {
            if (!used[index])
            {
                return index + FirstStoragePosition;
            }
        }

        return NoCell;
    }

    /// <summary>Splits the held stack, creating half of it for the selected actor.</summary>
    /// <returns>The free position, or -1.</returns>
    public int Split()
    {
        short actor = State.SelectedActor;
        // The held item is node 0 of the held graph.
        int item = NodeIndex(State.HeldGraph, 0);
        int stack = CombatRecords.Word(Records.Item(item), 2);
        // Halves the stack rounding toward zero, so 7 gives 3 and -7 gives -3; the held stack
        // keeps 7-3=4.
        int part = (stack - (stack < 0 ? -1 : 0)) >> 1;
        int position = FreeStoragePosition(actor);
        if (position == NoCell)
        {
            return -1;
        }

        Gather(State.HeldOwner, State.HeldGraph);
        Rebuild(actor);
        int type = Math.Abs(CombatRecords.Word(Records.Item(item), 0));
        // When fewer than part items are created, -1 is returned and the held stack is not
        // reduced.
        if (World.CreateItems(actor, type, part, -2, ActorGraph, new byte[800]) != part)
        {
            position = -1;
        }

        int count = Gather(State.HeldOwner, State.HeldGraph).Count;
        State.HeldNode = (short)FirstItemNode(State.HeldGraph, count);
        if (position != -1)
        {
            CombatRecords.SetWord(Records.Item(item), 2, stack - part);
        }

        return position;
    }

    /// <summary>Applies a worn item's passive power.</summary>
    public void ApplyWorn(short actor, int item) => ApplyWornReturningAx(actor, item);

    private int ApplyWornReturningAx(short actor, int item)
    {
        Span<byte> record = Records.Item(item);
        // Byte 15 stores the effect plus one, and 0 means the item has no passive effect.
        byte effect = record[15];
        if (effect == 0)
        {
            return item * 21 & 0xFF00;
        }

        effect--;
        if (effect >= PassiveEffectLimit)
        {
            World.EffectServices.Recalculate(actor);
            World.Rules.ResetCharge(item);
            return 0;
        }

        int repeat = new PowerDescriptor(World.PowerTable.Record(effect)).RepeatInfo;
        // The power is cast when the low two repeat bits are 1, or when they are 0 and item byte
        // 20 is negative.
        bool castable = (repeat & 3) == 1
                        || (sbyte)record[20] < 0 && (repeat & 3) == 0;
        if (!castable)
        {
            return 0;
        }

        World.Rules.ResetCharge(item);
        // PassivePower is set only for this one cast and cleared after it.
        World.Powers.PassivePower = true;
        int result = World.Powers.Cast(new CastRequest(
            actor,
            actor,
            effect,
            6,
            0,
            0,
            0,
            0,
            new RepeatCounter(),
            1,
            0));
        World.Powers.PassivePower = false;
        return result;
    }

    /// <summary>Removes a worn item's passive effect from the actor.</summary>
    public void RemoveWorn(short actor, int item)
    {
        byte effect = Records.Item(item)[15];
        if (effect == 0)
        {
            return;
        }

        // Mirrors ApplyWornReturningAx: the same decrement and the same 196 split, but it removes
        // effects of that kind instead of casting.
        effect--;
        if (effect >= PassiveEffectLimit)
        {
            World.EffectServices.Recalculate(actor);
        }
        else
        {
            RemoveEffectsOfKind(effect, actor);
        }
    }

    /// <summary>Removes every one of the owner's effects of the given kind, stepping back over each removal.</summary>
    private void RemoveEffectsOfKind(byte kind, short owner)
    {
        ActorEffects effects = World.Effects
            ?? throw new ScriptUnsupportedException("The effect list is not loaded.");
        EffectTable table = effects.Table;
        // Starts at the owner's lower bound and stops at the first entry of another owner, so it
        // relies on one owner's entries being contiguous.
        for (int index = table.LowerBound(owner);
             table.Owner(index) == owner && index < table.Count;
             index++)
        {
            if (table.Kind(index) == kind && effects.RemoveSerial(owner, table.Serial(index)))
            {
                // A successful removal steps the index back so the entry that shifted into this
                // slot is checked too.
                index--;
            }
        }
    }

    /// <summary>
    /// Effect kinds that lock cells 6, 7 and 14 in CanRemove.
    /// </summary>
    private static readonly byte[] HandHoldingEffects = { 49, 70, 71, 72 };
}
