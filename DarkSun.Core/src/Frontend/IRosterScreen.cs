/*
 * Drawing hooks for the roster screen. ControlState, ButtonText, SetNameField, Hold, Refresh and
 * DrawBitmap must be implemented. The remaining members default to doing nothing, and ButtonMenu
 * defaults to choosing entry 0.
 */
namespace DarkSun.Core.Frontend;

// Each optional member has a stable default for hosts that haven't drawn it.
public interface IRosterScreen
{
    void ControlState(int control, int state);
    void ButtonText(int control, string text);
    void SetNameField(string text);
    void Hold();
    void Delay(int frames) { }
    void RedrawWindow() { }
    void OpenWindow() { }
    void Refresh(int force);
    void SetControlIcon(int control, int icon) { }
    void SetPaintCallback() { }
    int ButtonMenu(int x, int y, bool cancelAllowed, string title, string[] labels) => 0;
    void DrawBitmap(int bitmap, int x, int y);
    void Leave() { }
}

/// <summary>
/// Implements only the required members, each as a no-op, and shares a single instance.
/// </summary>
public sealed class NullRosterScreen : IRosterScreen
{
    public static NullRosterScreen Instance { get; } = new();
    public void ControlState(int control, int state) { }
    public void ButtonText(int control, string text) { }
    public void SetNameField(string text) { }
    public void Hold() { }
    public void Refresh(int force) { }
    public void DrawBitmap(int bitmap, int x, int y) { }
}
