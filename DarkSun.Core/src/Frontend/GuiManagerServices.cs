/*
 * Bundles the window, input, clipping, drawing, font, error and display services with the screen's
 * right edge into one immutable record passed as a single value.
 */
namespace DarkSun.Core.Frontend;

public sealed record GuiManagerServices(
    GuiWindowList Windows,
    GuiKeyTarget KeyTarget,
    GuiInteraction Interaction,
    GuiClipState ClipState,
    GuiWindowClips Clips,
    GuiDrawServices Draw,
    IGuiMouseCursor Cursor,
    GuiPointerState Pointer,
    GuiEboxHighlight Highlight,
    IGuiSurfaceOps Surfaces,
    IGuiFontMetrics Font,
    GuiErrorState Errors,
    IGuiDisplay Display,
    int ScreenRight);
