/*
 * Tests whether a point lies inside an inclusive rectangle, comparing every coordinate as signed
 * 16-bit.
 */
namespace DarkSun.Core.Frontend;

public static class GuiGeometry
{
	public static bool InRectangle(int left, int top, int right, int bottom, int x, int y)
	{
		return unchecked((short)x >= (short)left && (short)x <= (short)right && (short)y >= (short)top && (short)y <= (short)bottom);
	}
}
