/*
 * Routes the container screen's messages by kind. Kinds outside 1..6 only flush input. Kind 1
 * closes the containers and returns -1. Kind 2 closes an open details view and, on the close
 * control, the containers. Kind 5 acts only on the exit control. Kind 6 goes to DefaultHandler
 * when one is set. Every other path flushes input and returns 0.
 */
using System;

namespace DarkSun.Core.World.Inventory;

/// <summary>The container screen's message callback: the shared inventory callback
/// minus its drag cases — it moves nothing.</summary>
public sealed class ContainerWindow
{
    public ContainerWindow(GameWorld world) => World = world ?? throw new ArgumentNullException(nameof(world));
    public GameWorld World { get; }
    public WindowMessageHandler? DefaultHandler { get; set; }

    // The window's exit control and "close" control.
    public const int ExitControl = 13201;
    public const int CloseControl = 17302;
    private const int WindowClosing = 1;
    private const int DetailsMessage = 2;
    private const int ExitMessage = 5;
    private const int DefaultMessage = 6;
    private const int MessageKinds = 6;

    public int Callback(ReadOnlySpan<short> message)
    {
        short kind = message[0];
        // The unsigned cast folds both bounds into one test: kind 0 becomes 65535 and kind 7
        // becomes 6, so both are rejected, while kinds 1..6 map to 0..5.
        if ((ushort)(kind - WindowClosing) >= MessageKinds)
        {
            FlushInput?.Invoke();
            return 0;
        }
        ushort control = (ushort)message[1];
        ushort button = (ushort)message[2];
        InventoryState inventory = World.Inventory.State;
        switch (kind)
        {
            case WindowClosing:
                World.Containers.Close();             // containers closed with the window
                return -1;
            case DetailsMessage:
                if (World.ItemUse.DetailsOpen && control != 0)
                {
                    World.ItemUse.CloseDetails();
                }
                if (control == CloseControl)
                {
                    World.Containers.Close();
                }

                break;
            case ExitMessage:
                if (control == ExitControl)
                {
                    // Buttons 32 and 128 close the containers only once SixCellState is nonzero,
                    // and button 64 sets it to 1.
                    if (button is 32 or 128 && inventory.SixCellState != 0)
                    {
                        World.Containers.Close();
                    }

                    if (button == 64)
                    {
                        inventory.SixCellState = 1;
                    }
                }

                break;
            case DefaultMessage:
                DefaultHandler?.Invoke(message);
                break;
        }

        FlushInput?.Invoke();
        return 0;
    }

    public Action? FlushInput { get; set; }
}
