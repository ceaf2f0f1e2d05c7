/*
 * Rebuilds the screen clip regions. First it collects the frontmost window's open menu chain into
 * MenuClip and limits it to the desktop. Then it hands out the rest of the desktop to windows from
 * front to back, so each window's clip excludes menus and any window in front of it. Windows with
 * flag 4 are skipped throughout. Finally it can load the front window's origin and clip into the
 * draw context.
 */
using System.Collections.Generic;

namespace DarkSun.Core.Frontend;

public sealed class GuiWindowClips(
    GuiWindowList windows,
    GuiClipState state,
    IGuiDrawContext context)
{
    public const int KeepContextFlag = 0x0400;

    private const ushort EntrySkipFlag = 0x8000;
    private const short NoSelection = -1;

    private readonly GuiWindowList _windows = windows
        ?? throw new System.ArgumentNullException(nameof(windows));
    private readonly GuiClipState _state = state
        ?? throw new System.ArgumentNullException(nameof(state));
    private readonly IGuiDrawContext _context = context
        ?? throw new System.ArgumentNullException(nameof(context));

    public int Recompute(int guiFlags)
    {
        _state.MenuClip.Clear();

        List<GuiOpenWindow> windows = _windows.Windows;
        GuiOpenWindow? active = _windows.Active;

        // Only the front window's menus are counted, and only when that window lacks flag 4.
        // Entries with the skip bit are ignored.
        if (windows.Count > 0 && (windows[0].Flags & 4) == 0)
        {
            foreach (GuiWindowEntry entry in windows[0].Entries)
            {
                if ((entry.Flags & EntrySkipFlag) != 0 || entry.Tag != "MENU")
                    continue;

                GuiMenu? submenu;
                // Walks from each menu to the submenu of its selected item, adding every level's
                // bounds. The walk stops at a menu with no selection or an item without a submenu.
                for (GuiMenu? menu = entry.Resource as GuiMenu; menu is not null; menu = submenu)
                {
                    GuiRectangle local = menu.Bounds;
                    // Menu bounds are moved by the Active window's position, or by 0,0 when no
                    // window is active.
                    GuiRectangle screen = GuiRectangles.Offset(
                        in local, active?.X ?? 0, active?.Y ?? 0);

                    if (GuiRegion.UnionRectangle(
                            _state.MenuClip, screen, _state.MenuClip) == -1)
                        return -1;

                    GuiMenuItem? item = menu.Selected == NoSelection
                        ? null
                        : menu.GetItem(menu.Selected,
                            mode: 1,
                            out _);
                    submenu = item?.Submenu;
                }
            }
        }

        GuiRegion.Intersect(_state.MenuClip, _state.Desktop, _state.MenuClip);

        var availableRegion = new GuiRegion();
        GuiRegion.Copy(_state.Desktop, availableRegion);
        GuiRegion.SubtractRegion(availableRegion, _state.MenuClip, availableRegion);

        // Front-to-back order matters. With two overlapping windows, the front one gets its whole
        // frame, and the back one gets its frame minus the front one's clip and the menus.
        for (int index = 0; index < windows.Count; index++)
        {
            GuiOpenWindow window = windows[index];
            if ((window.Flags & 4) != 0)
                continue;

            GuiRectangle frame = window.Frame;
            GuiRectangle screenFrame = GuiRectangles.Offset(in frame, window.X, window.Y);

            if (window.Clip.SetToRectangle(screenFrame) == -1
                || GuiRegion.Intersect(
                    window.Clip, availableRegion, window.Clip) == -1
                || GuiRegion.SubtractRegion(
                    availableRegion, window.Clip, availableRegion) == -1)
            {
                return -1;
            }

            // Only index 0 can set the context. If that window was skipped for flag 4, the context
            // is left unchanged.
            if ((guiFlags & KeepContextFlag) == 0 && index == 0)
            {
                _context.SetOrigin(window.X, window.Y);
                _context.LoadClip(window.Clip);
            }
        }

        return 0;
    }
}
