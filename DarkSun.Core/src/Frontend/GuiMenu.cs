/*
 * Lays out, hit-tests and draws a tree of menus whose items may open submenus loaded by resource
 * id. Layout positions the items and sizes the menu, then LayoutSubmenus loads each linked
 * submenu, sets its Owner and Root, and lays it out beside or below its item, recursing through
 * the whole tree. Submenu references and item bounds are filled in only by Layout, so HitTest,
 * DrawItem and the recursive walks depend on it having run. Items are records kept in a list, and
 * every change writes a modified copy back into it. Methods report failure as -1 and success as 0,
 * and recursive walks stop at the first child that fails.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace DarkSun.Core.Frontend;

public sealed class GuiMenu
{
    /// <summary>
    /// UnselectableFlag and DisabledFlag are tested against item flags; PlainFlag, StackedFlag and
    /// UniformWidthFlag are tested against the menu's own Flags.
    /// </summary>
    public const ushort UnselectableFlag = 0x4;
    public const ushort PlainFlag = 1;
    public const ushort DisabledFlag = 0x4;

    public GuiRectangle Bounds { get; set; }
    public uint Id { get; set; }
    public ushort Flags { get; set; }
    /// <summary>
    /// Index of the selected item. HitTest descends only into this item's submenu, and SetItemState
    /// treats -1 on a parent as meaning no child menu is open.
    /// </summary>
    public int Selected { get; set; }

    private readonly List<GuiMenuItem> _items = [];
    public IReadOnlyList<GuiMenuItem> Items => _items;

    public void Add(GuiMenuItem item) => _items.Add(item);

    /// <summary>
    /// The index is truncated to 16 bits before the range check, so -1 becomes 65535 and yields
    /// null. The name is filled in for every mode except HoverMode, which callers use when they
    /// need only the item.
    /// </summary>
    public GuiMenuItem? GetItem(int index, int mode, out string? name)
    {
        name = null;
        if ((ushort)index >= _items.Count)
            return null;
        var item = _items[(ushort)index];
        if (mode != HoverMode)
            name = item.Name;
        return item;
    }

    /// <summary>
    /// Sets hitMenu to this menu whenever the pointer lies inside its bounds, then scans the items
    /// in order. The first item under the pointer ends the scan with index set to it, or to -1 if
    /// the item carries UnselectableFlag. Only the selected item's submenu is searched; a nested
    /// hit overwrites hitMenu and index, though later items of this menu are still checked. Returns
    /// 0 unless a nested search returns -1.
    /// </summary>
    public int HitTest(int mouseX, int mouseY, int windowX, int windowY, ref GuiMenu? hitMenu, out int index)
    {
        index = -1;
        if (InsideWindowRectangle(Bounds, mouseX, mouseY, windowX, windowY))
            hitMenu = this;

        for (int i = 0; (ushort)_items.Count > i; i++)
        {
            var item = _items[i];
            if (InsideWindowRectangle(item.Bounds, mouseX, mouseY, windowX, windowY))
            {
                hitMenu = this;
                index = (item.Flags & UnselectableFlag) != 0 ? -1 : i;
                return 0;
            }
            if (item.SubmenuLink != 0 && Selected == i && item.Submenu is { } submenu
                && submenu.HitTest(mouseX, mouseY, windowX, windowY, ref hitMenu, out index) == -1)
            {
                return -1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Bounds are relative to the window origin and inclusive on every side, with all sums
    /// truncated to signed 16 bits. Example: windowX 10 with Left 5 and Right 20 accepts mouseX
    /// from 15 to 30.
    /// </summary>
    private static bool InsideWindowRectangle(GuiRectangle rectangle, int mouseX, int mouseY, int windowX, int windowY)
    {
        return (short)(windowX + rectangle.Left) <= (short)mouseX && (short)(windowX + rectangle.Right) >= (short)mouseX
            && (short)(windowY + rectangle.Top) <= (short)mouseY && (short)(windowY + rectangle.Bottom) >= (short)mouseY;
    }

    public const ushort StackedFlag = 0x2;
    public const ushort UniformWidthFlag = 0x4;
    public byte EntryWidthChars { get; set; }
    public object? Owner { get; set; }
    public GuiMenu? Root { get; set; }

    public const int BadOperationCode = 21;
    public const int EnableOperation = 1;
    public const int DisableOperation = 2;
    private const int KeepOperation = 0;

    private const int HoverMode = 1;
    private const int DisabledMode = 2;

    /// <summary>
    /// Places the menu at left/top and starts its items 3 pixels right and 2 down; a negative right
    /// or bottom means that edge is sized to fit the items. Plain menus sum item widths plus a pad
    /// of three space widths each, while other menus take the widest item and sum each height plus
    /// 2. Items advance downward under StackedFlag and rightward otherwise. Returns -1 when an icon
    /// can't be loaded or prepared, and otherwise the result of laying out the submenus.
    /// </summary>
    public int Layout(object window, int left, int top, int right, int bottom,
        IGuiMenuMetrics metrics, IGuiResources resources, GuiErrorState errors)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(errors);

        Bounds = Bounds with { Left = (short)left, Top = (short)top };
        var itemLeft = (short)(left + 3);
        var itemTop = (short)(top + 2);
        if ((short)right >= 0)
            Bounds = Bounds with { Right = (short)right };
        if ((short)bottom >= 0)
            Bounds = Bounds with { Bottom = (short)bottom };

        short maxWidth = 0;
        short maxHeight = 0;
        short separatorPad = 0;
        if ((Flags & PlainFlag) != 0)
            separatorPad = (short)(metrics.GlyphWidth((sbyte)' ') * 3);

        for (int i = 0; (ushort)_items.Count > i; i++)
        {
            var item = _items[i];
            item = item with { Bounds = item.Bounds with { Left = itemLeft, Top = itemTop } };
            _items[i] = item;

            var itemBytes = NameBytes(item.Name);
            short itemWidth = 0, itemHeight = 0;
            // An empty name, after cutting at NUL, adds no text width or height, so an icon-only
            // item is sized by its bitmap alone.
            if (itemBytes.Length != 0)
            {
                // With UniformWidthFlag every item is EntryWidthChars times the widest glyph; for
                // example, 8 chars at 6 pixels gives 48.
                itemWidth = (Flags & UniformWidthFlag) != 0
                    ? (short)(metrics.MaxGlyphWidth() * EntryWidthChars)
                    : (short)metrics.TextWidth(itemBytes);
                itemHeight = (short)metrics.FontHeight;
            }

            if (item.BitmapId != 0)
            {
                var bitmap = resources.LoadBitmap("ICON", item.BitmapId);
                // The loaded bitmap is stored on the item even when it is null, before the failure
                // return.
                item = item with { Bitmap = bitmap };
                _items[i] = item;
                if (bitmap is null)
                {
                    errors.Message = $"ICON {(ushort)item.BitmapId}";
                    return -1;
                }
                if (resources.Prepare(bitmap) != 0)
                    return -1;
                itemWidth = (short)(itemWidth + metrics.BitmapWidth(bitmap, 0));
                itemHeight = (short)(itemHeight + metrics.BitmapHeight(bitmap, 0));
            }

            if ((Flags & PlainFlag) != 0)
                maxWidth += (short)(itemWidth + separatorPad);
            else
            {
                if (itemWidth > maxWidth) maxWidth = itemWidth;
                maxHeight += (short)(itemHeight + 2);
            }

            _items[i] = _items[i] with
            {
                Bounds = _items[i].Bounds with
                {
                    Right = (short)(itemLeft + itemWidth),
                    Bottom = (short)(itemTop + itemHeight)
                }
            };

            if ((Flags & StackedFlag) != 0)
                itemTop = (short)(itemTop + itemHeight + 2);
            else
                itemLeft = (short)(itemLeft + itemWidth + separatorPad);
        }

        // Auto-sized edges add a 3-pixel inset on each side horizontally and 2 vertically.
        // Example: a non-plain menu with two 8-pixel items has maxHeight 20 and gets Bottom = Top
        // + 24; a plain menu leaves maxHeight at 0, so Bottom = Top + 4.
        if ((short)right < 0)
            Bounds = Bounds with { Right = (short)(Bounds.Left + maxWidth + 6) };
        if ((short)bottom < 0)
            Bounds = Bounds with { Bottom = (short)(Bounds.Top + maxHeight + 4) };

        return LayoutSubmenus(window, resources, metrics, errors);
    }

    /// <summary>
    /// Runs after the items are placed, because submenus are positioned from this menu's final
    /// Bounds and from each item's top.
    /// </summary>
    private int LayoutSubmenus(object window, IGuiResources resources, IGuiMenuMetrics metrics, GuiErrorState errors)
    {
        int priorSubmenu = -1;
        for (int i = 0; (ushort)_items.Count > i; i++)
        {
            var item = _items[i];
            if (item.SubmenuLink != 0)
            {
                var submenu = resources.LoadMenu(item.SubmenuLink);
                item = item with { Submenu = submenu };
                _items[i] = item;
                if (submenu is null)
                {
                    errors.Message = $"MENU {(ushort)item.SubmenuLink}";
                    return -1;
                }
                // Owner is still null on the top-level menu during this loop, because it is set to
                // the window only afterwards. Its direct submenus therefore get Root = this, and
                // deeper ones inherit that Root.
                submenu.Root = Owner is null ? this : Root;
                submenu.Owner = this;
                // Non-plain menus open a submenu to the right, one pixel past Bounds.Right at the
                // item's top; plain menus open it one pixel below Bounds.Bottom at the item's
                // left. Passing -1 for right and bottom makes the submenu size itself, and its own
                // Layout recurses into its submenus.
                var rc = (Flags & PlainFlag) == 0
                    ? submenu.Layout(window, (short)(Bounds.Right + 1), item.Bounds.Top, -1, -1, metrics, resources, errors)
                    : submenu.Layout(window, item.Bounds.Left, (short)(Bounds.Bottom + 1), -1, -1, metrics, resources, errors);
                if (rc == -1)
                    return -1;
            }

            // In non-plain menus each item rectangle is widened to the menu's inner width and its
            // top moved to one pixel below the previous item's bottom, or below Bounds.Top for the
            // first item, so the rows tile the menu. The last row is stretched down to
            // Bounds.Bottom - 1.
            if ((Flags & PlainFlag) == 0)
            {
                // priorSubmenu is set for every non-final item, so it holds the index of the
                // previous item whether or not that item has a submenu.
                var separatorTop = (short)(i != 0 && priorSubmenu >= 0 ? _items[priorSubmenu].Bounds.Bottom : Bounds.Top);
                var rect = item.Bounds with
                {
                    Left = (short)(Bounds.Left + 1),
                    Right = (short)(Bounds.Right - 1),
                    Top = (short)(separatorTop + 1)
                };
                if ((ushort)(_items.Count - 1) == i)
                    rect = rect with { Bottom = (short)(Bounds.Bottom - 1) };
                else
                    priorSubmenu = i;
                _items[i] = _items[i] with { Bounds = rect };
            }
        }

        // A menu laid out with no Owner, as the top-level one is, becomes owned by the window.
        // This must follow the loop so that the submenus above saw a null Owner and took this menu
        // as Root.
        if (Owner is null)
            Owner = window;

        return 0;
    }

    /// <summary>
    /// Prepares each stored item bitmap and recurses into loaded submenus in item order; the first
    /// nonzero Prepare or failed child returns -1.
    /// </summary>
    public int PrepareBitmaps(IGuiResources resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        for (int i = 0; (ushort)_items.Count > i; i++)
        {
            var item = _items[i];
            if (item.Bitmap != null && resources.Prepare(item.Bitmap) != 0)
                return -1;
            if (item.SubmenuLink != 0 && item.Submenu is { } submenu && submenu.PrepareBitmaps(resources) == -1)
                return -1;
        }

        return 0;
    }

    /// <summary>
    /// Latin-1 keeps one byte per character, and the name is cut at the first NUL, so Open followed
    /// by a NUL and x yields the four bytes of Open.
    /// </summary>
    private static byte[] NameBytes(string name)
    {
        byte[] bytes = Encoding.Latin1.GetBytes(name);
        int nul = Array.IndexOf(bytes, (byte)0);
        return nul >= 0 ? bytes[..nul] : bytes;
    }

    public bool IsFreed { get; private set; }

    /// <summary>
    /// Marks each loaded submenu as freed after its own submenus, depth first. This menu itself is
    /// not marked, and nothing is removed from the item list.
    /// </summary>
    public int FreeSubmenus()
    {
        for (int i = 0; (ushort)_items.Count > i; i++)
        {
            var item = _items[i];
            if (item.SubmenuLink != 0 && item.Submenu is { } submenu)
            {
                if (submenu.FreeSubmenus() == -1)
                    return -1;
                submenu.IsFreed = true;
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns the first item with the command id, or null with index -1 when none matches;
    /// submenus are not searched.
    /// </summary>
    public GuiMenuItem? FindItemByCommand(ushort commandId, out int index)
    {
        for (int i = 0; (ushort)_items.Count > i; i++)
        {
            if (_items[i].CommandId == commandId)
            {
                index = i;
                return _items[i];
            }
        }

        index = -1;
        return null;
    }

    /// <summary>
    /// Depth-first search of this menu and its loaded submenus for a menu Id, with the result
    /// placed in found. A non-null found passed in stops the walk after the first submenu, so
    /// callers pass null. Returns -1 only when a nested search does.
    /// </summary>
    public int FindById(ushort id, ref GuiMenu? found)
    {
        if (id == Id)
        {
            found = this;
            return 0;
        }

        for (int i = 0; (ushort)_items.Count > i; i++)
        {
            var item = _items[i];
            if (item.SubmenuLink != 0 && item.Submenu is { } submenu)
            {
                if (submenu.FindById(id, ref found) != 0)
                    return -1;
                if (found != null)
                    return 0;
            }
        }

        return 0;
    }


    /// <summary>
    /// Draws one item's text and bitmap. The mode selects the hover look and also picks the bitmap
    /// frame. An index missing from the list draws nothing and still returns 0.
    /// </summary>
    public int DrawItem(int index, int mode, GuiMenuHover hover, int screenRight,
        GuiColors colors, IGuiWidgetPainter shapes, IGuiTextPainter text)
    {
        ArgumentNullException.ThrowIfNull(colors);
        ArgumentNullException.ThrowIfNull(shapes);
        ArgumentNullException.ThrowIfNull(text);

        // KeepOperation is 0, not HoverMode, so GetItem also returns the name.
        var item = GetItem(index, KeepOperation, out var name);
        if (item is null)
            return 0;

        var bytes = Encoding.Latin1.GetBytes(name ?? "");
        if (bytes.Length != 0)
        {
            bool plain = (Flags & PlainFlag) != 0;
            int x = plain ? item.Bounds.Left : (short)(item.Bounds.Left + 3);
            int y = plain ? item.Bounds.Top : (short)(item.Bounds.Top + 2);

            // Color slot 6 marks disabled items, 4 the highlight and 5 normal text. A non-hover
            // draw still highlights the item the hover record points at with the hover flag, and
            // any item whose submenu is open.
            int color;
            if ((item.Flags & DisabledFlag) != 0)
                color = colors[6];
            else if (mode == HoverMode)
                color = colors[4];
            else
            {
                color = hover.Target == this && (ushort)hover.Index == (ushort)index && hover.Flag == HoverMode
                    ? colors[4]
                    : colors[5];
                if (item.SubmenuLink != 0 && Selected == index)
                    color = colors[4];
            }

            // In non-plain menus a name starting with '-' is drawn as a dotted separator; plain
            // menus print it as text.
            if (bytes[0] == (byte)'-' && !plain)
                DrawSeparator(item, screenRight, color, shapes);
            else
                DrawText(item, bytes, x, y, color, colors, text);
        }

        if (item.BitmapId != 0 && item.Bitmap is { } bitmap)
        {
            // The mode doubles as the frame index, falling back to frame 0 when it exceeds the
            // bitmap's frame count.
            int frame = shapes.FrameCount(bitmap) < (short)mode ? 0 : (short)mode;
            shapes.DrawBitmap(item.Bounds.Left, item.Bounds.Top, 0, bitmap, frame);
        }

        return 0;
    }

    private void DrawSeparator(GuiMenuItem item, int screenRight, int color, IGuiWidgetPainter shapes)
    {
        // When screenRight is above 319 the rule is 2-pixel dashes every 4 pixels; otherwise it is
        // single points every 2 pixels, along the item's vertical middle. Example: Left 10 with
        // step 2 draws segments 11-12, 15-16 and so on, each ending no later than Bounds.Right -
        // 1.
        int step = (short)screenRight > 319 ? 2 : 1;
        short y = (short)(item.Bounds.Top + ((short)(item.Bounds.Bottom - item.Bounds.Top) >> 1));
        short right = (short)Bounds.Right;
        for (short x = (short)(Bounds.Left + 1); right > x; x = (short)(x + step * 2))
        {
            if (step == 1)
                shapes.Point(x, y, color);
            else
            {
                short pointEnd = (short)(step + x - 1);
                shapes.Line(x, y, (short)(right - 1) > pointEnd ? pointEnd : (short)(right - 1), y, color);
            }
        }
    }

    /// <summary>
    /// Only a hotkey equal to the first byte is highlighted: that byte is drawn in slot 4 and the
    /// rest in the item color, as with Save and hotkey S. Any other nonzero hotkey leaves the whole
    /// name as the plain prefix, and a zero hotkey draws it in one call.
    /// </summary>
    private static void DrawText(GuiMenuItem item, byte[] bytes, int x, int y, int color, GuiColors colors, IGuiTextPainter text)
    {
        if (item.Hotkey == 0)
        {
            text.DrawText(x, y, 253, (short)color, bytes);
            return;
        }

        int to = bytes.Length;
        int hotkey = 0, after = 0;
        if (item.Hotkey == bytes[0])
        {
            to = 0;
            hotkey = 1;
            after = bytes.Length - 1;
        }

        if (to != 0)
        {
            var prefix = bytes.AsSpan(0, to);
            text.DrawText(x, y, 253, (short)color, prefix);
            x = (short)(x + text.TextWidth(prefix));
        }

        if (hotkey != 0)
        {
            var accent = bytes.AsSpan(to, hotkey);
            text.DrawText(x, y, 253, colors[4], accent);
            x = (short)(x + text.TextWidth(accent));
        }

        if (after != 0)
            text.DrawText(x, y, 253, (short)color, bytes.AsSpan(to + hotkey, after));
    }

    /// <summary>
    /// Finds the menu anywhere in the window's menu trees, then the item by command, and applies
    /// the operation: Enable clears DisabledFlag, Disable sets it, and Keep only redraws. An
    /// unknown operation sets BadOperationCode and returns -1 with nothing changed.
    /// </summary>
    public static int SetItemState(GuiOpenWindow window, int menuId, int commandId, int operation,
        GuiMenuHover hover, int screenRight,
        GuiDrawServices draw, GuiClipState clips, GuiErrorState errors)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(draw);
        ArgumentNullException.ThrowIfNull(clips);
        ArgumentNullException.ThrowIfNull(errors);

        var menu = window.FindMenu(menuId, errors);
        if (menu is null)
            return -1;
        var item = menu.FindItemByCommand((ushort)commandId, out int itemIndex);
        if (item is null)
            return -1;

        int mode;
        switch ((short)operation)
        {
            case EnableOperation:
                menu.ChangeFlags(itemIndex, flags => (ushort)(flags & ~DisabledFlag));
                mode = HoverModeOf(menu, itemIndex, hover);
                break;
            case DisableOperation:
                menu.ChangeFlags(itemIndex, flags => (ushort)(flags | DisabledFlag));
                mode = DisabledMode;
                break;
            case KeepOperation:
                mode = HoverModeOf(menu, itemIndex, hover);
                break;
            default:
                errors.Code = BadOperationCode;
                return -1;
        }

        // A submenu's flags are updated, but the submenu is redrawn only while its parent's
        // selected item opens it; otherwise the call returns 0 with nothing drawn.
        if (menu.Root != null)
        {
            if (menu.Owner is not GuiMenu parent || parent.Selected == -1)
                return 0;
            var parentItem = parent.GetItem(parent.Selected, HoverMode, out _);
            if (parentItem is null)
                return -1;
            if (parentItem.SubmenuLink == 0 || !ReferenceEquals(parentItem.Submenu, menu))
                return 0;
        }

        // The cursor is erased before the draw and redrawn after it, with clipping suspended
        // around the draw.
        draw.Cursor.EraseIfPagesAgree();
        clips.Suspend();
        if (menu.DrawItem(itemIndex, mode, hover, screenRight, draw.Colors, draw.Shapes, draw.Text) != 0)
            return -1;
        clips.Resume();
        draw.Cursor.DrawIfPagesAgree();
        return 0;
    }

    /// <summary>
    /// Gives HoverMode when the hover record targets this index of this menu, and 0 for a normal
    /// draw otherwise.
    /// </summary>
    private static int HoverModeOf(GuiMenu menu, int index, GuiMenuHover hover)
    {
        return hover.Target != menu || hover.Index != index ? 0 : HoverMode; // HoverMode
    }

    /// <summary>
    /// The item is replaced by an updated copy, so it must be written back into the list for the
    /// change to stick.
    /// </summary>
    private void ChangeFlags(int index, Func<ushort, ushort> change)
    {
        var item = _items[index];
        _items[index] = item with { Flags = change(item.Flags) };
    }
}
