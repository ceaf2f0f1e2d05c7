using DarkSun.Content.Graphics;

namespace DarkSun.Presentation;

/// <summary>
/// The interface-mode panels: the background region the top frame and the
/// roster overlay when a mode is switched in, and the exact restore of both
/// regions when one is switched out. ASM:1607:16E3-17CC drives the same two
/// calls through SaveRight and restorePage, clamping identically.
/// </summary>
public sealed class InterfacePanels(GraphicsSurfaces surfaces, ISurfaceCopy copy)
{
	private const short None = -1;

	private const short FrameLeft = 10, FrameTop = 10, FrameRight = 38, FrameBottom = 26;
	private const short PlateLeft = 215, PlateTop = 4, PlateRight = 315, PlateBottom = 38;
	private const short ScreenRight = 319, ScreenBottom = 199;

	/// <summary>Child surface of page 0 holding the frame background, or -1.</summary>
	public short FrameBackground { get; set; } = None;

	/// <summary>Child surface of page 0 holding the plate background, or -1.</summary>
	public short PlateBackground { get; set; } = None;

	private short _partyMode;

	/// <summary>
	/// bmpPartyMode: which interface mode's panels are up
	/// (0x165-era value at A6000 in ASM:1607). The fade context sets it with
	/// its party-view flag; while <see cref="PartyModeSource"/> is set, it
	/// is read from there instead.
	/// </summary>
	public short PartyMode
	{
		// While a source is set it overrides the stored value. A set still writes _partyMode,
		// which is read back only once the source is cleared.
		get => PartyModeSource?.Invoke() ?? _partyMode;
		set => _partyMode = value;
	}

	/// <summary>
	/// The draw context's view (the context's 0x84 field): the mode a
	/// transition switches in and out, written by the action loop's body.
	/// </summary>
	public Func<short>? PartyModeSource { get; set; }

	/// <summary>
	/// ASM A5F04/ASM:1607:0410: the plate is drawn when a transition
	/// restores, to the restore frame's both-pages flag.
	/// </summary>
	public short PlateDrawn { get; set; }

	/// <summary>bmpPartyMode 0 and 1 draw no plate (code.txt:9584-9591).</summary>
	private bool HasPlate => PartyMode is not 0 and not 1;

	/// <summary>
	/// The interface font's pen advance for a string: the sum of per-glyph
	/// cell widths, written sidewaysSpace where-ever a SPACE occurred,
	/// clamped (grEngine.cpp:6873-6891; ASM 124D:09D2-0CCD). Bare, with no
	/// extra inter-character advance, which is why the stock player's
	/// default font field's WIDTH = 2 makes them no-ops on this font.
	/// </summary>
	public static int TextWidth(Font font, ReadOnlySpan<byte> text)
	{
		ArgumentNullException.ThrowIfNull(font);

		return font.TextWidth(text);
	}

	/// <summary>SaveRight: the frame region, then the plate region when a plate is up.</summary>
	public void SaveBackground(short page)
	{
		// If the sub-surface cannot be created nothing is saved, and the plate is skipped too.
		short area = Sub(page, FrameLeft, FrameTop, FrameRight, FrameBottom);
		if (area == None)
			return;

		// Copies the page region into the background. Each temporary area is released right after
		// its copy.
		copy.Copy(area, FrameBackground);
		surfaces.Release(area);

		if (!HasPlate)
			return;

		if ((area = Sub(page, PlateLeft, PlateTop, PlateRight, PlateBottom)) == None)
			return;

		copy.Copy(area, PlateBackground);
		surfaces.Release(area);
	}

	/// <summary>
	/// ImgRestorePageRegion: the clamped restore, one call over the frame
	/// rectangle and one over the plate rectangle, each clipping the source
	/// at zero and the background at the destination's far pixel
	/// (ASM:1248:05F4 / 1248:076F).
	/// </summary>
	public void RestoreBackground(short page, short x, short y)
	{
		short pageArea = None;
		short backgroundArea = None;
		// Handles the plate branch leaves, or a page area the frame branch made before failing,
		// are released here.
		RestoreBoth(page, x, y, ref pageArea, ref backgroundArea);

		if (pageArea != None)
			surfaces.Release(pageArea);
		if (backgroundArea != None)
			surfaces.Release(backgroundArea);
	}

	private void RestoreBoth(short page, short x, short y, ref short pageArea, ref short backgroundArea)
	{
		// Shifting by (x, y) can push an edge past 0. For example, x = 15 gives fl = -5: the page
		// left becomes 0 and the first 5 background columns are skipped.
		short fl = (short)(FrameLeft - x), fll = 0;
		if (fl < 0)
			(fll, fl) = ((short)-fl, 0);

		short ft = (short)(FrameTop - y), flt = 0;
		if (ft < 0)
			(flt, ft) = ((short)-ft, 0);

		short fr = (short)(FrameRight - x), frr = 27;
		// When fr = 330, the background right becomes 28 - 330 + 319 = 17.
		if (fr > ScreenRight)
			(frr, fr) = ((short)(28 - fr + ScreenRight), 0);

		short fb = (short)(FrameBottom - y), frb = 15;
		if (fb > ScreenBottom)
			(frb, fb) = ((short)(16 - fb + ScreenBottom), 0);

		// A frame shifted fully off the top or left is skipped. If a frame sub-surface fails, the
		// plate is not restored either.
		if (fb >= 0 && fr >= 0)
		{
			if ((pageArea = Sub(page, fl, ft, fr, fb)) == None
				|| (backgroundArea = Sub(FrameBackground, fll, flt, frr, frb)) == None)
				return;

			copy.Copy(backgroundArea, pageArea);
			surfaces.Release(pageArea);
			surfaces.Release(backgroundArea);
			pageArea = backgroundArea = None;
		}

		if (!HasPlate)
			return;

		short pl = (short)(PlateLeft - x), pll = 0;
		if (pl < 0)
			(pll, pl) = ((short)-pl, 0);

		short pt = (short)(PlateTop - y), plt = 0;
		if (pt < 0)
			(plt, pt) = ((short)-pt, 0);

		// For example, x = -10 gives prr = 325. The page right clamps to 319 and the background
		// right to 100 - 325 + 319 = 94.
		short prr = (short)(PlateRight - x), prg = 99;
		if (prr > ScreenRight)
			(prg, prr) = ((short)(100 - prr + ScreenRight), ScreenRight);

		short prb = (short)(PlateBottom - y), prgb = 33;
		if (prb > ScreenBottom)
			(prgb, prb) = ((short)(34 - prb + ScreenBottom), ScreenBottom);

		// The background sub-surface is created only after the page one succeeds.
		if (prb >= 0 && prr >= 0
			&& (pageArea = Sub(page, pl, pt, prr, prb)) != None
			&& (backgroundArea = Sub(PlateBackground, pll, plt, prg, prgb)) != None)
		{
			copy.Copy(backgroundArea, pageArea);
		}
	}

	/// <summary>
	/// RestorePlate (ASM:1607:0410):
	/// restore the plate background over its region on both pages and clear
	/// the flag.
	/// </summary>
	public void RestorePlate()
	{
		// Runs only when the flag is exactly 1. It is cleared before copying, so a failed
		// sub-surface is not retried.
		if (PlateDrawn != 1)
			return;

		PlateDrawn = 0;

		for (short targetPage = 0; targetPage <= 1; targetPage++)
		{
			short area = Sub(targetPage, PlateLeft, PlateTop, PlateRight, PlateBottom);
			// If page 0's area fails, page 1 is not restored either. Copies run from background to
			// page.
			if (area == None)
				return;

			copy.Copy(PlateBackground, area);
			surfaces.Release(area);
		}
	}

	/// <summary>
	/// The parent is cast to ushort, so None (-1) as parent is passed as 65535.
	/// </summary>
	private short Sub(short parent, short left, short top, short right, short bottom)
		=> (short)surfaces.CreateSub((ushort)parent, left, top, right, bottom);
}
