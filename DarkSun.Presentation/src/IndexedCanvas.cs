using DarkSun.Content.Graphics;

namespace DarkSun.Presentation;

/// <summary>
/// An indexed framebuffer for the surface canvases: the image plane
/// DOSBox's ImageHandling.h writes, before the caller's rgbPalette pass. The
/// covered mask marks pixels the image wrote ("draw non-transparent
/// pixels").
/// </summary>
public sealed class IndexedCanvas
{
	public IndexedCanvas(int width, int height)
	{
		Width = width;
		Height = height;
		Pixels = new byte[width * height];
		// Covered starts all false, so pixels nobody writes stay 0 in ToArgb.
		Covered = new bool[width * height];
	}

	public int Width { get; }
	public int Height { get; }
	public byte[] Pixels { get; }
	public bool[] Covered { get; }

	public void Draw(IndexedImage image, int left, int top, bool mirrored)
	{
		ArgumentNullException.ThrowIfNull(image);

		for (int y = 0; y < image.Height; y++)
		{
			int py = top + y;
			if (py < 0 || py >= Height)
				continue;

			for (int x = 0; x < image.Width; x++)
			{
				int px = left + x;
				// Mirroring reads the source row right to left. With width 10, x = 0 reads column
				// 9. Clipping is tested on the destination only.
				int source = y * image.Width + (mirrored ? image.Width - 1 - x : x);
				// Transparent source pixels leave both planes untouched.
				if (px < 0 || px >= Width || !image.Covered[source])
					continue;

				Pixels[py * Width + px] = image.Pixels[source];
				Covered[py * Width + px] = true;
			}
		}
	}

	/// <summary>ImgFillSurface: a byte fill, clipped.</summary>
	public void Fill(int left, int top, int width, int height, byte color)
	{
		// A zero or negative width or height draws nothing.
		for (int y = Math.Max(0, top); y < Math.Min(Height, top + height); y++)
		{
			for (int x = Math.Max(0, left); x < Math.Min(Width, left + width); x++)
			{
				Pixels[y * Width + x] = color;
				Covered[y * Width + x] = true;
			}
		}
	}

	/// <summary>
	/// 0x1517's loop: each glyph blitted with the current colour remap, the
	/// pen advancing by the clamped cell width. Returns the width drawn.
	/// </summary>
	public int DrawText(Font font, ReadOnlySpan<byte> text, int left, int top)
	{
		ArgumentNullException.ThrowIfNull(font);

		int x = left;
		foreach (byte c in text)
		{
			Glyph glyph = font.Drawn(c);
			if (glyph is not null)
			{
				for (int y = 0; y < font.Height; y++)
				{
					for (int i = 0; i < glyph.Width; i++)
					{
						int px = x + i, py = top + y;
						if (px < 0 || px >= Width || py < 0 || py >= Height)
							continue;

						// Glyph pixels that Paint maps to null are transparent.
						if (font.Paint(glyph.Pixels[y * glyph.Width + i]) is { } paint)
						{
							Pixels[py * Width + px] = paint;
							Covered[py * Width + px] = true;
						}
					}
				}
			}

			// The pen advances even when a byte has no glyph, so an undrawn character still takes
			// its width.
			x += font.Width(c);
		}

		// The returned width includes any part clipped off the canvas.
		return x - left;
	}

	/// <summary>
	/// The caller's <c>rgbPalette</c> pass: 6-bit entries expanded with the
	/// six-to-eight rule.
	/// </summary>
	public uint[] ToArgb(Palette palette)
	{
		ArgumentNullException.ThrowIfNull(palette);

		var result = new uint[Pixels.Length];
		for (int i = 0; i < result.Length; i++)
		{
			// Uncovered pixels stay 0, which is fully transparent in ARGB.
			if (!Covered[i])
				continue;

			VgaColor colour = palette[Pixels[i]];
			result[i] = 0xFF00_0000u
				| (uint)Expand(colour.Red) << 16
				| (uint)Expand(colour.Green) << 8
				| Expand(colour.Blue);
		}

		return result;
	}

	/// <summary>DOSBox's SIXTOEIGHT.</summary>
	public static byte Expand(byte six) => (byte)(six << 2 | six >> 4);
}
