/*
 * Draws the whole inventory screen for the selected party member and returns 0. Draw runs these
 * steps in a fixed order: the stats panel or the secondary cells, the status bar and money, the
 * name box and header, one row per roster slot, the portrait and mode buttons, the open pack or
 * pouch cells, and the cell frames. It ends with the hand cursor and a window refresh. When a
 * portrait click is already running, Draw treats the call as a refresh and skips the parts that
 * stay on screen: the first input-mode switch, the second bar piece, the money bar, the portraits
 * and the mark buttons. It reads all of its state from the shared GameWorld, mainly the inventory
 * state and the combat records.
 */
using DarkSun.Core.Frontend;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Inventory;

/// <summary>The inventory screen's dependencies.</summary>
public sealed record InventoryScreenParts(
    IPieceBitmapResources Resources, MoneyBar Money, InventoryStatsPanel Stats, PartyPortraits Frame,
    ContainerPanels Panels, PortraitBox Portraits, Func<int> ModeButton, Action<int, int> SelectCursor);

/// <summary>Shows the items, the panes and the party for the selected character (routine 3).</summary>
public sealed class InventoryScreenDraw
{
    /// <summary>Party-member portrait controls 11300 ... 11303.</summary>
    public const int PortraitControl = 11300;

    /// <summary>Input-mode buttons 11309 ... 11312.</summary>
    public const int ModeRow = 11309;

    /// <summary>Mark buttons 11313 ... 11316.</summary>
    public const int MarkRow = 11313;

    /// <summary>The selected member's name box.</summary>
    public const int NameBox = 4003;

    /// <summary>The header control.</summary>
    public const int HeaderControl = 11318;

    /// <summary>The portrait input mode.</summary>
    public const int InputMode = 4;

    private const int BarResource = 13000; // the status bar
    /// <summary>
    /// The vertical step between party rows, so member 2's portrait is drawn at y = 2 * 48 + 6 =
    /// 102, its hit points at 134 and its status line at 140.
    /// </summary>
    private const int RowHeight = 48; // one row of a character
    private const int SelectedColor = 47; // the name of the character whose items are shown
    private const int OtherColor = 52;
    private const int PortraitX = 13;
    private const int PortraitY = 6;
    private const int HitPointsX = 27; // the hit points under the portrait
    private const int HitPointsY = 38;
    private const int StatusX = 1; // the status line at the bottom of the member's row
    private const int StatusY = 44;
    private const byte MarkedFlag = 0x20;
    /// <summary>
    /// The pack region covers cells 36 to 41 and the pouch region covers cells 42 to 47.
    /// </summary>
    private const int RegionCells = 6; // cells in one item region
    private const int FirstPackCell = 36;
    private const int FirstPouchCell = 42;
    /// <summary>
    /// Marks an empty entry in the cell map and a hand holding no node.
    /// </summary>
    private const int NoCell = -1;
    private const int IconField = 12; // the item's icon

    private const int InactiveText = 6174; // the placeholder for an empty roster slot
    private const int DefaultCursorKind = 1; // nothing is held in the hand
    private const int HeldCursorKind = 0; // an item is in the hand

    private readonly GameWorld _world;
    private readonly InventoryScreenParts _parts;

    /// <summary>Shows the inventory for members <paramref name="world"/> tracks.</summary>
    public InventoryScreenDraw(GameWorld world, InventoryScreenParts parts)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _parts = parts ?? throw new ArgumentNullException(nameof(parts));
    }

    private InventoryState State => _world.Inventory.State;

    private PartsData Data => _world.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>Routine 3.</summary>
    public int Draw(IWindowCanvas window)
    {
        ArgumentNullException.ThrowIfNull(window);

        // A running portrait click means the screen is already built, so only the parts that can
        // change are redrawn.
        bool refresh = _world.Screens.PortraitClickRunning;
        if (!refresh)
        {
            window.SetMode(InputMode);
        }

        // A secondary owner of 9999 shows the stats panel; any other value first renumbers the
        // secondary cells from their current owner to that owner and then redraws them.
        if (State.SecondaryOwner == 9999)
        {
            _parts.Stats.Draw(window);
        }
        else
        {
            _world.SecondaryCells.Renumber(_world.SecondaryCells.OwnerCombatant, State.SecondaryOwner);
            _world.SecondaryCells.RedrawPanel();
        }

        IPieceBitmap? bar = _parts.Resources.Read(BarResource, firstFrameOnly: false);
        if (bar is not null)
        {
            bar.Draw(53, 3, 1);
            if (!refresh)
            {
                bar.Draw(46, 161, 3);
            }
        }

        if (!refresh)
        {
            _parts.Money.Draw(window);
        }

        CombatRecords records = _world.CombatRecords;
        short selected = State.SelectedActor;
        // A nonzero word at offset 16 of the character record marks an occupied roster slot; an
        // empty slot shows the placeholder text instead of a name.
        string name = CombatRecords.Word(records.Character(selected), 16) != 0
            ? Name(records)
            : Data.Text(InactiveText);

        window.SetTextBox(NameBox, name);
        _world.HudText.DrawHeader(window, HeaderControl, name);

        // The roster has four slots, and each one is drawn, including empty ones, so their buttons
        // get disabled.
        for (int member = 0; member < 4; member++)
        {
            Member(window, records, member, selected, refresh);
        }

        // Control state 4 highlights the selected member's portrait and the current mode button.
        window.Controls.SetState(PortraitControl + selected, 4);
        window.Controls.SetState(ModeRow + _parts.ModeButton(), 4);
        _parts.Frame.DrawFrame();

        // The region and the cells must be drawn before the frames, because the frames are laid
        // over the cells that RefreshCells has just drawn.
        OpenRegion();
        _world.Inventory.RefreshCells(selected);
        if (State.HeldNode == NoCell)
        {
            _world.CellFrames.ResetFrames();
        }
        else
        {
            _world.CellFrames.MarkLegalCells();
        }

        // The mode is set again here because the first switch is skipped during a refresh.
        window.SetMode(InputMode);
        Cursor(records);
        window.Refresh();
        return 0;
    }

    private string Name(CombatRecords records)
    {
        // An active actor of zero or more takes precedence over the selected actor, so the name
        // can belong to someone other than the member whose items are shown.
        short shown = _world.Screens.ActiveActor >= 0 ? _world.Screens.ActiveActor : State.SelectedActor;
        // The name is read from at most 18 bytes starting at offset 40 of the combatant record, up
        // to its terminator.
        return GameText.CString(records.Combatant(shown).Slice(40, 18));
    }

    private void Member(IWindowCanvas window, CombatRecords records, int member, int selected, bool refresh)
    {
        GuiControls controls = window.Controls;

        if (CombatRecords.Word(records.Character(member), 16) == 0)
        {
            // An empty roster slot.
            controls.SetState(PortraitControl + member, 1);
            // The portrait control is put through state 1 and then left in state 0, while the mode
            // and mark buttons of the empty slot stay in state 1.
            controls.SetState(PortraitControl + member, 0);
            controls.SetState(ModeRow + member, 1);
            controls.SetState(MarkRow + member, 1);
            return;
        }

        Span<byte> combatant = records.Combatant(member);
        // Bit 0x20 of combatant byte 33 marks the member, and this is only checked on a full draw.
        if (!refresh && (combatant[33] & MarkedFlag) != 0)
        {
            controls.SetState(MarkRow + member, 4); // a marked member shows it marked
        }

        window.SetTextColor(selected != member ? OtherColor : SelectedColor);

        if (!refresh)
        {
            _parts.Portraits.Draw(combatant, PortraitX, member * RowHeight + PortraitY);
        }

        // Hit points are redrawn even during a refresh, because they can change while the screen
        // is open.
        new SheetNumbers(Data).HitPoints(window, records.Character(member), combatant, HitPointsX, member * RowHeight + HitPointsY, 255);
        _world.StatusText.Draw(member, StatusX, member * RowHeight + StatusY);
    }

    private void OpenRegion()
    {
        // The pack takes precedence over the pouch, so if both are open only the pack's cells are
        // shown.
        if (State.PackOpen)
        {
            Region(13003, FirstPackCell);
            return;
        }

        if (State.PouchOpen)
        {
            Region(13002, FirstPouchCell);
            return;
        }

        _parts.Frame.DrawPortrait(); // nothing open: the selected member's portrait in their place
    }

    private void Region(int picture, int first)
    {
        _parts.Panels.DrawOpenedMarker(picture);
        for (int node = 0; node < RegionCells; node++)
        {
            _world.Inventory.DrawCell(first + node);
            // Every cell's frame is drawn, but an item is drawn only where the cell map holds an
            // entry.
            if (State.CellMap[first + node] != NoCell)
            {
                _world.Inventory.DrawCellItem(first + node);
            }
        }
    }

    private void Cursor(CombatRecords records)
    {
        // With an empty hand the cursor uses picture 6001 and cursor kind 1.
        if (!_world.ItemTrade.HasHeldItem)
        {
            _parts.SelectCursor(6001, DefaultCursorKind);
            return;
        }

        int item = _world.Containers.HeldFirstItem();
        Span<byte> record = records.Item(item);
        // An icon field of 9999 is filled in from the container's icon before the held cursor is
        // chosen, so the item record keeps that icon afterwards.
        if (CombatRecords.Word(record, IconField) == 9999)
        {
            CombatRecords.SetWord(record, IconField, _world.Containers.ItemIcon(item));
        }

        _parts.SelectCursor(_world.Containers.HeldIcon(), HeldCursorKind);
    }
}
