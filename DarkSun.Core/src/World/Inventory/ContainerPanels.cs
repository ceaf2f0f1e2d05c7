using System;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>The container display: the 6-cell pouch and pack panels, drawn when an
/// opened item turns out to be a container.</summary>
public sealed class ContainerPanels
{
    // The pictures that mark an opened container.
    private PieceBitmaps pieces;

    public ContainerPanels(GameWorld world, PieceBitmaps pieces)
    {
        this.pieces = pieces;
        World = world ?? throw new ArgumentNullException(nameof(world));
    }

    public GameWorld World { get; }
    public GuiControls? Window { get; set; }

    private CharacterInventory Inventory => World.Inventory;
    private InventoryState State => Inventory.State;
    private GuiControls RequiredWindow => Window
        ?? throw new InvalidOperationException("The inventory window is not open (3B6A:003C is null).");

    // The pouch opens as the 13002 screen and the pack as 13003.
    public const int PouchContainer = 13002;
    public const int PackContainer = 13003;
    /// <summary>
    /// Control 11248 + k maps to cell 36 + k and 11254 + k to cell 42 + k. This matches
    /// OpenFromControl's control − 11216 + 4 (11248 − 11216 + 4 = 36).
    /// </summary>
    public const int PackFirstControl = 11248;
    public const int PouchFirstControl = 11254;
    public const uint ContainerCellHandler = 445768u;
    public const uint CharacterCellHandler = 444145u;
    private const int NoCell = -1;
    private const int RegionCells = 6;
    private const int FirstPackCell = 36;             // pack walk: cells 36..41
    private const int FirstPouchCell = 42;            // pouch walk: cells 42..47
    private const int ClassNibble = 15;
    private const int PackClass = 5;
    private const int OpenedStatus = 102;
    private const int ClosedStatus = 160;
    private const int SetBits = 1;
    private const int MarkerOffset = 18;
    private const uint ObjectTypes = 99;

    /// <summary>Opens the container in the given cell, if it holds one.</summary>
    public bool Open(int cell)
    {
        short[] cellMap = State.CellMap;
        // An empty cell holds -1 in the map, so there is nothing to open.
        if (cellMap[cell] == NoCell)
        {
            return false;
        }

        byte[] graph = State.CharacterGraphs[State.SelectedActor];
        short node = cellMap[cell];
        int c16 = new ContentEntry(graph, node).Index;
        ushort scriptId = (ushort)CombatRecords.Word(World.CombatRecords.Item(c16), 10);
        // The short-circuit keeps Template from being asked for ids of 9999 or more. The 8 bit of
        // template byte 15 marks a container.
        if (scriptId >= 9999 || (World.CombatRecords.Template(scriptId)[ClassNibble] & 8) == 0)
        {
            return false;                             // not a container
        }

        // Both panels are closed first, so only the one opened here has its open flag set
        // afterwards.
        CloseBoth();
        // A low nibble of 5 in template byte 8 means a pack. Every other class opens as a pouch.
        int container = (World.CombatRecords.Template(scriptId)[8] & ClassNibble) == PackClass
            ? PackContainer : PouchContainer;
        DrawOpeningMarker(container);
        DrawOpenedMarker(container);
        if (container == PouchContainer)
        {
            State.PouchOpen = true;
            State.PouchCell = (short)cell;
        }
        else
        {
            State.PackOpen = true;
            State.PackCell = (short)cell;
            // A pack opened from inside the pouch remembers it as its parent.
            State.ContainerParent = ContainerOf(graph, node) != 0 ? State.PouchCell : (short)0;
        }

        // The rebuild must come before the loop, which reads State.CellMap afresh rather than the
        // earlier local.
        Inventory.Rebuild(State.SelectedActor);
        GuiControls window = RequiredWindow;
        int firstArranged = container == PouchContainer ? PouchFirstControl : PackFirstControl;
        int closeFirst = container == PouchContainer ? PackFirstControl : PouchFirstControl;
        int openStart = container == PouchContainer ? FirstPouchCell : FirstPackCell;
        // The opened region's six controls get the container handler and opened status, and the
        // other region's get the character handler and closed status. For a pouch that is controls
        // 11254..11259 drawing cells 42..47.
        for (int offset = 0; offset < RegionCells; offset++)
        {
            window.SetUserData(firstArranged + offset, ContainerCellHandler);
            window.ChangeStatus(firstArranged + offset, OpenedStatus, SetBits);
            window.SetUserData(closeFirst + offset, CharacterCellHandler);
            window.ChangeStatus(closeFirst + offset, ClosedStatus, SetBits);
            Inventory.DrawCell(openStart + offset);
            Inventory.DrawSecondaryFrame(openStart + offset);
            if (State.CellMap[openStart + offset] != NoCell)
            {
                Inventory.Presentation.DrawCellItem(openStart + offset);
            }
        }
        return true;
    }

    /// <summary>The window's container message handler: opens the cell of the control
    /// the message names.</summary>
    public void OpenFromControl(ReadOnlySpan<short> message) => Open(message[1] - 11216 + 4);

    /// <summary>Closes both containers.</summary>
    public void CloseBoth() { ClosePack(); ClosePouch(); }

    public void ClosePack()
    {
        State.PackOpen = false;
        // Only the user data is zeroed; the controls' status bits are left as they are.
        ClearUserData(PackFirstControl);
    }

    public void ClosePouch()
    {
        State.PouchOpen = false;
        ClearUserData(PouchFirstControl);
    }

    private void ClearUserData(int first)
    {
        // This throws when Window is null, so closing a container needs the window open.
        GuiControls window = RequiredWindow;
        for (int offset = 0; offset < RegionCells; offset++)
        {
            window.SetUserData(first + offset, 0);
        }
    }

    /// <summary>The picture that marks an opening container: 5 for the pouch, 7 for the pack.</summary>
    public void DrawOpeningMarker(int container) => DrawMarker(container == PouchContainer ? 5 : 7);

    /// <summary>The picture that marks an opened container: 4 for the pouch, 6 for the pack.</summary>
    public void DrawOpenedMarker(int container) => DrawMarker(container == PouchContainer ? 4 : 6);

    private void DrawMarker(int picture)
    {
        var (x, y) = CellRectangles.PanelCorner(RequiredWindow);
        // The marker sits 18 units right of and below the panel corner.
        pieces.Draw(picture, x + MarkerOffset, y + MarkerOffset, 0);
    }

    /// <summary>The six-cell reader pass.</summary>
    public int RebuildSixCell()
    {
        World.Containers.Rebuild();
        // Always 0, whatever the rebuild does.
        return 0;
    }

    /// <summary>Climbs past the enclosing type-22 entries and returns the parent reached.</summary>
    private int ContainerOf(byte[] graph, int node)
    {
        ObjectLayout layout = World.Objects.Layout;
        // node > 0 stops at the root. The < 99 test keeps layout.Type within its type range. The
        // parent returned is that of the first entry that is not type 22.
        while (node > 0
               && (uint)new ContentEntry(graph, node).Field < ObjectTypes
               && layout.Type(new ContentEntry(graph, node).Field) == 22)
        {
            node = new ContentEntry(graph, node).Parent;
        }

        return new ContentEntry(graph, node).Parent;
    }
}
