using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui.Inventory;

/// <summary>
/// The inventory model's handle map: the 24-bit handles in the controls'
/// user data resolve to registered message handlers.
/// </summary>
public sealed class GuiHandleTable
{
    private readonly Dictionary<uint, Func<GuiMessage, int>> _handlers = [];

    /// <summary>Registers a handler for a handle.</summary>
    public void Register(uint handle, Func<GuiMessage, int> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Registering a handle again replaces the earlier handler.
        _handlers[handle] = handler;
    }

    /// <summary>The handler registered for a handle, or null.</summary>
    public Func<GuiMessage, int>? Find(uint handle)
        => _handlers.GetValueOrDefault(handle);

    /// <summary>The message handler for a control, found by its user_data
    /// handle; null for controls without a handler.</summary>
    public Action<GuiMessage>? Resolve(GuiControlRecord control)
    {
        ArgumentNullException.ThrowIfNull(control);
        // User data 0 means no handle and is never looked up.
        Func<GuiMessage, int>? handler = control.UserData != 0 ? Find(control.UserData) : null;
        // The wrapper drops the handler's int result.
        return handler is null ? null : message => handler(message);
    }
}
