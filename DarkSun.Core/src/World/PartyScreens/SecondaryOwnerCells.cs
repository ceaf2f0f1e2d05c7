/*
 * Runs the trade panel of a secondary owner inside the inventory screen: Renumber gathers the
 * owner's contents into Graph, gives each item template one display number and maps the current
 * Page of six onto CellNodes, which the drawing, pricing, hover and purchase code then read.
 * Pointer events arrive through CellEvent, which highlights a cell, describes it, buys through
 * PressCell or opens a details popup. Buying takes the price from State.Currency and calls Select
 * to move the item into the held owner's container, while Sell pays out for the held item and
 * frees it. CellNodes and Graph are shared by every method and only match the owner after a
 * Renumber, so paths that change contents renumber again afterwards.
 */
using System;

using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using static DarkSun.Core.Text.PrintfFormatter;

namespace DarkSun.Core.World.PartyScreens;

// The six trade cells of the secondary owner's panel: the party buys a shown item for its price, or sells the held
// item for its value.
public sealed class SecondaryOwnerCells
{
    public const int Cells = 6;
    public const short Empty = -1;
    public const int PageButton = 13303;
    private const int ItemKind = 1;
    /// <summary>
    /// Stored into byte PriceShade of an item record whose template appears again further down the
    /// gathered rows, in place of a display number.
    /// </summary>
    private const byte DuplicateMark = 0xFF;
    private const int CursorRequest = -1;
    private const int CursorLink = -1;
    /// <summary>
    /// Cell controls are numbered 30 to 35; subtracting this turns a control number into an index
    /// into CellNodes.
    /// </summary>
    public const int FirstDisplayCell = 30;
    private const int PriceFormat = 12024;
    private const int LineFormat = 12028;
    private const int PriceColor = 45;
    private const int PriceShade = 17;
    private const int LabelOffset = 9;
    private const int ItemValue = 6;
    public const int SellButton = 13304;
    public const int ControlBase = 11212;
    private const int PanelBitmap = 2;
    private const int PanelX = 233;
    private const int PanelY = 4;
    private const int ArtResource = 12000;
    private const int ArtX = 252;
    private const int ArtY = 11;
    private const int NormalDraw = 0;
    private const int HeldFrame = 6;
    private const int NoDeal = 11992;
    private const int Sold = 12001;
    private const int NotEnough = 12007;
    private const int CouldNotSell = 12037;
    private const int OfferFormat = 12058;
    private const int TakeIt = 12076;
    private const int LeaveIt = 12084;
    private const int TakenAnswer = 1;
    private const int IconField = 12;
    private const int NoIcon = 9999;
    private const int Unsellable = 9999;
    private const int HeldInputMode = 3;
    private const int AffordableFrame = 8;
    private const int UnaffordableFrame = 7;
    private const int PlainFrame = 5;
    private const int PressedFrame = 3;
    private const int DetailsWidth = 146;
    private const int DetailsHeight = 67;
    private const int DetailsOffset = 18;
    private const int DetailsPopupWidth = 111;
    private const int DetailsPopupHeight = 67;
    private const int StoreText = 11986;

    public SecondaryOwnerCells(GameWorld world) => World = world;

    public GameWorld World { get; }
    private InventoryState State => World.Inventory.State;
    private CombatRecords Records => World.CombatRecords;
    /// <summary>
    /// Row in Graph shown by each cell of the current page, or Empty; rebuilt from scratch by every
    /// Renumber.
    /// </summary>
    public short[] CellNodes { get; } = new short[Cells];
    public ushort Page { get; set; }
    /// <summary>
    /// Buffer that Gather fills with the secondary owner's rows; CellNodes indexes into it.
    /// </summary>
    public byte[] Graph { get; set; } = new byte[800];
    public int OwnerCombatant { get; set; }

    public GuiControls? Window { get; set; }

    // Numbers the owner's items, marks those whose template comes again later, and fills the cells of the current
    // page; when nothing lands on the page it goes back to the first one.
    public void Renumber(int ownerCombatant, int owner)
    {
        // Set once outside the retry loop and cleared as soon as any item lands on the page, so a
        // second pass cannot reset the page again.
        bool magicHere = true;
        int number;
        while (true)
        {
            bool pageChanged = false;
            Array.Fill(CellNodes, Empty);
            // With no combatant, or a zero word at offset 6 of its record, the cells stay empty
            // and the page button state is left as it was.
            if (!HasTemplate(ownerCombatant))
            {
                return;
            }

            int count = World.Contents.Gather(owner, Graph).Count;
            number = 0;
            for (int row = 0; row < count; row++)
            {
                if (!IsItemRow(row))
                {
                    continue;
                }

                var record = Records.Item(ObjectGraphs.Node(Graph, row).Index);
                bool duplicated = false;
                // Only the last row of each template gets a number; earlier rows with the same
                // template word are marked and skipped.
                for (int later = row + 1; later < count && !duplicated; later++)
                {
                    if (IsItemRow(later) &&
                        CombatRecords.Word(record, 0) == CombatRecords.Word(Records.Item(ObjectGraphs.Node(Graph, later).Index), 0))
                    {
                        record[PriceShade] = DuplicateMark;
                        duplicated = true;
                    }
                }

                if (duplicated)
                {
                    continue;
                }

                number = (short)(number + 1);
                record[PriceShade] = (byte)number;
                // The display number minus one is the item's position across all pages; the fifth
                // numbered item gets slot 4.
                ushort slot = (ushort)((sbyte)record[PriceShade] - 1);
                ushort showing = (ushort)(Page * Cells);
                // Items outside the six slots of Page are counted but not placed; with Page 1,
                // slots 6 to 11 fill cells 0 to 5.
                if (showing > slot || (ushort)((Page + 1) * Cells) <= slot)
                {
                    pageChanged = true;
                }
                else
                {
                    CellNodes[slot - showing] = (short)row;
                    magicHere = false;
                }
            }

            // Example: eight numbered items with Page 2 leave every slot outside 12 to 17, so Page
            // drops to 0 and the pass repeats, placing slots 0 to 5; on page 0 slot 0 always
            // lands, so the loop ends.
            if (((ushort)(number / Cells) <= Page | pageChanged) & magicHere && number != 0)
            {
                Page = 0;
                continue;
            }

            break;
        }

        // The page button gets state 1 when all numbered items fit on one page (six or fewer) and
        // 0 otherwise.
        Window?.SetState(PageButton, number <= Cells ? TakenAnswer : 0);
    }

    // Moves the item of the cell into the held owner's container; when more items of its template remain, a
    // replacement is created for the owner.
    public void Select(int cell)
    {
        // Renumbering first makes CellNodes and Graph match the owner's current contents before
        // the cell is looked up.
        Renumber(OwnerCombatant, State.SecondaryOwner);
        var supply = World.Contents;
        var grid = supply.Gather(State.SecondaryOwner, Graph);
        // The unsigned casts also reject negative cells and an Empty cell, since -1 becomes the
        // largest value.
        if ((uint)cell >= Cells || (uint)CellNodes[cell] >= (uint)grid.Count)
        {
            return;
        }

        short chosen = CellNodes[cell];
        bool carriedOn = false;
        short template = TemplateOf(chosen);
        // Looks through all gathered rows, not just item rows, for another row with the same
        // template word.
        for (int item = 0; item < grid.Count && !carriedOn; item++)
        {
            carriedOn = item != chosen && template == TemplateOf(item);
        }

        var held = supply.Gather(State.HeldOwner, State.HeldGraph);
        if (!supply.Move(grid, chosen, CursorRequest, held, CursorLink, NormalDraw))
        {
            return;
        }

        // The held graph is gathered again after the move, and HeldNode becomes its first item
        // row, or the row count if it has none.
        held = supply.Gather(State.HeldOwner, State.HeldGraph);
        int row = 0;
        while (row < held.Count && ObjectGraphs.Node(State.HeldGraph, row).Kind != ItemKind)
        {
            row++;
        }

        State.HeldNode = (short)row;
        Renumber(OwnerCombatant, State.SecondaryOwner);
        if (carriedOn)
        {
            // The replacement copies the template (made positive) and the word at offset 2 from
            // the record at row 0 of the held graph.
            var record = Records.Item(ObjectGraphs.Node(State.HeldGraph, 0).Index);
            short template2 = CombatRecords.Word(record, 0);
            World.CreateItems(
                State.SecondaryOwner,
                (short)(template2 < 0 ? -template2 : template2),
                CombatRecords.Word(record, 2),
                -2,
                Graph,
                new byte[5 * 160]);
        }

        // The last Renumber places the new replacement item in the cells.
        Renumber(OwnerCombatant, State.SecondaryOwner);
    }

    private bool HasTemplate(int ownerCombatant) =>
        ownerCombatant >= 0 && CombatRecords.Word(Records.Combatant(ownerCombatant), 6) != 0;

    private bool IsItemRow(int row)
    {
        var node = ObjectGraphs.Node(Graph, row);
        return node.Kind == ItemKind && (ushort)node.Index < Unsellable;
    }

    private short TemplateOf(int row) =>
        CombatRecords.Word(Records.Item(ObjectGraphs.Node(Graph, row).Index), 0);

    private PartsData Data => World.InterfaceData ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");
    private IWindowCanvas Hud => World.HudText.Window ?? throw new InvalidOperationException("The main window is not set (DS:11A4 is null).");
    private GuiControls InventoryWindow => Window ?? throw new InvalidOperationException("The inventory window is not open (3B6A:003C is null).");

    public void RedrawCell(int cell)
    {
        if ((uint)cell >= Cells)
        {
            return;
        }

        int number = cell + FirstDisplayCell;
        var inventory = World.Inventory;
        inventory.DrawCell(number);
        inventory.DrawSecondaryFrame(number);
        if (CellNodes[cell] != Empty)
        {
            inventory.DrawCellItem(number);
            DrawPriceLabel(number);
        }
    }

    // Writes the item's price under the cell; items sold in sets cost their value times the sets.
    public void DrawPriceLabel(int cell)
    {
        // The rectangle is fetched before the range check; cell is a display number from 30 to 35,
        // not a CellNodes index.
        CellRectangles.TryGet(InventoryWindow, cell, out var rectangle);
        if (cell < FirstDisplayCell || cell >= FirstDisplayCell + Cells)
        {
            return;
        }

        short slot = CellNodes[cell - FirstDisplayCell];
        // Rejects Empty, whose unsigned value is far above 80, and any row at or past 80.
        if ((uint)slot >= 80)
        {
            return;
        }

        var record = Records.Item(ObjectGraphs.Node(Graph, slot).Index);
        short value = CombatRecords.Word(record, ItemValue);
        if ((Records.Template(CombatRecords.Word(record, 10))[15] & 2) != 0)
        {
            // Example: value 15 with a set count of 4 in byte 2 of the record shows 60.
            value *= record[2];
        }

        string text = Format(Data.Text(PriceFormat), (int)value);
        var hud = Hud;
        // The label is centered on a point LabelOffset pixels right of the cell's left edge: with
        // Left 100 and a text width of 20 it starts at x 99.
        hud.FormatText(rectangle.Left + LabelOffset - hud.TextWidth(text) / 2, rectangle.Bottom, Data.Text(LineFormat), 0, 255, 254, PriceColor, 0x14, PriceShade, text);
    }

    public MoneyBar? Money { get; set; }

    private ItemTrade Trade => World.ItemTrade;
    private IPartyPresentation Presentation => World.PartyPresentation;

    public void RedrawPanel()
    {
        Presentation.DrawInterfaceBitmap(PanelBitmap, PanelX, PanelY, NormalDraw);
        var guis = World.PartyGui;
        // Both buttons are drawn only when PartyGui is set; the panel art and cells are drawn
        // either way.
        guis?.DrawButton(InventoryWindow, PageButton, NormalDraw);
        if (guis != null)
        {
            guis.DrawButton(InventoryWindow, SellButton, NormalDraw);
        }

        var picture = Presentation.LoadBitmap(ArtResource);
        if (picture != null)
        {
            Presentation.DrawBitmap(picture, ArtX, ArtY, NormalDraw, false);
        }

        Presentation.DrawTextWindowPortrait();
        for (int cell = 0; cell < Cells; cell++)
        {
            RedrawCell(cell);
        }

        Hud.Refresh();
    }

    public void PressCell(GuiMessage message)
    {
        // Example: ControlId 11245 gives control 33 and cell 3.
        short controlId = (short)(message.ControlId - ControlBase);
        int cell = controlId - FirstDisplayCell;
        if ((uint)cell >= Cells)
        {
            return;
        }

        CellRectangles.TryGet(InventoryWindow, controlId, out var rectangle);
        // The panel is redrawn first so the message and frame below are painted over a fresh
        // panel.
        RedrawPanel();
        // While an item is held, no purchase happens: the cell shows the held frame and is redrawn
        // over it only when occupied.
        if (State.HeldNode != Empty)
        {
            World.Inventory.Presentation.Message(Data.Text(NoDeal));
            Presentation.DrawBitmap(World.ScreenWindow.Frames, rectangle.Left, rectangle.Top, HeldFrame, false);
            if (CellNodes[cell] == Empty)
            {
                return;
            }

            RedrawCell(cell);
            return;
        }

        // An occupied cell is bought when the party's money covers its price.
        if (CellNodes[cell] != Empty)
        {
            var record = Records.Item(ObjectGraphs.Node(Graph, CellNodes[cell]).Index);
            short value = CombatRecords.Word(record, ItemValue);
            int each = (Records.Template(CombatRecords.Word(record, 10))[15] & 2) == 0 ? 1 : record[2];
            // The product is truncated to 16 bits; value 15 with set flag and set count 4 gives a
            // price of 60, which fails against a Currency of 50.
            ushort price = (ushort)(value * each);
            if (price > State.Currency)
            {
                World.Inventory.Presentation.Message(Data.Text(NotEnough));
            }
            else
            {
                State.Currency -= price;
                Money?.Draw(Hud);
                World.Inventory.Presentation.Message(Data.Text(Sold));
                // Currency is taken before Select moves the item to the held owner.
                Select(cell);
            }
        }

        // Runs whether or not anything was bought, so the cells, panel and cursor always end in
        // step with the contents.
        Renumber(OwnerCombatant, State.SecondaryOwner);
        RedrawPanel();
        RefreshCursor();
        Hud.Refresh();
    }

    // Offers the held item's value and, when accepted, pays it (times the sets for items sold in sets) and frees the item.
    public void Sell()
    {
        bool holdingItem = State.HeldNode != Empty;
        if (holdingItem)
        {
            World.ItemHover.Describe(0);
        }

        // With nothing held the value falls back to Unsellable, so the same branch reports both an
        // empty hand and an item whose value word is 9999.
        var record = holdingItem ? Records.Item(ObjectGraphs.Node(State.HeldGraph, State.HeldNode).Index) : default;
        int value = holdingItem ? (ushort)CombatRecords.Word(record, ItemValue) : Unsellable;
        if (value == Unsellable)
        {
            World.Notice(Data.Text(CouldNotSell));
        }
        else
        {
            string text = Format(Data.Text(OfferFormat), value);
            // Only the first of the two buttons, the take-it answer, completes the sale.
            if (World.AskButtons(text, [Data.Text(TakeIt), Data.Text(LeaveIt)]) == TakenAnswer)
            {
                World.ItemUse.Presentation.SetPrompt(6001, 1);
                World.CellFrames.ResetFrames();
                // The payout multiplies by the 16-bit word at offset 2 of the record, only when
                // bit 2 of byte 15 of the item's template is set.
                ushort multiplier = (ushort)CombatRecords.Word(record, 2);
                var templateFlags = Records.Template(CombatRecords.Word(record, 10));
                bool each = (templateFlags[15] & 2) != 0;
                State.Currency += (uint)(each ? value * multiplier : value);
                // The held owner's whole graph is freed and HeldNode cleared, so the held item no
                // longer exists after the sale.
                World.Contents.Graphs.Free(State.HeldOwner);
                State.HeldNode = Empty;
                Money?.Draw(Hud);
                World.Inventory.Presentation.Message(Data.Text(Sold));
                World.ItemUse.Presentation.SetPrompt(World.Containers.HeldIcon(), 0);
            }
        }

        RefreshCursor();
        Hud.Refresh();
    }

    private void RefreshCursor()
    {
        // With a held item, the cursor shows its icon, input switches to mode 3 and legal cells
        // are marked; otherwise the plain prompt returns and cell frames are reset.
        if (Trade.HasHeldItem)
        {
            // A held item without an icon gets the one its container gives it.
            short node = ObjectGraphs.Node(State.HeldGraph, 0).Index;
            var record = Records.Item(node);
            if (CombatRecords.Word(record, IconField) == NoIcon)
            {
                // The icon is written back into the record at word offset IconField, so the lookup
                // happens only once per item.
                CombatRecords.SetWord(record, IconField, (short)World.Containers.ItemIcon(node));
            }

            World.ItemUse.Presentation.SetPrompt(World.Containers.HeldIcon(), 0);
            World.Engine.Input.Apply(HeldInputMode);
            World.CellFrames.MarkLegalCells();
        }
        else
        {
            World.ItemUse.Presentation.SetPrompt(6001, 1);
            World.CellFrames.ResetFrames();
        }
    }

    public int CellEvent(GuiMessage message)
    {
        // Uses the same control-to-cell mapping as PressCell; every path returns 0.
        short controlId = (short)(message.ControlId - ControlBase);
        int cell = controlId - FirstDisplayCell;
        if ((uint)cell >= Cells)
        {
            return 0;
        }

        CellRectangles.TryGet(InventoryWindow, controlId, out var rectangle);
        var use = World.ItemUse;
        var frames = World.ScreenWindow.Frames;
        bool occupied = CellNodes[cell] != Empty;
        switch (message[2])
        {
            case GuiPointerAction.Enter:
                // The frame is left alone while an open details popup overlaps the cell, so the
                // popup is not painted over.
                if (!use.DetailsOpen || !Covers(rectangle))
                {
                    // The affordability test compares the single value word with Currency, without
                    // the set count used for the actual price.
                    Presentation.DrawBitmap(frames, rectangle.Left, rectangle.Top, occupied && CombatRecords.Word(Records.Item(ObjectGraphs.Node(Graph, CellNodes[cell]).Index), ItemValue) <= State.Currency ? AffordableFrame : UnaffordableFrame, true);
                }

                if (occupied)
                {
                    Describe(controlId);
                }
                else
                {
                    World.Inventory.Presentation.Message(Data.Text(StoreText));
                }

                return 0;
            case GuiPointerAction.Leave:
                if (State.HeldNode != Empty)
                {
                    World.ItemHover.Describe(0);
                }

                if (!use.DetailsOpen || !Covers(rectangle))
                {
                    Presentation.DrawBitmap(frames, rectangle.Left, rectangle.Top, PlainFrame, true);
                }

                return 0;
            case GuiPointerAction.Press:
                // The pressed look is shown before the purchase logic runs, and PressCell then
                // redraws the panel over it.
                ShowPressed(rectangle, controlId, occupied);
                PressCell(message);
                return 0;
            case GuiPointerAction.Release:
                // Captured before ShowPressed runs, so the node index of the item is read from the
                // cell as it was pressed.
                int number = occupied ? ObjectGraphs.Node(Graph, CellNodes[cell]).Index : 0;
                ShowPressed(rectangle, controlId, occupied);
                if (occupied)
                {
                    RedrawCell(cell);
                    int left = PopupPlacement.Horizontal(rectangle.Left, DetailsOffset, DetailsPopupWidth);
                    int top = PopupPlacement.Vertical(rectangle.Top, DetailsOffset, DetailsPopupHeight);
                    // The popup is placed from the cell's top-left corner through PopupPlacement
                    // with an offset of 18 and a size of 111 by 67.
                    use.OpenDetails(number, left, top, 0);
                }

                Hud.Refresh();
                return 0;
            default:
                return 0;
        }
    }

    private void Describe(int number)
    {
        var hover = World.ItemHover;
        hover.SecondaryGraph = Graph;
        // The hover code gets its own copy of the six cell rows, so later renumbering does not
        // change what it already holds; its array must have room for six entries.
        CellNodes.CopyTo(hover.SecondaryNodes, 0);
        hover.Describe(number);
    }

    private void ShowPressed(GuiRectangle rectangle, int number, bool occupied)
    {
        // An open details popup is closed and the HUD redrawn before the pressed frame is drawn.
        if (World.ItemUse.DetailsOpen)
        {
            World.ItemUse.CloseDetails();
            Hud.Redraw();
        }

        Presentation.DrawBitmap(World.ScreenWindow.Frames, rectangle.Left, rectangle.Top, PressedFrame, false);
        if (occupied)
        {
            World.Inventory.DrawCellItem(number);
        }

        Hud.Refresh();
    }

    // Whether a corner of the cell lies within the open details popup.
    private bool Covers(GuiRectangle rectangle)
    {
        (int left, int top) = World.ItemUse.DetailsPosition;
        // Bounds are inclusive and compared as 16-bit values, with a box of 146 by 67; a popup at
        // (200, 50) covers a corner at (340, 100).
        bool Inside(int x, int y) => (short)left <= (short)x && (short)(left + DetailsWidth) >= (short)x && (short)top <= (short)y && (short)(top + DetailsHeight) >= (short)y;
        return Inside(rectangle.Left, rectangle.Top) || Inside(rectangle.Left, rectangle.Bottom) ||
               Inside(rectangle.Right, rectangle.Top) || Inside(rectangle.Right, rectangle.Bottom);
    }
}
