using DarkSun.Core.World;

namespace DarkSun.Core.Frontend;

/// <summary>
/// The message handler of the one-line input dialog.
///
/// It runs the accept action for the edit control and the accept keys, forwards
/// other messages to the window's edit handler, and redraws the edit control,
/// the window and the screen after every handled message.
/// </summary>
public sealed class StringDialogCallback
{
    /// <summary>
    /// The edit control that accepts the input.
    /// </summary>
    public const int EditControl = 4500;

    /// <summary>
    /// The control that sets the input mode.
    /// </summary>
    public const int RedrawControl = 12300;

    /// <summary>
    /// The input mode set on the window.
    /// </summary>
    private const int InputMode = 1;

    private readonly Action _accept;
    private readonly IStringDialogWindow _window;

    /// <summary>
    /// Neither argument is checked here. The world constructor checks its world only when accept
    /// runs, not when the handler is built.
    /// </summary>
    public StringDialogCallback(Action accept, IStringDialogWindow window)
    {
        _accept = accept;
        _window = window;
    }

    /// <summary>
    /// The key words that accept the input.
    /// </summary>
    public static ReadOnlySpan<int> AcceptKeys => [283, 7181, 14624];

    /// <summary>
    /// Event 2 is a control message and event 6 a key. The result is always 0.
    /// </summary>
    public int Handle(GuiMessage message)
    {
        switch (message.Event)
        {
            case 2:
                switch (message.ControlId)
                {
                    // Control 0 is the one path that returns before the redraw below.
                    case 0:
                        return 0;
                    case EditControl:
                        _accept();
                        break;
                    // This control only sets the input mode; its message is not forwarded.
                    case RedrawControl:
                        _window.SetInputMode(InputMode);
                        break;
                    default:
                        Edit(message);
                        break;
                }
                break;
            case 6:
                // Only the three accept key words accept; every other key goes to the edit
                // handler.
                if (AcceptKeys.Contains(message.KeyWord))
                {
                    _accept();
                }
                else
                {
                    Edit(message);
                }
                break;
        }

        // Every event except control 0 reaches this, unhandled event numbers included. The edit
        // control is redrawn first, then the window, then the screen.
        _window.RedrawEdit(EditControl);
        _window.RedrawWindow();
        _window.Refresh(InputMode);
        return 0;
    }

    private void Edit(GuiMessage message)
    {
        // The input mode is set even when there is no handler to forward to.
        _window.SetInputMode(InputMode);

        if (_window.HasForwardHandler)
        {
            _window.Forward(message);
        }
    }

    /// <summary>
    /// Accepts by marking the world's string as ready.
    /// </summary>
    public StringDialogCallback(GameWorld world, IStringDialogWindow window)
        : this(() => (world ?? throw new ArgumentNullException(nameof(world))).StringReady = true, window)
    {
    }
}
