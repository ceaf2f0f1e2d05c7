using DarkSun.Core.World;

namespace DarkSun.Presentation;

/// <summary>
/// The adventure screen's fade (ASM:2B21:09AB): its panels restore from page
/// 1 and repaint after the transition; its view redraw re-blits the viewport
/// and the probe recolour.
/// </summary>
public sealed class HoverRedraw : IHoverHost
{
	private readonly short _page;
	private readonly InterfacePanels _panels;
	private readonly InterfacePanelDraw _draw;
	private readonly Func<int, int, int> _redrawView;

	public HoverRedraw(InterfacePanels panels, InterfacePanelDraw draw,
		Func<int, int, int> redrawView, short page = 1)
	{
		// The restore and the redraw use the same page, page 1 by default.
		_page = page;
		_panels = panels ?? throw new ArgumentNullException(nameof(panels));
		_draw = draw ?? throw new ArgumentNullException(nameof(draw));
		_redrawView = redrawView ?? throw new ArgumentNullException(nameof(redrawView));
	}

	/// <summary>
	/// Restores with no offset, so the saved regions go back exactly where they were saved.
	/// </summary>
	public void RestorePanels() => _panels.RestoreBackground(_page, 0, 0);

	public int RedrawView(int viewX, int viewY) => _redrawView(viewX, viewY);

	/// <summary>
	/// The both flag is 1, so the other page is also drawn when the page is 0 or 1.
	/// </summary>
	public void DrawPanels() => _draw.Draw(_page, 1);
}
