/*
 * Holds draw and erase callbacks for controls, keyed by tag, id and the control's callback object.
 * Register replaces any earlier entry with the same key; Draw and Erase look up the first matching
 * entry and invoke its callback.
 */
namespace DarkSun.Presentation.Gui;

using DarkSun.Core.Frontend;

/// <summary>The control-id-and-callback set the GUI cursor repaints a window's controls through.</summary>
public sealed class GuiCursorHandlers : IGuiCursorHandlers
{
    private readonly System.Collections.Generic.List<(string Tag, int Id, object? Callback, System.Action<int, int, int>? Draw, System.Action? Erase)> _handlers = new();

    /// <inheritdoc />
    public void Register(GuiControlRecord control, System.Action<int, int, int> draw, System.Action erase)
    {
        System.ArgumentNullException.ThrowIfNull(control);
        // Removing matches first keeps at most one entry per key.
        _ = _handlers.RemoveAll(h => Matches(h, control));
        _handlers.Add((control.Tag, control.Id, control.Callback, draw, erase));
    }

    /// <inheritdoc />
    public void Draw(GuiControlRecord? control, int page, int x, int y)
    {
        if (control != null)
        {
            // List.Find returns a default tuple when nothing matches; its null Draw makes this do
            // nothing, and Erase then returns false.
            _handlers.Find(h => Matches(h, control)).Draw?.Invoke(page, x, y);
        }
    }

    /// <inheritdoc />
    public bool Erase(GuiControlRecord? control)
    {
        if (control != null && _handlers.Find(h => Matches(h, control)).Erase is { } erase)
        {
            erase();
            return true;
        }
        return false;
    }

    /// <summary>
    /// The callback is compared by reference, so two controls with equal tag and id but different
    /// callback objects keep separate entries.
    /// </summary>
    private static bool Matches((string Tag, int Id, object? Callback, System.Action<int, int, int>? Draw, System.Action? Erase) handler,
        GuiControlRecord control)
        => handler.Tag == control.Tag && handler.Id == control.Id && ReferenceEquals(handler.Callback, control.Callback);
}
