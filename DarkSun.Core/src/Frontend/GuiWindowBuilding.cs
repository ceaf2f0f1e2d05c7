/*
 * Opens a window at a screen position and builds its contents, and looks up open windows by id.
 * Build rejects a window that would extend past the screen edge, then puts it at the front of
 * Windows. It then sets up the body bitmaps, loads each entry's resource through the loader and
 * hands it to BuildEntry, which attaches accelerator tables, controls, buttons, menus and edit
 * boxes. The first failure stops the build with -1. Find and State search the Windows list, which
 * GuiWindowClips also walks front to back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DarkSun.Core.Frontend;

public sealed record GuiEboxResource(
    GuiEbox Box,
    GuiControlRecord Control);

public sealed record GuiWindowBuildServices(
    IGuiWindowResources Loader,
    IGuiResources Resources,
    IGuiMenuMetrics Metrics,
    IGuiControlPainter ControlPainter,
    GuiErrorState Errors,
    GuiDispatcher Dispatcher,
    int ScreenRight,
    int ScreenBottom);

public sealed class GuiWindowList
{
    /// <summary>
    /// Stored in the shared error state when the window does not fit on the screen.
    /// </summary>
    public const int WindowTooLargeCode = 26;

    /// <summary>
    /// State clears the low five bits, which State reports through its 0x1f mask, and OpenState is
    /// written into them. The hotkey, accelerator and color flags lie above those bits and survive
    /// the reset.
    /// </summary>
    private const ushort StateMask = 0xffe0;
    private const ushort OpenState = 2;
    private const ushort HotkeysFlag = 0x0040;
    private const ushort AcceleratorsFlag = 0x0080;
    private const ushort SecondColorsFlag = 0x2000;

    public int Build(
        GuiOpenWindow window,
        int x,
        int y,
        GuiWindowBuildServices services)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(services);
        GuiErrorState errors = services.Errors;

        // The sums are compared as 16-bit unsigned values. With ScreenRight 319, x 300 and width
        // 40, 320 < 340, so the window is too wide. A negative x whose sum is still negative wraps
        // to a large number and is also rejected.
        bool tooWide = unchecked(
            (ushort)(services.ScreenRight + 1)
            < unchecked((ushort)(x + window.Body.Width)));
        bool tooTall = unchecked(
            (ushort)(services.ScreenBottom + 1)
            < unchecked((ushort)(y + window.Body.Height)));

        if (tooWide || tooTall)
        {
            errors.Code = WindowTooLargeCode;
            return -1;
        }

        // The new window goes in first, before any resource is loaded. Index 0 is the window that
        // Recompute treats as frontmost and that State uses as its search scope.
        Windows.Insert(0, window);

        window.X = unchecked((short)x);
        window.Y = unchecked((short)y);
        // Frame is local to the window, with its origin at 0,0. The screen position is kept
        // separately in X and Y.
        window.Frame = GuiRectangles.Set(
            0,
            0,
            window.Body.Width,
            window.Body.Height);

        int bitmapResult = GuiControls.InitializeBitmaps(
            window.Body, services.Resources, errors, out GuiControlRecord bodyControl);
        // The body is replaced with the record from InitializeBitmaps even when that call reports
        // a failure.
        window.Body = bodyControl;
        if (bitmapResult != 0)
            return -1;

        foreach (GuiWindowEntry entry in window.Entries)
        {
            // Entries are loaded and built in list order. A missing resource puts the tag and
            // 16-bit id into the error message and ends the build.
            entry.Resource = services.Loader.Read(entry.Tag, entry.Id);
            if (entry.Resource is null)
            {
                errors.Message = $"{entry.Tag} {unchecked((ushort)entry.Id)}";
                return -1;
            }

            if (BuildEntry(window, entry, services) != 0)
                return -1;
        }

        // Example: flags 0x00c5 become 0x00c0 | 2 = 0x00c2.
        window.Flags = unchecked((ushort)((window.Flags & StateMask) | OpenState));
        window.MessageCallback = services.Dispatcher.GlobalHandler;
        // Build leaves both control callbacks unset, so the GuiWindowCallbacks setters only take
        // effect when called after Build.
        window.AfterControlsCallback = null;
        window.BeforeControlsCallback = null;
        return 0;
    }

    /// <summary>
    /// Returns 0 or -1. Tags it does not recognize are skipped and count as success.
    /// </summary>
    private static int BuildEntry(
        GuiOpenWindow window,
        GuiWindowEntry entry,
        GuiWindowBuildServices services)
    {
        switch (entry.Tag)
        {
            case "ACCL":
                window.Accelerators.Add((GuiAcceleratorTable)entry.Resource!);
                window.Flags |= AcceleratorsFlag;
                return 0;

            case "APFM":
            {
                GuiControlRecord control = AddControl(
                    window, (GuiControlRecord)entry.Resource!);
                return window.Controls.Place(
                    control, window, entry.Left, entry.Top, services.ControlPainter) == -1
                    ? -1
                    : 0;
            }

            case "BUTN":
            {
                GuiControlRecord control = AddControl(
                    window, (GuiControlRecord)entry.Resource!);
                if (window.Controls.InitializeButton(
                    control,
                    window,
                    entry.Left,
                    entry.Top,
                    services.Resources,
                    services.Metrics,
                    services.Errors) == -1)
                {
                    return -1;
                }

                // The button is fetched again by tag and id because InitializeButton may store a
                // different record. Update with a `with` copy also yields a new record, which
                // replaces the local one.
                control = window.Controls.Find(control.Tag, control.Id);
                // The second color set is used only when the body has DrawFlags bit 1 set and the
                // button has DrawFlags bit 0 clear.
                if ((window.Body.DrawFlags & 0b10) != 0
                    && (control.DrawFlags & 1) == 0)
                {
                    control = window.Controls.Update(
                        control, current => current with
                        {
                            Flags = unchecked((ushort)(current.Flags | SecondColorsFlag))
                        });
                }

                if (control.Hotkey != 0)
                    window.Flags |= HotkeysFlag;
                return 0;
            }

            case "MENU":
            {
                var menu = (GuiMenu)entry.Resource!;
                if (menu.Layout(
                    window,
                    entry.Left,
                    entry.Top,
                    entry.Right,
                    entry.Bottom,
                    services.Metrics,
                    services.Resources,
                    services.Errors) == -1)
                {
                    return -1;
                }

                // The owner link and the bounds in entry.Result are set only after Layout
                // succeeds.
                menu.Owner = window;
                window.Menus.Add(menu);
                entry.Result = menu.Bounds;
                return 0;
            }

            case "EBOX":
            {
                // An edit box resource pairs a box with its control. The control joins the
                // window's controls, and the entry's resource then becomes the box itself.
                GuiEboxResource resource = (GuiEboxResource)entry.Resource!;
                AddControl(window, resource.Control);
                resource.Box.ControlId = resource.Control.Id;
                entry.Resource = resource.Box;
                if (resource.Box.Create(
                    window,
                    entry.Left,
                    entry.Top,
                    services.Resources,
                    services.Errors) == -1)
                    return -1;

                entry.Result = resource.Box.TextArea;
                return 0;
            }
            default:
                return 0;
        }
    }

    /// <summary>
    /// Adds the record only when that same instance is not already present, so a shared record
    /// never appears twice.
    /// </summary>
    private static GuiControlRecord AddControl(
        GuiOpenWindow window,
        GuiControlRecord record)
    {
        if (!window.Controls.All.Any(current => ReferenceEquals(current, record)))
            window.Controls.Add(record);
        return record;
    }

    public GuiOpenWindow? Active { get; set; }

    /// <summary>
    /// Only checks scope for null. The search covers the whole Windows list from the front, and the
    /// id is cut to 16 bits, so 0x10005 matches a window with id 5.
    /// </summary>
    public GuiOpenWindow? Find(GuiOpenWindow? scope, int id)
    {
        if (scope is null)
            return null;

        uint wanted = unchecked((ushort)id);
        foreach (GuiOpenWindow current in Windows)
        {
            if (current.Id == wanted)
                return current;
        }

        return null;
    }

    /// <summary>
    /// Returns 1 when no window has the id, including when the list is empty and the scope is null.
    /// Returns 0x10 for the active window, and the window's low five state bits otherwise.
    /// </summary>
    public int State(int id)
    {
        GuiOpenWindow? window = Find(Windows.FirstOrDefault(), id);
        if (window is null)
            return 1;

        if (ReferenceEquals(Active, window))
            return 0x10;

        return window.Flags & 0x1f;
    }

    public List<GuiOpenWindow> Windows { get; } = new();
}
