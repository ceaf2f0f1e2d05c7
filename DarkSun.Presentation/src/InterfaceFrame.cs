using DarkSun.Content.Graphics;

namespace DarkSun.Presentation;

/// <summary>
/// The interface frame: the ten-pixel border the engine draws in GRPCTL.BMP
/// 5012, the engine's fourth standing BMP handle (BMP:1607 draws frames
/// 56-65 at 419FC and 200D0; the subsystem inits load it at 41D33 and
/// 4248F). Drawn by the stock player when the adventure chrome goes up,
/// the rgbDrawBitmap = 5012 calls (grEngine.cpp:2300, :5535).
/// </summary>
public sealed class InterfaceFrame(SurfaceCanvases canvases, GuiArt art)
{
	/// <summary>BMP:1607's local at 16E3's exit: the engine's art frame.</summary>
	public ushort Frame { get; private set; }

	public const int BitmapId = 5012;

	private const short Left = 10;
	private const short Top = 10;

	/// <summary>
	/// DrawGrpCtl/BmpPartyMode (code.txt:219263-219375;
	/// ASM:2B21:090C-0A20) on the art source (ASM:1607:16E3-1745): modes 8
	/// and 9 are the two combat empty-slot art frames (56-57), the rest
	/// frame 58; with <paramref name="both"/> set, pages 0 and 1 are both
	/// drawn.
	/// </summary>
	public void Draw(short surface, short frame, short both)
	{
		// A negative frame draws nothing and leaves Frame at its previous value.
		if (frame < 0)
			return;

		if (art.Image("BMP ", BitmapId, frame) is not { } source)
			return;

		// Frame is recorded only when the image exists, so InterfacePanelDraw redraws the last
		// frame that was actually drawn.
		Frame = (ushort)frame;
		canvases.DrawChecked(surface, Left, Top, source, false);
		// The second page is 1 - surface, so it is drawn only when surface is page 0 or 1.
		if (both == 1 && surface is >= 0 and <= 1)
			canvases.DrawChecked((short)(1 - surface), Left, Top, source, false);
	}
}
