/*
 * Holds an open window's state: position, flags, controls, callbacks, and a list of tag-and-id
 * entries through which its edit boxes and menus are found. Lookups scan the entries in order and,
 * on a miss, set error code 16 and a message naming the tag and id. The button methods change a
 * control record through Controls.Update and redraw it. SetButtonLabel does this inside a saved
 * drawing context that is clipped to the window and offset to its origin.
 */
namespace DarkSun.Core.Frontend;

public sealed class GuiOpenWindow
{
    public const int ShownFlags = 24;
    private const int ButtonDrawMode = 2;

    /// <summary>
    /// The clip starts as a region over a full-range rectangle, and SetButtonLabel loads it before
    /// drawing.
    /// </summary>
    public GuiRegion Clip { get; } = FullRange();
    public GuiRectangle Frame { get; set; }
    public GuiControlRecord? Body { get; set; }
    public List<GuiWindowEntry> Entries { get; } = [];
    public uint Id { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public ushort Flags { get; set; }
    public Func<GuiMessage, int>? MessageCallback { get; set; }
    public Func<GuiOpenWindow, int>? AfterControlsCallback { get; set; }
    public Func<GuiOpenWindow, int>? BeforeControlsCallback { get; set; }
    public GuiControls Controls { get; }
    public List<GuiMenu> Menus { get; } = [];
    public List<GuiAcceleratorTable> Accelerators { get; } = [];

    public GuiOpenWindow(GuiControls controls) => Controls = controls;

    private static GuiRegion FullRange()
    {
        GuiRegion region = new();
        region.SetToRectangle(new GuiRectangle(0, UInt16.MaxValue, 0x7fff, UInt16.MaxValue));
        return region;
    }

    public GuiEbox? FindEbox(int id, GuiErrorState errors)
    {
        ArgumentNullException.ThrowIfNull(errors);
        // The id is compared as 16 bits, so -1 searches for 65535.
        uint expected = (ushort)id;
        foreach (var entry in Entries)
        {
            // A matching entry whose resource is not an edit box returns null without setting an
            // error.
            if (entry.Tag == "EBOX" && entry.Id == expected)
                return entry.Resource as GuiEbox;
        }

        errors.Code = 16;
        errors.Message = $"EBOX {(ushort)id}";
        return null;
    }

    public GuiMenu? FindMenu(int id, GuiErrorState errors)
    {
        ArgumentNullException.ThrowIfNull(errors);
        uint expected = (ushort)id;
        foreach (var entry in Entries)
        {
            // Top-level menus match by entry id. Otherwise each menu tree is searched for a nested
            // menu with that Id, and a failed nested search ends the scan with the not-found
            // error.
            if (entry.Tag != "MENU")
                continue;
            if (entry.Id == expected)
                return entry.Resource as GuiMenu;

            GuiMenu? hit = null;
            if (entry.Resource is GuiMenu menu)
            {
                if (menu.FindById((ushort)id, ref hit) != 0)
                    break;
                if (hit != null)
                    return hit;
            }
        }

        errors.Code = 16;
        errors.Message = $"MENU {(ushort)id}";
        return null;
    }

    public string? Title { get; set; }
    public const ushort HiddenFlag = 4;
    public const ushort HotkeysFlag = 64;
    public const ushort AcceleratorsFlag = 128;
    public const ushort SavedSurfaceFlag = 16384;
    public const ushort ModalFlag = 256;
    public short SavedSurface { get; set; }

    /// <summary>
    /// A redraw happens only while Flags shares a bit with ShownFlags, which is 8 or 16.
    /// </summary>
    private const ushort RedrawStates = ShownFlags;

    public int SetButtonLabel(int id, string text, GuiDrawServices draw, GuiControlRecord? underMouse, GuiErrorState errors)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(draw);
        ArgumentNullException.ThrowIfNull(errors);

        // The drawing context is saved first and restored on every return path, so the caller's
        // clip and origin survive.
        var saved = new SavedDrawContext();
        draw.Context.Save(saved);
        draw.Context.LoadClip(Clip);
        draw.Context.SetOrigin(X, Y);

        var button = Controls.Button(id);
        if (button is null)
        {
            errors.ReportMissingButton(id);
            draw.Context.Restore(saved);
            return -1;
        }

        // The label keeps the button's current length, capped at 255. The new text is cut to that
        // width and at any NUL, then padded back to it with NULs. Example: a 6-character label set
        // to Cancel! becomes Cancel, and set to OK it becomes OK plus four NULs.
        int width = Math.Min(button.Label.Length, 255);
        string copied = text.Length > width ? text[..width] : text;
        int terminator = copied.IndexOf('\0');
        if (terminator >= 0)
            copied = copied[..terminator];
        button = Controls.Update(button, record => record with { Label = copied.PadRight(width, '\0') });
        if ((Flags & RedrawStates) != 0 && Controls.DrawButton(button, ButtonDrawMode, underMouse, draw) != 0)
        {
            draw.Context.Restore(saved);
            return -1;
        }
        draw.Context.Restore(saved);
        return 0;
    }

    /// <summary>
    /// Unlike SetButtonLabel, this draws without setting up a clip or origin, and it redraws
    /// regardless of the window's shown flags.
    /// </summary>
    public int SetButtonIcon(int id, int icon, IGuiResources resources, GuiDrawServices draw,
        GuiControlRecord? underMouse, GuiErrorState errors)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(draw);
        ArgumentNullException.ThrowIfNull(errors);

        var button = Controls.Button(id);
        if (button is null)
        {
            errors.ReportMissingButton(id);
            return -1;
        }

        ushort iconId = (ushort)icon;
        // Icon id 0, taken as 16 bits, leaves the button unchanged and succeeds.
        if (iconId == 0)
            return 0;
        var bitmap = resources.LoadBitmap("ICON", iconId);
        if (bitmap is null)
        {
            errors.Message = $"ICON {iconId}";
            return -1;
        }

        // A bitmap that fails Prepare returns -1 without touching the button.
        if (resources.Prepare(bitmap) != 0)
            return -1;
        button = Controls.Update(button, record => record with { Icon = bitmap, IconId = iconId });
        return Controls.DrawButton(button, ButtonDrawMode, underMouse, draw);
    }
}

/// <summary>
/// An entry keyed by a type tag and an id, holding the resource it resolves to; a null tag throws.
/// </summary>
public sealed class GuiWindowEntry
{
    public GuiWindowEntry(string tag, uint id)
    {
        Tag = tag ?? throw new ArgumentNullException(nameof(tag));
        Id = id;
    }

    public string Tag { get; }
    public uint Id { get; }
    public object? Resource { get; set; }
    public short Left { get; set; }
    public short Top { get; set; }
    public short Right { get; set; }
    public short Bottom { get; set; }
    public GuiRectangle Result { get; set; }
    public ushort Flags { get; set; }
}
