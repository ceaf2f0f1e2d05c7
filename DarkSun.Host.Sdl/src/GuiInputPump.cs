using DarkSun.Presentation.Gui;

namespace DarkSun.Host.Sdl;

/// <summary>The window's one input pump: queued input cascades through the
/// stack until it is empty, at most 64 steps.
/// Both the opening's GUI session and the play loop's character windows use it.</summary>
internal static class GuiInputPump
{
    /// <summary>Cascades queued input through the stack until it is empty.</summary>
    public static void Run(GuiStack stack)
    {
        // The cap keeps a queue that keeps refilling from holding up the frame; input left over
        // waits for the next call.
        for (var guard = 0; guard < 64 && !stack.Input.IsEmpty; guard++)
        {
            stack.Step();
        }
    }
}
