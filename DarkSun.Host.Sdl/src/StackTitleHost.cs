using DarkSun.Core.Frontend;

namespace DarkSun.Host.Sdl;

/// <summary>The title screen's window on the frame-driven backend: its four buttons (Start,
/// Create, Load, Exit) in a window of the GUI stack, with the messages going to the title.</summary>
internal sealed class StackTitleHost(GuiSession session) : ITitleHost
{
    /// <summary>The title window's template. Its id is not in the code: this is the plainest
    /// choice, the first of the full-screen windows' ids (3001 is the scene, 3004 game over).</summary>
    public const int Template = 3000;

    private GuiOpenWindow? _window;

    /// <summary>The title screen the window's messages go to.</summary>
    public TitleScreen? Title { get; set; }

    GuiControls? ITitleHost.OpenWindow(bool fresh)
    {
        var stack = session.Stack;
        CloseWindow();
        // A fresh title starts from an empty screen.
        if (fresh) Array.Clear(stack.Screen.Pixels);
        // A folder without the window gets no window; the title still takes its buttons' messages.
        _window = stack.Resources.Read(Template) is null ? null
            : stack.OpenWindow(Template, 0, 0, message => Title?.Callback(message) ?? 0);
        if (_window is { } window) stack.WithoutCursor(() => stack.Manager.ShowWindow(window));
        Present();
        return _window?.Controls;
    }

    void ITitleHost.CloseWindow(bool toWorld) => CloseWindow();

    private void CloseWindow()
    {
        if (_window is { } window)
        {
            _window = null;
            session.Stack.Manager.CloseWindow(window, null);
        }
    }

    public void Present()
    {
        session.Stack.Display.Present();
        session.Present();
    }

    void ITitleHost.Refresh() => Present();
}
