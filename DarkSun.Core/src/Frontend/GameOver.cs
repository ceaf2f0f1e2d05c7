namespace DarkSun.Core.Frontend;

using DarkSun.Core.World;

/// <summary>The full-screen game-over window.</summary>
/// <remarks>
/// The world remains suspended while the window is open. The window is
/// removed either by pressing <see cref="Button"/> or by an activation or
/// focus message; cleanup then closes the window and resumes the scene.
/// </remarks>
public sealed class GameOver(GameWorld world)
{
    /// <summary>Control id of the single push button of the window, matched
    /// against press messages in <see cref="Callback"/>.</summary>
    public const int Button = 2099;

    private readonly GameWorld _world = world;

    /// <summary>The window owner (the game supplies the window manager).</summary>
    public IGameOverHost Host { get; set; } = new NullGameOverHost();

    /// <summary>Whether the window is open.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>The message that ended the last modal loop.</summary>
    public GuiMessage LastMessage { get; private set; }

    /// <summary>Suspends the scene, opens and presents the window, and runs
    /// the modal loop; when the loop ends with the window still open, the
    /// window is cleaned up.</summary>
    public void Run()
    {
        // The scene is suspended before the window opens. Cleanup resumes it on every call,
        // whether or not the window is still open.
        _world.SuspendScene();
        Host.OpenWindow();
        IsOpen = true;
        Host.Present();
        while (IsOpen)
        {
            GuiModal.Run(Host.Messages, null, out var last);
            LastMessage = last;
            // Callback may already have run Cleanup, and checking IsOpen keeps the scene from
            // being resumed twice. Either way IsOpen is false afterwards, so the loop body runs
            // once.
            if (IsOpen)
            {
                Cleanup();
            }
        }
    }

    /// <summary>The window callback: on an activation or focus message, or a
    /// press of <see cref="Button"/>, cleans up and returns -1 so the modal
    /// loop stops; otherwise returns 0.</summary>
    public int Callback(GuiMessage message)
    {
        // Cleanup runs before -1 is returned, so IsOpen is already false when the modal loop
        // stops.
        if (message.Event is 1 or 6
            || (message.Event == 2 && message.ControlId == Button))
        {
            Cleanup();
            return -1;
        }

        return 0;
    }

    /// <summary>Closes the window if it is open and resumes the scene.</summary>
    public void Cleanup()
    {
        if (IsOpen)
        {
            Host.CloseWindow();
            IsOpen = false;
        }

        _world.ResumeScene();
    }
}
