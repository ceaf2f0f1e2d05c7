using System.Buffers.Binary;

namespace DarkSun.Core.World;

/// <summary>
/// The animator record's precise hit test - <c>ScreenPointToActorCellCode</c>'s RLE span walk over a bitmap frame.
/// </summary>
public static class SpriteHit {
	private const int FrameCountAt = 4, FrameOffsetsAt = 6, FrameHeaderSize = 4;
	private const byte EndOfFrame = 0xFF;
	private const int LastSpanFlag = 0x8000, SpanStartMask = 0x7FFF;
	private const int SpanWidthAt = 2, SpanDataLengthAt = 3, SpanHeaderSize = 4;

	/// <summary>Tests whether a point hits an opaque pixel of a frame, positioned at the origin.</summary>
	/// <param name="bitmap">The payload.</param>
	/// <param name="frame">The frame index.</param>
	/// <param name="originX">The x.</param>
	/// <param name="originY">The y.</param>
	/// <param name="x">The px.</param>
	/// <param name="y">The py.</param>
	/// <returns>The decision.</returns>
	public static bool Test(ReadOnlySpan<byte> bitmap, int frame, int originX, int originY, int x, int y) {
		// A frame index at or past the header's frame count is a miss, not an error.
		if ((ushort)frame >= Word(bitmap, FrameCountAt)) { return false; }   // 0x12211
		// Each frame header is four bytes from offset 6, so frame 2's data offset is the dword at
		// byte 14.
		long offset = BinaryPrimitives.ReadUInt32LittleEndian(bitmap[(FrameOffsetsAt + (FrameHeaderSize * (ushort)frame))..]);  // 0x12234: frame header's first dword
		short pointX = (short)(x - originX);    // the callers pass the screen position and the actor origin
		// The row difference wraps into a byte, so a point one row above the origin compares as
		// row 255.
		byte pointY = (byte)(y - originY);

		// 0x1224D / 0x122B5: per frame up to the trailing 0xFF rows, per span up to the flag
		long row = offset + SpanHeaderSize;
		while (row < bitmap.Length) {
			byte rowIndex = bitmap[(int)row++];
			if (rowIndex == EndOfFrame) { return false; }
			int flagged = 0;
			while ((flagged & LastSpanFlag) == 0) {
				// A span header running past the payload ends the walk as a miss instead of
				// reading out of range.
				if (row + SpanHeaderSize > bitmap.Length) { return false; }
				flagged = Word(bitmap, (int)row);
				int start = flagged & SpanStartMask;
				byte width = bitmap[(int)row + SpanWidthAt];
				// 0x1227F: the span data follows the 4-byte header, length-prefixed
				long dataLength = bitmap[(int)row + SpanDataLengthAt];
				long next = row + SpanHeaderSize + dataLength;
				// 0x12295: row equality then the inclusive width window
				if (rowIndex == pointY) {
					// Once a span starts past the point, the walk reports a miss without trying
					// later spans in the row.
					if (start > pointX) { return false; }
					// The window is inclusive at both ends: start 10 with width 4 hits x 10
					// through 14.
					if (start + width >= pointX) { return true; }
				}
				row = next;
			}
		}
		return false;
	}
	private static int Word(ReadOnlySpan<byte> bytes, int at) => BinaryPrimitives.ReadUInt16LittleEndian(bytes[at..]);
}
