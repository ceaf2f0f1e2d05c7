using DarkSun.Content.Graphics;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui;

namespace DarkSun.Host.Sdl;

/// <summary>The script's text windows in the world window: the retained <see cref="TextWindow"/>
/// state shown through the stack's <see cref="GuiTextWindow"/> over the world. A shown window
/// waits for the player; a hidden one answers at once and keeps each answered screen.</summary>
internal sealed class TextWindowHost : IDisposable, ITextWindowInput, IGuiTextWindowHost
{
    private readonly Func<Palette> _palette;
    private readonly GuiSession _gui;
    private readonly Action<IndexedCanvas> _drawWorld;
    private readonly bool _visible;
    private readonly List<uint[]> _answered = [];

    public TextWindowHost(TextWindowArt art, Func<Palette> palette, GuiSession gui, Action<IndexedCanvas> drawWorld, bool visible)
    {
        _palette = palette;
        _gui = gui;
        _drawWorld = drawWorld;
        _visible = visible;
        Windows = new GuiTextWindow(gui.Stack, art, this);
        Window = new TextWindow(this);
        Windows.Attach(Window);
        Answers = new StackAnswers(this);
    }

    /// <summary>The script text state the game prints into.</summary>
    public TextWindow Window { get; }

    /// <summary>The text, menu and dialog windows on the stack.</summary>
    public GuiTextWindow Windows { get; }

    /// <summary>Where the answers come from: the windows by default; a replay puts its own.</summary>
    public ITextWindowInput Answers { get; set; }

    /// <summary>The menu item, counted from zero, a hidden window answers.</summary>
    public int HiddenAnswer { get; set; }

    /// <summary>While this says so, the region wait has the cursor off the screen.</summary>
    public Func<bool>? CursorOff { get; set; }

    /// <summary>The screens a hidden window answered, one per question, 320x200 ARGB.</summary>
    public IReadOnlyList<uint[]> AnsweredScreens => _answered;

    /// <summary>Draws the world behind the windows, then the open windows over it.</summary>
    public void RedrawBehind()
    {
        var stack = _gui.Stack;
        _drawWorld(stack.Screen);
        if (stack.Windows.Windows.Count > 0)
            stack.WithoutCursor(() => stack.Manager.RedrawWindows());
    }

    /// <summary>The composed screen in the world's palette, 320x200 ARGB.</summary>
    public uint[] Capture()
    {
        RedrawBehind();
        UsePalette();
        return _gui.Stack.RenderArgb();
    }

    /// <summary>Composes the screen and puts it in the window.</summary>
    public void Show()
    {
        RedrawBehind();
        UsePalette();
        // The region wait took the cursor off; it stays off for this present.
        if (CursorOff?.Invoke() == true && _gui.Stack.Cursor.DrawnKind != -1)
            _gui.Stack.Cursor.Erase();
        _gui.Present();
    }

    /// <summary>The world's palette, once there is a world; before, the screen keeps the DAC's.</summary>
    private void UsePalette()
    {
        if (_palette() is { } palette) _gui.UsePalette(palette);
    }

    void IGuiTextWindowHost.Refresh()
    {
        if (_visible) Show();
    }

    // The text state asks the answer source, which may be replaced.
    void ITextWindowInput.WaitForDismiss(TextWindow window) => Answers.WaitForDismiss(window);
    int ITextWindowInput.ChooseItem(TextWindow window) => Answers.ChooseItem(window);
    byte[] ITextWindowInput.ReadLine(TextWindow window) => Answers.ReadLine(window);
    void ITextWindowInput.TitleChanged(TextWindow window) => Answers.TitleChanged(window);
    void ITextWindowInput.PictureChanged(TextWindow window) => Answers.PictureChanged(window);
    void ITextWindowInput.Closed(TextWindow window) => Answers.Closed(window);

    /// <summary>Pumps the window until the windows stop waiting; a closed window ends the wait.</summary>
    private void WaitWhile(Func<bool> waiting)
    {
        while (waiting())
        {
            if (!_gui.Pump()) throw new OperationCanceledException("The window was closed.");
            GuiInputPump.Run(_gui.Stack);
            Show();
            SdlNative.SDL_Delay(10);
        }
    }

    public void Dispose()
    {
        if (Windows.Open) Windows.Close();
    }

    /// <summary>The windows' own answers: the player's, or the hidden answer at once.</summary>
    private sealed class StackAnswers(TextWindowHost host) : ITextWindowInput
    {
        public void WaitForDismiss(TextWindow window)
        {
            host.Windows.Show(window);
            if (host._visible)
            {
                host.WaitWhile(() => host.Windows.Waiting && !host.Windows.CloseRequested);
                return;
            }
            host._answered.Add(host.Capture());
            host.Windows.Dismiss();
        }

        public int ChooseItem(TextWindow window)
        {
            host.Windows.ShowMenu(window);
            if (host._visible)
            {
                host.WaitWhile(() => host.Windows.Selected < 0 && !host.Windows.CloseRequested);
                return host.Windows.Finish();
            }
            host._answered.Add(host.Capture());
            host.Windows.Dismiss();
            return window.Items.Count == 0 ? 0 : Math.Min(host.HiddenAnswer, window.Items.Count - 1) + 1;
        }

        public byte[] ReadLine(TextWindow window)
        {
            // A hidden window has no player to type the line.
            if (!host._visible)
                throw new DarkSun.Core.Scripting.ScriptUnsupportedException("A hidden window cannot ask the player to type a line.");
            host.Windows.ShowDialog(window);
            host.WaitWhile(() => host.Windows.Waiting && !host.Windows.DialogAccepted && !host.Windows.CloseRequested);
            return host.Windows.DialogLine();
        }

        public void TitleChanged(TextWindow window) => host.Windows.TitleChanged();

        public void PictureChanged(TextWindow window) => host.Windows.Picture(window.Picture);

        public void Closed(TextWindow window) => host.Windows.Close();
    }
}
