using DarkSun.Content.Graphics;

namespace DarkSun.Presentation;

/// <summary>
/// The GUI flag that recolours a bitmap through a table before it is drawn.
/// </summary>
public static class GuiBitmapRecolor
{
	public const int RecolorFlag = 8;

	/// <summary>Returns -1 for a missing bitmap, otherwise 0.</summary>
	public static int Apply(byte[] bitmap, int guiFlags, ReadOnlySpan<byte> table)
	{
		if (bitmap is null)
			return -1;

		// Only flag bit 8 triggers the recolour; the other flag bits are ignored here.
		if ((guiFlags & RecolorFlag) != 0)
			BitmapRecolor.Apply(bitmap, table);

		return 0;
	}
}
