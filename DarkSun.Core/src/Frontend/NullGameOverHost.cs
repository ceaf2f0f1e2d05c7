namespace DarkSun.Core.Frontend;

/// <summary>A window owner without a player-facing window: opening returns a
/// window holding one full-screen (320×200) button control, the message source
/// always presses that button (control id 2099 at (159,99)), and closing and
/// presenting do nothing.</summary>
public sealed class NullGameOverHost : IGameOverHost, IGuiMessageSource
{
    /// <summary>
    /// One button spans the whole 320×200 screen, with inclusive edges 0..319 and 0..199.
    /// </summary>
    public GuiControls OpenWindow() => new([
        new GuiControlRecord("BUTN", GameOver.Button, 0, 0, 319, 199, 0, 0, 0u, null, 0, "",
            0, 0u, null, 0u, null, default, 0, false, "", 0u, null, 0, 0, 0, 0, 0, 0, null),
    ]);

    public IGuiMessageSource Messages => this;

    /// <summary>
    /// Every message is a press of GameOver.Button at the screen centre, which Callback treats as
    /// closing.
    /// </summary>
    public GuiMessage Next() => GuiMessage.ControlPressed(GameOver.Button, 159, 99);

    public void CloseWindow()
    {
    }

    public void Present()
    {
    }
}
