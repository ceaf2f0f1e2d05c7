using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;
using GuiInventoryKit = DarkSun.Presentation.Gui.Inventory.GuiInventoryKit;

namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>
/// The GUI command-line's implementation of the inventory page's canvas face: one
/// open GUI window, whose retained form draws and whose records stay paintable
/// (<c>gui_command_line</c> and the flowerbox and data box it relied on).
/// </summary>
public sealed partial class GuiWindowCanvas : IWindowCanvas
{
    private readonly GuiInventoryKit _kit;

    public GuiWindowCanvas(GuiInventoryKit kit, GuiOpenWindow window)
    {
        // Both collaborators are required; every canvas member reads through them.
        _kit = kit ?? throw new ArgumentNullException(nameof(kit));
        Window = window ?? throw new ArgumentNullException(nameof(window));
    }

    private GuiStack Stack => _kit.Stack;

    /// <summary>The open GUI window the canvas draws into.</summary>
    public GuiOpenWindow Window { get; }

    public int Left => Window.X;

    public int Top => Window.Y;

    public GuiControls Controls => Window.Controls;

    public GuiColors Colors => Stack.Colors;

    public int TextColor => _kit.Colours.Text;

    public int ShadeColor => _kit.Colours.Shade;

    /// <summary>The whole command line's drag (<c>gui_command_line</c> passes no
    /// moveable boxes).</summary>
    public (int X, int Y) PointerPosition() => (Stack.Cursor.MouseX, Stack.Cursor.MouseY);

    public void SetMode(int mode) => Stack.SetInputMode(mode);

    /// <summary>
    /// The cast narrows to short, so a value outside that range wraps rather than throws.
    /// </summary>
    public void SetTextColor(int color) => _kit.Colours.Text = (short)color;

    public void FillRectangle(int left, int top, int right, int bottom, int color)
        => GuiWindowDrawing.FillRect(Window, _kit.Page, left, top, right, bottom,
            color, Stack.Drawing);

    public void FormatText(int x, int y, string format, params object[] arguments)
        => GuiWindowText.Write(Window, x, y, format, Stack.Text, arguments);

    /// <summary>
    /// Width is measured over Latin-1 bytes, as the edit text is; characters outside Latin-1 become
    /// '?'.
    /// </summary>
    public int TextWidth(string text)
        => Stack.Text.TextWidth(System.Text.Encoding.Latin1.GetBytes(text));

    public void Present(int left, int top, int right, int bottom)
        => Stack.Dirty.Present(left, top, right, bottom);

    public void Redraw() => Stack.Manager.ShowWindow(Window);

    /// <summary>
    /// <c>GuiWindow::SetControlText</c>: a button's new text, relaid within its own
    /// extent.
    /// </summary>
    public void SetControlText(int control, string text)
        => Window.SetButtonLabel(control, text, Stack.Services.Draw,
            Stack.Services.Interaction.Target as GuiControlRecord, Stack.Services.Errors);

    /// <summary>
    /// <c>GuiWindow::SetTextBox</c>: the edit box's new text, never longer than its
    /// storage holds.
    /// </summary>
    public void SetTextBox(int control, string text)
    {
        var bytes = System.Text.Encoding.Latin1.GetBytes(text);
        var edit = Window.FindEbox(control, Stack.Errors);
        // Keeps at most Capacity - 1 bytes, leaving one storage cell spare; capacity 16 keeps 15
        // bytes of a 20-byte name, and capacity 0 or 1 keeps none. With no edit box found, the
        // text passes through whole.
        if (edit is not null && bytes.Length >= edit.Text.Capacity)
            bytes = bytes[..Math.Max(0, edit.Text.Capacity - 1)];
        Stack.Manager.SetEditText(Window, control, bytes);
    }

    public void Refresh() => _kit.Refresh(false);
}
