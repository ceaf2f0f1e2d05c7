using DarkSun.Core.Text;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// Paints a slider bar (<c>FUN_3d05_3851</c>): resource 20106 is the frame (164 wide)
/// and resource 20107 is the fill. The fill reaches <c>164 * value / maximum / 2</c>
/// on screen 1. Converted bitmaps and off-screen surfaces come through
/// <see cref="IBarSurfaces"/>.
/// </summary>
public sealed class SliderBar
{
    /// <summary>The resource holding the frame (164 wide).</summary>
    public const int FrameResource = 20106;

    /// <summary>The resource holding the fill.</summary>
    public const int FillResource = 20107;

    /// <summary>The full width of the frame.</summary>
    public const int FullWidth = 164;

    /// <summary>The off-screen surface being drawn on.</summary>
    public const int Screen = 1;

    private const int FillHeight = 10;

    private const int NoSurface = -1;

    private readonly IPieceBitmapResources _resources;

    private readonly IBarSurfaces _surfaces;

    /// <summary>Initialises the bar drawer.</summary>
    /// <param name="resources">The resource loader.</param>
    /// <param name="surfaces">The off-screen surfaces and the converted bitmaps.</param>
    public SliderBar(IPieceBitmapResources resources, IBarSurfaces surfaces)
    {
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _surfaces = surfaces ?? throw new ArgumentNullException(nameof(surfaces));
    }

    private static string FrameMessage => OriginalText.Get(OriginalMessage.SliderFrameFailed);

    private static string FillMessage => OriginalText.Get(OriginalMessage.SliderFillFailed);

    /// <summary>Paints the frame and the filled portion on the main screen.</summary>
    /// <param name="window">The window the coordinates are relative to.</param>
    /// <param name="x">The horizontal coordinate within the window.</param>
    /// <param name="y">The vertical coordinate within the window.</param>
    /// <param name="maximum">The maximum value; 0 leaves the width undivided.</param>
    /// <param name="value">The current value.</param>
    public void Draw(IWindowCanvas window, int x, int y, int maximum, int value)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Both bitmaps are read before anything is drawn, so a missing fill throws without leaving
        // a bare frame on screen.
        IPieceBitmap frame = _resources.Read(FrameResource, firstFrameOnly: false)
            ?? throw new InvalidOperationException(FrameMessage);
        IPieceBitmap fill = _resources.Read(FillResource, firstFrameOnly: false)
            ?? throw new InvalidOperationException(FillMessage);
        frame.Draw((short)(window.Left + x), (short)(window.Top + y), 0);
        // The product keeps only the low 16 bits, so values above 399 wrap. Example: value 50 and
        // maximum 100 give 8200 / 100 = 82, halved to 41 pixels.
        ushort width = (ushort)(value * FullWidth);
        // The maximum is compared as 16 bits, so 0 or any multiple of 65536 skips the division.
        if ((ushort)maximum != 0)
        {
            width /= (ushort)maximum;
        }

        // The halving always happens, so a full bar fills 82 pixels, half the frame.
        width /= 2;
        int destinationX = window.Left + x + 1;
        int destinationY = window.Top + y + 1;
        // The fill goes through a sub-surface whose right edge ends at the computed width, so only
        // that much of the fill bitmap shows. It starts one pixel inside the frame.
        short destination = (short)_surfaces.CreateSubSurface(
            Screen,
            (short)destinationX,
            (short)destinationY,
            (short)(window.Left + x + width + 1),
            (short)(window.Top + y + FillHeight));
        // With no sub-surface, only the frame stays drawn.
        if (destination == NoSurface)
        {
            return;
        }

        _surfaces.DrawBitmap(destination, (short)destinationX, (short)destinationY, fill, 0);
        // Each draw creates and releases its own sub-surface.
        _surfaces.ReleaseSurface(destination);
    }
}
