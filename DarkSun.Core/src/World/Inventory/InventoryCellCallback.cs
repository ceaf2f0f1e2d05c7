using DarkSun.Core.Frontend;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.PartyScreens;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// The command-bar cell panel (BIAS.C:1302-1580): hover describes the item and frames the slot, press
/// primes an item drag, right-press inspects the item or opens a container.
/// </summary>
public sealed class InventoryCellCallback
{
    private readonly GameWorld _world;
    private readonly CellCallbackServices _services;

    private const int NoNode = -1;
    private const int IconField = 0x0C;
    private const int HeldCursorKind = 0;
    private const int SceneInputMode = 4;

    /// <summary>The first named cell frame; a worn cell adds its index.</summary>
    private const int FirstNamedFrame = 5;

    private const int FirstControl = 11216;
    private const int FirstCell = 4;
    private const int LastWornCell = 17;
    private const int PackFirstTextCell = 30;
    private const int OtherTextCell = 36;
    private const int PouchTextCell = 42;
    private const int PouchText = 0x1845;
    private const int OtherText = 0x1849;
    private const int PackText = 0x184D;
    private const int CarriedText = 0x1853;
    private const int ClassMaskField = 0x10;
    private const int MemberMaskField = 0x12;

    /// <summary>`ob_cell(&vz, &vo, &vn)`: the GAME seg241 binding (CRP:4561-4590).</summary>
    public InventoryCellCallback(GameWorld world, CellCallbackServices services)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    private InventoryState State => _world.Inventory.State;

    private PartsData Data => _world.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    private IPartyPresentation Presentation => _world.PartyPresentation;

    /// <summary>`seg235_04FD:0008`. Always returns zero.</summary>
    public int Message(GuiMessage message)
    {
        // Control 11216 is cell 4, and each further control is the next cell.
        var cell = message.ControlId - FirstControl + FirstCell;
        // Without an inventory window, or when the cell has no rectangle, the empty rectangle is
        // used for frames and cover checks.
        var hidden = new GuiRectangle();
        var inventory = _services.Inventory();
        if (inventory is not null)
        {
            CellRectangles.TryGet(inventory.Controls, cell, out hidden);
        }

        // Codes 2 and 4 mean enter and leave, and 32 and 128 mean press and right-press. Other
        // codes do nothing.
        switch ((int)message[2])
        {
            case 2:
                Entered(cell, hidden);
                break;

            case 4:
                Left(cell, hidden);
                break;

            case 64:
                // Pressed does nothing until this flag is set, and nothing in this class clears
                // it.
                _world.SpellWindow.GroupPictureArmed = true;
                break;

            case 32:
                Pressed(message, cell, hidden);
                break;

            case 128:
                RightPressed(message, cell, hidden);
                break;
        }

        return 0;
    }

    private const int DetailsWidth = 146;
    private const int DetailsHeight = 67;

    private bool InDetails(int x, int y)
    {
        var (left, top) = _world.ItemUse.DetailsPosition;
        // Both edges are inclusive, so the details box spans 147 by 68 points from its position.
        return left <= x && left + DetailsWidth >= x && top <= y && top + DetailsHeight >= y;
    }

    /// <summary>
    /// A cell counts as covered when any of its corners falls inside the open details box. Covered
    /// cells get no hover or leave frame, so the box is not painted over.
    /// </summary>
    private bool Covered(GuiRectangle r) =>
        _world.ItemUse.DetailsOpen
        && (InDetails(r.Left, r.Top) || InDetails(r.Left, r.Bottom)
            || InDetails(r.Right, r.Top) || InDetails(r.Right, r.Bottom));

    private bool HoldsItem => State.HeldNode != NoNode;

    /// <summary>`it_cell_info(screen, cell)` (CRP:978) is the item template rather than the cell.</summary>
    private int HeldItem => new ContentEntry(State.HeldGraph, State.HeldNode).Index;

    /// <summary>`ob_valid(id, icon, 0)`: the item container validator.</summary>
    private bool Accepts(int cell) => _world.Inventory.Validate(HeldItem, cell, 0) != 0;

    /// <summary>The frame drawn while a cell is pressed.</summary>
    public const int PressedFrame = 3;

    /// <summary>The frame left behind where the held item can be placed.</summary>
    public const int LeaveAcceptFrame = 4;

    /// <summary>The plain frame left behind when the pointer leaves a cell.</summary>
    public const int LeaveFrame = 5;

    /// <summary>BIAS.C:1309-1321: the frame under the pointer; 8 where the held item can be placed.</summary>
    public const int HoverFrame = 7;
    public const int HoverAcceptFrame = 8;

    private void Entered(int cell, GuiRectangle r)
    {
        if (!Covered(r))
        {
            var frame = HoldsItem && Accepts(cell) ? HoverAcceptFrame : HoverFrame;
            Presentation.DrawSlotFrame(r.Left, r.Top, frame);
        }

        // `if (icon_cell_map[cell] != NONE) describe(cell); else gui_message(empty_name(cell))`
        // (CRP:1311-1321).
        if (State.CellMap[cell] != NoNode)
        {
            _world.ItemHover.Describe(cell);
        }
        else
        {
            _world.Inventory.Presentation.Message(EmptyCellText(cell));
        }
    }

    /// <summary>BIAS.C:1283-1291.</summary>
    private string EmptyCellText(int cell)
    {
        // Checks run from the highest cell down: 42 and up is pouch, 36-41 other, 31-35 pack,
        // 18-30 carried, and 17 and below the cell's own name.
        if (cell >= PouchTextCell)
        {
            return Data.Text(PouchText);
        }

        if (cell >= OtherTextCell)
        {
            return Data.Text(OtherText);
        }

        if (cell > PackFirstTextCell)
        {
            return Data.Text(PackText);
        }

        if (cell > LastWornCell)
        {
            return Data.Text(CarriedText);
        }

        return _world.Inventory.Tables?.CellName(cell)
            ?? throw new InvalidOperationException("The inventory tables are not loaded (LoadExecutableTables).");
    }

    /// <summary>BIAS.C:1321-1325.</summary>
    private void Left(int cell, GuiRectangle r)
    {
        if (Covered(r))
        {
            return;
        }

        Presentation.DrawSlotFrame(r.Left, r.Top, HoldsItem && Accepts(cell) ? 4 : FirstNamedFrame);
    }

    /// <summary>`draw_frame(&ui, x, y, icons, n)` (CRP:1325/1343-1398) - blit one cell frame.</summary>
    private void Blit(GuiRectangle r, int frame)
    {
        // With no frames loaded, the blit is skipped without error.
        if (_world.ScreenWindow.Frames is { } frames)
        {
            Presentation.DrawBitmap(frames, r.Left, r.Top, frame, false);
        }
    }

    /// <summary>BIAS.C:1342-1355: a new press closes the read-mode detail window and shows the inventory.</summary>
    private void CloseDetails()
    {
        if (_world.ItemUse.DetailsOpen)
        {
            _world.ItemUse.CloseDetails();
            if (_services.Active() is { } window)
            {
                _services.Gui.ShowWindow(window);
            }
        }
    }

    private void Pressed(GuiMessage message, int cell, GuiRectangle r)
    {
        if (!_world.SpellWindow.GroupPictureArmed)
        {
            return;
        }

        // Details close before the pressed frame is drawn, and the frame is presented before the
        // click runs, so the press shows first.
        CloseDetails();
        Blit(r, PressedFrame);
        _services.Display.Present();

        _world.Screens.CellClick(message.ControlId, message[2], 0);

        var inventory = _services.Inventory();
        if (inventory is null)
        {
            return;
        }

        // Stats are redrawn only when no secondary graph is set.
        if (_world.ItemHover.SecondaryGraph is null)
        {
            _services.DrawStats(inventory);
        }

        // After the click, a held item gets the hover frame back, or frame 8 if the cell accepts
        // it.
        if (HoldsItem)
        {
            Blit(r, Accepts(cell) ? HoverAcceptFrame : HoverFrame);
        }

        _services.Display.Present();
    }

    private void RightPressed(GuiMessage message, int cell, GuiRectangle r)
    {
        // The item index comes from the selected member's graph and is read before the container
        // is opened.
        var holds = State.CellMap[cell] != NoNode;
        var item = holds
            ? new ContentEntry(State.CharacterGraphs[State.SelectedActor], State.CellMap[cell]).Index
            : 0;

        CloseDetails();
        Blit(r, PressedFrame);
        if (holds)
        {
            _world.Inventory.DrawCellItem(cell);
        }

        _services.Display.Present();

        // The open result is taken before the frame is restored. The named frame is cell + 5, so
        // an empty cell 4 gets frame 9.
        var opened = _services.OpenContainer(cell);

        // An empty worn cell gets its named frame back; any other cell gets frame 0.
        Blit(r, cell <= LastWornCell && !holds ? cell + FirstNamedFrame : 0);

        if (!holds)
        {
            Finish();
            return;
        }

        _world.Inventory.DrawCellItem(cell);
        // An opened container ends here, so no details window opens for it.
        if (opened)
        {
            Finish();
            return;
        }

        var template = (ushort)CombatRecords.Word(_world.CombatRecords.Item(item), 10);
        // The last argument is 1 when the selected member may use the item, and 0 otherwise.
        _world.ItemUse.OpenDetails(item, r.Left, r.Top, Usable(template) ? 1 : 0);

        // A held item keeps its cursor; an icon still at the default handle is filled in first.
        if (_world.ItemTrade.HasHeldItem)
        {
            var held = _world.Contents.Gather(State.HeldOwner, State.HeldGraph)[0].Index;
            var part = _world.CombatRecords.Item(held);
            if ((ushort)CombatRecords.Word(part, IconField) == 9999)
            {
                CombatRecords.SetWord(part, IconField, _world.Containers.ItemIcon(held));
            }

            _services.SelectCursor(_world.Containers.HeldIcon(), HeldCursorKind);
        }

        Finish();
    }

    /// <summary>Back to scene input mode, then present.</summary>
    private void Finish()
    {
        // Every right-press path ends here, so input always returns to mode 4.
        _services.SetInputMode(SceneInputMode);
        _services.Display.Present();
    }

    /// <summary>BIAS.C:1552-1577: whether the selected member may use the item template.</summary>
    private bool Usable(int template)
    {
        // Any secondary owner other than 9999 rules use out.
        if (State.SecondaryOwner != 9999)
        {
            return false;
        }

        // While the register mode is nonzero, only the register-selected member may use items.
        if (State.SelectedActor != _world.Registers.SelectedActor && _world.Registers.Mode != 0)
        {
            return false;
        }

        // Templates at or above 9999 skip the class check.
        if (template >= 9999)
        {
            return true;
        }

        // The item is usable when the template's class mask shares a bit with the member's mask:
        // 0x0006 and 0x0004 share 0x0004.
        return (CombatRecords.Word(_world.CombatRecords.Template(template), ClassMaskField)
            & CombatRecords.Word(_world.CombatRecords.Character(State.SelectedActor), MemberMaskField)) != 0;
    }
}

/// <summary>The window services the cell callback uses.</summary>
public sealed record CellCallbackServices(
    GuiManager Gui,
    IGuiDisplay Display,
    Func<GuiOpenWindow?> Active,
    Func<IWindowCanvas?> Inventory,
    Action<int, int> SelectCursor,
    Action<int> SetInputMode,
    Action<IWindowCanvas> DrawStats,
    Func<int, bool> OpenContainer);
