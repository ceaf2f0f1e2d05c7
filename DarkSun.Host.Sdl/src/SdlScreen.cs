using System;
using DarkSun.Presentation;
namespace DarkSun.Host.Sdl;

/// <summary>
/// The game's screen: 320x200 of the framebuffer's 256 colours, converted
/// through the VGA DAC to what the monitor shows.
///
/// <see cref="Present"/> is called when a page is done. It re-converts the
/// colour table only when the DAC's version has moved.
/// </summary>
internal sealed class SdlScreen
{
	private SdlDisplay display;

	private VgaDac dac;

	public const int Width = 320;
	public const int Height = 200;

	private readonly uint[] _argb;
	private readonly uint[] _table;
	private int _tableVersion;

	public SdlScreen(SdlDisplay display, VgaDac dac)
	{
		this.display = display;
		this.dac = dac;
		_argb = new uint[Width * Height];
		_table = new uint[256];
		// -1 never equals the DAC's version, which starts at 0 and only counts up, so the first
		// Present builds the table.
		_tableVersion = -1;
	}

	/// <summary>The last frame as it was shown: what the screenshot saves.</summary>
	public uint[] Argb => _argb;

	/// <summary>
	/// The 768 DAC bytes as ARGB8888.
	/// </summary>
	public static void ConvertPalette(ReadOnlySpan<byte> dac, Span<uint> table)
	{
		// Each component is masked to six bits before expanding. Red goes to bits 16..23, green to
		// 8..15, blue to 0..7, with alpha fixed at 0xff.
		for (var i = 0; i < 256; i++)
			table[i] = 0xff000000
				| (uint)IndexedCanvas.Expand((byte)(dac[3 * i] & 0x3f))         << 16
				| (uint)IndexedCanvas.Expand((byte)(dac[3 * i + 1] & 0x3f))     <<  8
				| IndexedCanvas.Expand((byte)(dac[3 * i + 2] & 0x3f));
	}

	/// <summary>One page, converted, one pixel per byte of the page.</summary>
	public static void ConvertPage(IndexedCanvas page, ReadOnlySpan<uint> table, Span<uint> argb)
	{
		ArgumentNullException.ThrowIfNull(page);
		// Only a full 320x200 page is accepted, because pixels are copied by index into the
		// 320x200 ARGB buffer.
		if (page.Width != Width || page.Height != Height)
			throw new ArgumentException($"A screen page is {Width} x {Height}.", nameof(page));
		// argb's length sets the pixel count, so page.Pixels must be at least that long.
		for (var i = 0; i < argb.Length; i++)
			argb[i] = table[page.Pixels[i]];
	}

	/// <summary>
	/// Told of each page the screen shows.
	/// </summary>
	internal Action<IndexedCanvas>? Observer { get; set; }

	/// <summary>
	/// Shows one finished page. <see cref="Observer"/> is told after the
	/// frame is on the monitor.
	/// </summary>
	public void Present(IndexedCanvas page)
	{
		// The table is rebuilt before the page is converted, so palette writes made before this
		// call colour this frame.
		if (_tableVersion != dac.Version)
		{
			ConvertPalette(dac.Colors, _table);
			_tableVersion = dac.Version;
		}
		ConvertPage(page, _table, _argb);
		display.Show(_argb);
		// The observer is told after display.Show returns, never before the frame is shown.
		Observer?.Invoke(page);
	}
}
