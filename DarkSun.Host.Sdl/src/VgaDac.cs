using System;
using System.Linq;
using DarkSun.Core.Audio;
using DarkSun.Presentation;
namespace DarkSun.Host.Sdl;

/// <summary>
/// The VGA colour registers: 256 entries, each an independent 6-bit red,
/// green and blue. This one tracks the palette, so the screen can re-colour a
/// page.
/// </summary>
internal sealed class VgaDac : IFadePalette
{
	private Action? _waitRetrace;

	private readonly byte[] _colors;

	/// <param name="waitRetrace">
	/// What <see cref="WaitRetrace"/> waits on: the vertical blank that paces
	/// the steps of a fade.
	/// </param>
	public VgaDac(Action? waitRetrace = null)
	{
		_waitRetrace = waitRetrace;
		// 768 bytes are 256 colours of three components each. All start at zero, so every colour
		// is black until it is written.
		_colors = new byte[768];
	}

	/// <summary>The 768 DAC bytes: 256 colours of 6-bit red, green and blue.</summary>
	public ReadOnlySpan<byte> Colors => _colors;

	/// <summary>
	/// Advances with every write. A fade writes a few entries between what it
	/// shows; the table conversion behind <see cref="SdlScreen.Present"/>
	/// would rebuild on each write, so it rebuilds only when this moves.
	/// </summary>
	public int Version { get; private set; }

	/// <summary>One colour's 6-bit red, green and blue.</summary>
	public (byte Red, byte Green, byte Blue) Read(int index)
	{
		// The mask wraps any index onto 0..255: index 257 reads colour 1, and -1 reads colour 255.
		var offset = (index & 0xff) * 3;
		return (_colors[offset], _colors[offset + 1], _colors[offset + 2]);
	}

	/// <summary>
	/// No conversion: DAC bytes are 0..63, and <see cref="SdlScreen.Present"/>
	/// expands each with <see cref="IndexedCanvas.Expand"/>.
	/// </summary>
	public void Write(int index, byte red, byte green, byte blue)
	{
		var offset = (index & 0xff) * 3;
		// Only the low six bits are kept: a write of 64 stores 0, and 255 stores 63.
		_colors[offset] = (byte)(red & 0x3f);
		_colors[offset + 1] = (byte)(green & 0x3f);
		_colors[offset + 2] = (byte)(blue & 0x3f);
		// This advances on every write, even one that stores the colour already there.
		Version++;
	}

	/// <summary>
	/// Three bytes per colour, each 0..63, counted from <paramref name="first"/>.
	/// </summary>
	public void WriteRange(ReadOnlySpan<byte> triples, int first, int count)
	{
		// The loop stops at colour 255: first 250 with count 10 writes only six colours. triples
		// must hold three bytes for each colour written.
		for (var colour = 0; colour < count && first + colour < 256; colour++)
			Write(first + colour, triples[3 * colour], triples[3 * colour + 1], triples[3 * colour + 2]);
	}

	/// <summary>
	/// Runs the wait given at construction, if any; without one it returns at
	/// once, and a fade runs as fast as it can be drawn.
	/// </summary>
	public void WaitRetrace() => _waitRetrace?.Invoke();
}
