using DarkSun.Content.Gff;
using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>
/// The Gui seat of the <see cref="IItemUsePresentation"/> surface: the item-details popup over its fixed
/// template, the item description, and the six-cell container window.
/// </summary>
internal sealed class GuiItemUse : IItemUsePresentation, IItemUseScreens
{
    private readonly GuiStack _stack;
    private readonly GuiInventoryKit _kit;
    private readonly GameWorld _world;
    private readonly GuiCharacterScreens _screens;
    private readonly GuiInventoryPresentation _presentation;

    /// <summary>The details host, registered once over the item-use details callback.</summary>
    private readonly GuiItemDetailsHost _host;
    private readonly ItemDetailsPanel _panel;

    private const int DetailsTemplate = 15502;
    private const int ContainerTemplate = 13501;

    /// <summary>The container template's cell handle (one handle, six cells).</summary>
    private const uint ContainerCellHandle = 0x5B1DC;

    /// <summary>The container window handle.</summary>
    private const uint ContainerWindowHandle = 0x5BB18;

    private const int ContainerCellMask = 0x10066;
    private const int FirstContainerCell = 11213;
    private const int ContainerCells = 6;
    private const int ContainerBackdrop = 13008;
    private const int ItemIconField = 12;                // a combat record's icon field
    private const int BoxSize = 16;

    /// <summary>The details window's mask.</summary>
    private const int DetailsMask = 0xE0;

    /// <summary>The details popup's anchor offset from the click position.</summary>
    private const int DetailsAnchor = 18;
    private const int DetailsWidth = 111;                // template 15502
    private const int DetailsHeight = 67;
    private const int DetailsLowest = 117;               // at or below it the popup moves up
    private const int DetailsLowTop = 97;                // 117 - 20
    private const int DetailsInputMode = 6;
    private const int InventoryInputMode = 4;

    /// <summary>The container window's position when the player is out of view.</summary>
    private const int ContainerDefaultX = 89;
    private const int ContainerDefaultY = 54;
    private const int ContainerPlaceWidth = 140;     // the container template's width
    private const int ContainerPlaceHeight = 90;     // its height
    private const int ViewWidth = 320;               // the displayed view surface
    private const int ViewHeight = 200;
    private const int ContainerCellFrame = 2;            // the cell frame's bitmap

    public GuiItemUse(GuiCharacterScreens screens, GuiStack stack, GameWorld world, GuiInventoryPresentation presentation)
    {
        _screens = screens;
        _stack = stack;
        _kit = stack.Inventory;
        _world = world;
        _presentation = presentation;
        _host = _kit.Details(world);
        // Reading Pieces builds the piece table, which throws when the kit has no parts data.
        _panel = new ItemDetailsPanel(world, _host) { Pieces = _kit.Pieces };
        // Every cell shares this handle, so the control id tells the cells apart; the corner reads
        // (0, 0) when no container is open or the cell is not found.
        _kit.Handles.Register(ContainerCellHandle, message =>
            world.Containers.Callback(message.ControlId, message[2],
                                      CellCorner(message.ControlId).X, CellCorner(message.ControlId).Y));
        _kit.Handles.Register(ContainerWindowHandle, message => world.ContainerWindow.Callback(Words(message)));
    }

    public DarkSun.Core.Frontend.GuiOpenWindow? Container => _container;
    private DarkSun.Core.Frontend.GuiOpenWindow? _container;

    /// <summary>The cell's control corner in screen terms: the window position plus the control offsets.</summary>
    private (int X, int Y) CellCorner(int control)
    {
        GuiControlRecord? cell = _container?.Controls.Find("APFM", control);
        return cell is null ? (0, 0) : (_container!.X + cell.Left, _container.Y + cell.Top);
    }

    /// <summary>The open details window.</summary>
    public DarkSun.Core.Frontend.GuiOpenWindow? Details => _details;
    private DarkSun.Core.Frontend.GuiOpenWindow? _details;

    /// <summary>
    /// Opens the details window at the computed position: the mode switch, the paint callbacks, the handle
    /// over the detail button, then the window shown and its canvas refreshed.
    /// </summary>
    public void OpenDetailsWindow(int item, int x, int y)
    {
        // Only one details popup is kept; an open one closes first.
        CloseDetailsWindow();
        int left = PopupPlacement.Horizontal(x, DetailsAnchor, DetailsWidth);
        int top = PopupPlacement.Vertical(y, DetailsAnchor, DetailsHeight);
        // A top at 117 or lower moves up to 97: a computed top of 120 becomes 97.
        if (top >= DetailsLowest) top = DetailsLowTop;

        _stack.SetInputMode(DetailsInputMode);
        DarkSun.Core.Frontend.GuiOpenWindow? window = _stack.OpenWindow(DetailsTemplate, left, top,
                                                                       message => _world.ItemUse.DetailsCallback(Words(message)));
        // A refused window leaves no details popup recorded.
        if (window is null) return;

        _details = window;
        GuiWindowCanvas canvas = _kit.Canvas(window);
        // Both paint callbacks fetch the canvas per call; the canvas table hands back the same one
        // for this window.
        window.BeforeControlsCallback = shown => _panel.DrawBackground(_kit.Canvas(shown));
        window.AfterControlsCallback = shown => _panel.Redraw(_kit.Canvas(shown));
        // Control 15200 is the detail button, tied to the shared details handle.
        GuiControls.SetControlData(window.Controls, 15200, GuiItemDetailsHost.DetailsHandle, DetailsMask);
        _stack.Manager.ShowWindow(window);
        canvas.Refresh();
    }

    public void CloseDetailsWindow()
    {
        if (_details is not { } window) return;
        // Cleared before closing, so ShowScreen sees no details popup and a repeated close returns
        // early.
        _details = null;
        _stack.Manager.CloseWindow(window, null);
        // The inventory input mode comes back only while a screens window exists.
        if (_screens.Window is not null) _stack.SetInputMode(InventoryInputMode);
        ShowScreen();
    }

    /// <summary>The open description window.</summary>
    public DarkSun.Core.Frontend.GuiOpenWindow? Description => _description;
    private DarkSun.Core.Frontend.GuiOpenWindow? _description;

    public bool DescriptionOpen => _description is not null;

    /// <summary>Closes the item-description popup and shows the surviving inventory screen again.</summary>
    public void CloseDescription()
    {
        if (_description is not { } window) return;
        _description = null;
        _stack.Manager.CloseWindow(window, null);
        ShowScreen();
    }

    /// <summary>Shows the screens window again once no popup is open.</summary>
    private void ShowScreen()
    {
        // The container window does not hold the screen back; only the two popups do.
        if (_screens.Window is { } screen && _details is null && _description is null)
            _stack.Manager.ShowWindow(screen);
    }

    /// <summary>
    /// Opens the container window at its computed placement, with the cell handles, the window's user
    /// data and the paint callbacks.
    /// </summary>
    public void OpenContainerWindow(int owner)
    {
        // One container window at a time; a second open replaces the first.
        CloseContainerWindow();
        (int x, int y) = ContainerPlace();
        DarkSun.Core.Frontend.GuiOpenWindow? window = _stack.OpenWindow(ContainerTemplate, x, y,
                                                                       message => _world.ContainerWindow.Callback(Words(message)));
        if (window is null) return;

        _container = window;
        // Cells 11213 to 11218, all on one handle and one mask.
        for (int cell = FirstContainerCell; cell < FirstContainerCell + ContainerCells; cell++)
            GuiControls.SetControlData(window.Controls, cell, ContainerCellHandle, ContainerCellMask);
        window.Controls.SetUserData(13201, ContainerWindowHandle);
        // The backdrop draws at the window's top-left before the controls, so the cells paint over
        // it.
        window.BeforeControlsCallback = shown => { _kit.DrawPicture(ContainerBackdrop, 0, shown.X, shown.Y); return 0; };
        window.AfterControlsCallback = shown => DrawContainerCells(shown);
        _stack.Manager.ShowWindow(window);
    }

    /// <summary>
    /// The container window's position: placed by the player's sprite when the player is within the view,
    /// the default position otherwise.
    /// </summary>
    private (int X, int Y) ContainerPlace()
    {
        short player = _world.Engine.Input.CursorSource;
        Viewport view = _world.Engine.View;
        // A negative source wraps past 320 in the unsigned compare, so it also takes the default
        // position.
        if ((uint)player >= ViewWidth) return (ContainerDefaultX, ContainerDefaultY);

        (ushort positionX, ushort positionY) = _world.Actors.CachedPosition(player);
        ushort viewLeft = (ushort)view.X, viewTop = (ushort)view.Y;
        // The bounds are strict: a player exactly on the view's left or top edge counts as out of
        // view. The sums wrap as 16-bit unsigned.
        if (positionX <= viewLeft || (ushort)(viewLeft + ViewWidth) <= positionX
            || positionY <= viewTop || (ushort)(viewTop + ViewHeight) <= positionY)
            return (ContainerDefaultX, ContainerDefaultY);

        (short originX, short originY) = _world.Actors.SpriteOrigin(player);
        (sbyte bitmapWidth, sbyte bitmapHeight) = _world.Actors.BitmapSize(player);
        // Placement is in view coordinates, offset by the sprite's bitmap size, for a 140 by 90
        // window.
        int x = PopupPlacement.Horizontal((short)(originX - view.X), bitmapWidth, ContainerPlaceWidth);
        int y = PopupPlacement.Vertical((short)(originY - view.Y), bitmapHeight, ContainerPlaceHeight);
        return (x, y);
    }

    public void CloseContainerWindow()
    {
        if (_container is not { } window) return;
        _container = null;
        _stack.Manager.CloseWindow(window, null);
        ShowScreen();
    }

    /// <summary>Shows the open container window again, which repaints it through its callbacks.</summary>
    public void RedrawContainer()
    {
        if (_container is { } window) _stack.Manager.ShowWindow(window);
    }

    /// <summary>
    /// The window's paint callback: draws each cell's frame, then the bitmap of the item the cell holds,
    /// centred in the cell or clipped to it.
    /// </summary>
    private int DrawContainerCells(DarkSun.Core.Frontend.GuiOpenWindow window)
    {
        InventoryState state = _world.Inventory.State;
        // The contents are gathered again on every paint.
        ContentList contents = _world.Contents.Gather(state.SixCellOwner, state.SixCellGraph);

        for (int index = 0; index < ContainerCells; index++)
        {
            GuiControlRecord? cell = window.Controls.Find("APFM", FirstContainerCell + index);
            if (cell is null) continue;
            int left = window.X + cell.Left, top = window.Y + cell.Top;
            // The frame draws first, so the icon lands over it.
            _kit.Pieces.Draw(GuiInventoryPresentation.FrameSet, left, top, ContainerCellFrame);
            // A node outside the gathered contents leaves the cell with only its frame.
            if (state.SixCellNodes[index] < 0 || state.SixCellNodes[index] >= contents.Count) continue;
            ushort icon = (ushort)CombatRecords.Word(_world.CombatRecords.Item(contents[state.SixCellNodes[index]].Index), ItemIconField);
            // Icons 0 and 9999 leave the cell empty too.
            if (icon is 0 or 9999) continue;
            if (_kit.Resources.ReadBitmap(icon, false) is not { } bitmap) continue;
            int width = bitmap.Width(0), height = bitmap.Height(0);
            GuiSurfaceDrawing drawing = _stack.Drawing;
            if (width <= BoxSize && height <= BoxSize)
                drawing.DrawBitmap(_kit.Page, (short)(left + ((BoxSize - width) >> 1) + 1),
                                   (short)(top + ((BoxSize - height) >> 1) + 1), 0, bitmap.Bitmap, 0);
            else
            {
                // oversized icons clip to the cell
                short clip = drawing.CreateSubSurface(_kit.Page, left + 1, top + 1, left + BoxSize, top + BoxSize);
                // A refused sub-surface skips only this cell.
                if (clip < 0) continue;
                drawing.DrawBitmap(clip, left + 1, top + 1, 0, bitmap.Bitmap, 0);
                drawing.DeleteSurface(clip);
            }
        }

        return 0;
    }

    public void SetDetailsButton(int control, bool enabled)
    {
        // only a changed state redraws the button
        if (_details is not { } window) return;
        // Enabled is state 0, disabled 1.
        if (window.Controls.SetState(control, enabled ? 0 : 1) != 0) return;
        _stack.RedrawShownButton(window, control);
    }

    public void RedrawDetails(bool alternateDisplay)
    {
        if (_details is { } window) _stack.Manager.ShowWindow(window);
    }

    public void DescribeItem(int counter)
    {
        // one description at a time: an open one is closed first
        CloseDescription();
        ItemDescription description = new(_world, _host);
        description.Show(counter);
        // Null when the description's canvas is not a Gui canvas, so DescriptionOpen then reads
        // false.
        _description = (description.Window as GuiWindowCanvas)?.Window;
    }

    public void SetPrompt(int id, int flag) => _stack.CursorImages.Select(id, flag);

    public void Message(string text) => _presentation.Message(text);

    public void CloseStatistics()
    {
        // Closes only when statistics is the screen showing.
        if (_screens.Screen == CharacterScreen.Statistics) _screens.Close();
    }

    public void CloseInventory()
    {
        if (_screens.Screen == CharacterScreen.Inventory) _screens.Close();
    }

    public void RefreshInventory(int actor)
    {
        if (_screens.Screen == CharacterScreen.Inventory)
        {
            // The actor is selected before the refresh, so the refresh draws that actor's
            // inventory.
            _world.Inventory.SelectActor((short)actor);
            _screens.Refresh();
        }
    }

    private static short[] Words(GuiMessage message) => [.. message.ToArray().Select(word => (short)word)];
}
