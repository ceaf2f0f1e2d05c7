using DarkSun.Core.World;

namespace DarkSun.Core.Frontend;

/// <summary>
/// The title screen: opens its window with the title music, handles its four
/// buttons and closes it again.
/// </summary>
public sealed class TitleScreen
{
    private readonly GameWorld _world;

    public TitleScreen(GameWorld world)
    {
        _world = world;
        Host = NullTitleHost.Instance;
        // Replaceable; the default opens the scene with false.
        StartRequested = () => _world.Regions.OpenScene(false);
    }

    public ITitleHost Host { get; set; }

    /// <summary>
    /// Run when Load is pressed.
    /// </summary>
    public Action? LoadRequested { get; set; }

    /// <summary>
    /// Run when Start is pressed; by default it opens the scene.
    /// </summary>
    public Action StartRequested { get; set; }

    public bool IsOpen { get; private set; }

    /// <summary>
    /// The controls of the open window, or <see langword="null"/> when closed.
    /// </summary>
    public GuiControls? Controls { get; private set; }

    /// <summary>
    /// Whether the title screen is running, kept in the world's dialog flag.
    /// </summary>
    public bool Running
    {
        get => _world.Screens.Dialog;
        set => _world.Screens.Dialog = value;
    }

    /// <summary>
    /// Starts the title music and opens the window, fresh when the flag is not zero.
    /// </summary>
    public void Open(int flag)
    {
        // The title music starts before the window opens.
        _world.Music(TitleMusic);

        Controls = Host.OpenWindow(fresh: flag != 0);
        IsOpen = true;
    }

    /// <summary>
    /// Closes the window, towards the world when the flag is one.
    /// </summary>
    public void Close(int flag)
    {
        // Start and Exit close with flag 1; Create and Load close with flag 0.
        Host.CloseWindow(toWorld: flag == 1);
        Host.Refresh();
        IsOpen = false;
        // Once Controls is cleared, a later Flash does nothing.
        Controls = null;
    }

    /// <summary>
    /// The window's message handler: Exit closes the screen and stops it running;
    /// Start, Create and Load flash their button, close the window and run their
    /// action.
    /// </summary>
    public int Callback(GuiMessage message)
    {
        switch (message.Event)
        {
            // Event 1 exits without flashing any button.
            case 1:

                Exit();
                return 0;

            case 2:

                switch (message.ControlId)
                {
                    // Both extra ids for each button act as that button and flash the visible one.
                    case StartButton:
                    case 8100:
                    case 8101:

                        // Flash must run before Close, because Close clears the controls it
                        // presses.
                        Flash(StartButton);
                        Close(flag: 1);
                        StartRequested();
                        Host.Refresh();
                        return 0;

                    case CreateButton:
                    case 8102:
                    case 8103:

                        Flash(CreateButton);
                        Close(flag: 0);
                        _world.Screens.OpenStatistics(0);
                        Host.Refresh();
                        return 0;

                    case LoadButton:
                    case 8104:
                    case 8105:

                        Flash(LoadButton);
                        Close(flag: 0);
                        // With no load action set, the window still closes and nothing else runs.
                        LoadRequested?.Invoke();
                        Host.Refresh();
                        return 0;

                    case ExitButton:
                    case 8106:
                    case 8107:

                        // Exit refreshes through Close, so there is no extra refresh after it.
                        Flash(ExitButton);
                        Exit();
                        return 0;

                    default:

                        Host.Refresh();
                        return 0;
                }

            default:

                Host.Refresh();
                return 0;
        }
    }

    private void Flash(int button)
    {
        var resource = Controls;

        if (resource is not null)
        {
            // The button is pressed three times, presenting through the host after each pass.
            GuiFlash.Press(resource, button, PressCount, Host.Present);
        }
    }

    private void Exit()
    {
        // The window closes before the running flag is cleared.
        Close(flag: 1);
        Running = false;
    }

    // Flash passes of a pressed button.
    private const int PressCount = 3;

    // The four visible buttons.
    public const int StartButton = 2048;
    public const int CreateButton = 2049;
    public const int LoadButton = 2050;
    public const int ExitButton = 2051;

    private const int TitleMusic = 17;
}
