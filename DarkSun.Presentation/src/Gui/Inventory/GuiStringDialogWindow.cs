using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>
/// The Gui host of the string dialogs: the input mode switch and the optional forward handler; the
/// redraws are the stack's.
/// </summary>
public sealed class GuiStringDialogWindow(GuiInventoryKit kit, GuiOpenWindow window,
                                          Func<GuiMessage, int>? forward = null) : IStringDialogWindow
{
    private readonly GuiInventoryKit _kit = kit ?? throw new ArgumentNullException(nameof(kit));
    private readonly GuiOpenWindow _window = window ?? throw new ArgumentNullException(nameof(window));
    private readonly Func<GuiMessage, int>? _forward = forward;

    public void SetInputMode(int mode) => _kit.Stack.SetInputMode(mode);

    public bool HasForwardHandler => _forward is not null;

    /// <summary>
    /// With no handler the message is dropped; the handler's return value is never used.
    /// </summary>
    public void Forward(GuiMessage message) => _forward?.Invoke(message);

    /// <summary>
    /// The edit control is redrawn by focusing it.
    /// </summary>
    public void RedrawEdit(int control) => _kit.Stack.Manager.FocusEdit(_window, control);

    public void RedrawWindow() => _kit.Stack.Manager.ShowWindow(_window);

    /// <summary>
    /// Any nonzero value forces the redraw.
    /// </summary>
    public void Refresh(int force) => _kit.Refresh(force != 0);
}
