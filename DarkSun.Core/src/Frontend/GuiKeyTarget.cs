namespace DarkSun.Core.Frontend;

/// <summary>
/// The context a shortcut consumed its key from.
/// </summary>
public sealed class GuiKeyTarget
{
    /// <summary>The window, when a shortcut consumed the key; otherwise
    /// <c>null</c>.</summary>
    public GuiOpenWindow? Window { get; set; }
}
