/*
 * Implements an editable text box control on top of a gap buffer. Create sizes the control and
 * allocates its line tables, Layout walks the buffer to split it into wrapped lines and find the
 * caret line, and Redraw paints the lines that fit, starting from SelectedLine. HandleKey and
 * Click edit the text or move the caret, then lay out and redraw again. GuiEboxScrollCache keeps
 * the first line last painted, so the frame is repainted only when the view shifts.
 * GuiEboxHighlight owns the single caret and saves the screen pixels under it so that Remove can
 * restore them.
 */
using DarkSun.Core.Text;

namespace DarkSun.Core.Frontend;

public sealed class GuiEbox
{
	private const int BorderReserve = 14;
	private const ushort BorderFlag = 1;

	private const int FrameMode = 3;
	private const int InsertCharacterOperation = 0;
	private const int FirstPrintable = 32;
	private const int LastPrintable = 126;
	private const int PixelsPerRow = 320;
	private const int FirstBestX = 9999;
	private const int FirstBestY = 65000;
	private const int CaretMargin = 5;
	private const byte CarriageReturn = 13;
	private const byte LineFeed = 10;
	private const byte Space = 32;
	/// <summary>
	/// Marks an unset break point in Layout and bounds the caret search loop in PlaceCaretAt.
	/// </summary>
	private const ushort NoPosition = 0xffff;
	/// <summary>
	/// Height given to a line with no glyphs, such as an empty last line.
	/// </summary>
	private const ushort EmptyLineHeight = 7;

	public const ushort SelectableFlag = 2;
	public const ushort MultiLineFlag = 4;
	public const ushort EnterCommandFlag = 8;
	public const ushort ActiveFlag = 0x8000;

	/// <summary>
	/// Prepares the box inside window and shifts it by dx, dy. Returns -1 if the control bitmaps
	/// fail to load, else 0. TextSize is cast to ushort, so a value of 70000 gives a 4464-byte
	/// buffer.
	/// </summary>
	public int Create(GuiOpenWindow window, int dx, int dy, IGuiResources resources, GuiErrorState errors)
	{
		ArgumentNullException.ThrowIfNull(window);
		// ReplaceOnNextKey makes the first typed key run buffer command 8 before inserting.
		// FirstLine -1 forces the frame to be drawn on the first Redraw.
		ScrollCache.ReplaceOnNextKey = true;
		Window = window;
		ScrollCache.FirstLine = -1;
		Text = new GapBuffer(new byte[(ushort)TextSize]) { Flags = SelectableFlag };
		Text.Command(8, 0, null);
		if ((Flags & BorderFlag) != 0)
		{
			// With a border, the control record loses 14 pixels of width and its StoredRectangle
			// is cleared.
			window.Controls.Update(Control, record => record with { Width = (short)(record.Width - BorderReserve), StoredRectangle = null });
		}

		if (window.Controls.InitializeBitmaps(Control, resources, errors) != 0)
		{
			return -1;
		}

		// A text area left at 0,0 is derived: an all-zero one takes the control rectangle, then
		// each side is inset by 3 pixels for each set bit among draw flags 0x1 and 0x2. Example: a
		// control at 10,20 of 100x50 with both bits set gives 10,20,109,69, then 16,26,103,63.
		if (TextLeft == 0 && TextTop == 0)
		{
			if (TextRight == 0 && TextBottom == 0)
			{
				TextArea = ControlRectangle();
			}

			int pad = ((Control.DrawFlags & 0x2) != 0 ? 1 : 0) + ((Control.DrawFlags & 0x1) != 0 ? 1 : 0);
			pad *= 3;
			TextArea = GuiRectangles.Set(TextLeft + pad, TextTop + pad, TextRight - pad, TextBottom - pad);
			if (GuiRectangles.IsZero(Bounds))
			{
				Bounds = TextArea;
			}
		}

		// Bounds, TextArea and the control record are all moved by the same offset so they stay
		// aligned.
		Bounds = GuiRectangles.Offset(Bounds, dx, dy);
		TextArea = GuiRectangles.Offset(TextArea, dx, dy);
		window.Controls.Update(Control, record => record with { Left = (short)(record.Left + dx), Top = (short)(record.Top + dy), StoredRectangle = null });
		SelectedLine = 0;
		CaretLineStart = 0;
		CaretPosition = 0;
		Word90 = 0;
		Word92 = 0;
		WordList.Create(out WordList lines, LineCapacity, null);
		LineStarts = lines;
		GuiLists.CreatePairList(out PairList heights, LineCapacity, null);
		LineHeights = heights;
		GuiLists.CreateRecordList(out RecordList records, (ushort)RecordCapacity, null);
		Records = records;
		GuiLists.CreatePointList(out PointList points, (ushort)PointCapacity, null);
		Points = points;
		return 0;
	}

	/// <summary>
	/// Builds an inclusive rectangle, so right is left plus width minus one and bottom is top plus
	/// height minus one.
	/// </summary>
	private GuiRectangle ControlRectangle()
	{
		GuiControlRecord record = Control;
		return GuiRectangles.Set(record.Left, record.Top, record.Left + record.Width - 1, record.Top + record.Height - 1);
	}

	/// <summary>
	/// Leaves a zero-length buffer, which Create replaces with one of TextSize bytes.
	/// </summary>
	public GuiEbox(WordList lineStarts, PairList lineHeights)
	{
		LineStarts = lineStarts;
		LineHeights = lineHeights;
		Text = new GapBuffer([]);
		ScrollCache = new GuiEboxScrollCache();
	}

	public WordList LineStarts { get; private set; }
			public PairList LineHeights { get; private set; }
			public int TextTop { get; set; }
			public int TextBottom { get; set; }
		/// <summary>
		/// Padding and Height share storage with TextTop and TextBottom, so writing one changes the
		/// other.
		/// </summary>
		public int Padding { get => TextTop; set => TextTop = value; }
		public int Height { get => TextBottom; set => TextBottom = value; }
		public int SelectedLine { get; set; }
		public int SumLineHeights(int first, int last, out int total)
	{
		total = 0;
		int count = LineHeights.Count;
		if (count == 0)
		{
			return 0;
		}

		int firstIndex = unchecked((short)first) >= 0 ? (ushort)first : 0;
		ushort lastIndex = (ushort)last;
		if ((ushort)(count - 1) < lastIndex)
		{
			lastIndex = (ushort)(count - 1);
		}

		for (int i = firstIndex; i <= lastIndex; i++)
		{
			total = (ushort)(total + LineHeights[i].Item1);
		}

		return 0;
	}
public void VisibleRange(out int first, out int last)
	{
		int top = (short)TextTop;
		first = (short)SelectedLine;
		int total = HeightOf(first);
		last = first;
		for (short line = (short)(first + 1); (ushort)LineHeights.Count > (ushort)line; line++)
		{
			total = (short)(total + HeightOf(line));
			if ((short)TextBottom >= (short)(total + top))
			{
				last = line;
			}
		}
	}
/// <summary>
/// The unsigned cast folds a negative index and one of 64 or more into one test, and both return 0
/// without reading LineHeights.
/// </summary>
private int HeightOf(int line)
	{
		if ((uint)line >= 64)
		{
			return 0;
		}

		return LineHeights[line].Item1;
	}
/// <summary>
/// Repaints the visible lines, clipped to the text area inside the window clip, and then redraws
/// the caret. Returns -1 if reading a line fails, else 0. Nothing is drawn while window flag 0x0004
/// is set.
/// </summary>
public int Redraw(GuiDrawServices draw, GuiEboxHighlight highlight, int page, GuiErrorState errors)
	{
		ArgumentNullException.ThrowIfNull(draw);
		ArgumentNullException.ThrowIfNull(highlight);
		ArgumentNullException.ThrowIfNull(errors);
		GuiOpenWindow window = Window ?? throw new InvalidOperationException("The text box has no window.");
		if ((window.Flags & 0x0004) != 0)
		{
			return 0;
		}

		SavedDrawContext save = new();
		// The saved context is restored on every later exit, including the read failure.
		draw.Context.Save(save);
		GuiRegion target = new();
		target.SetToRectangle(TextArea);
		GuiRegion.Translate(target, window.X, window.Y, target);
		GuiRegion.Intersect(target, window.Clip, target);
		draw.Context.LoadClip(target);
		draw.Context.SetOrigin(window.X, window.Y);
		// The mouse cursor and the caret come off before painting and go back on after it.
		draw.Cursor.EraseIfPagesAgree();
		highlight.Remove(this);
		int first = 0;
		int last = 0;
		short y = 0;
		if (LineHeights.Count != 0)
		{
			y = (short)TextTop;
			VisibleRange(out first, out last);
			// The frame is repainted only when the top visible line differs from the cached one,
			// so setting FirstLine to -1 forces a repaint.
			if ((short)first != ScrollCache.FirstLine)
			{
				ScrollCache.FirstLine = (short)first;
				window.Controls.DrawFrame(Control, FrameMode, draw.Colors, draw.Shapes, draw.Text);
			}
		}

		if (LineHeights.Count != 0)
		{
			for (ushort line = (ushort)first; line <= (ushort)last; line++)
			{
				ushort start = (ushort)LineStarts[line];
				// A line runs to the next line start, or, for the final entry, to the end of the
				// text. Example: starts 0, 12 and 20 with 27 bytes of text give lengths 12, 8 and
				// 7.
				ushort length = (ushort)((ushort)(LineStarts.Count - 1) == line ? TextLength() - start : LineStarts[line + 1] - LineStarts[line]);
				if (length != 0)
				{
					// Command 5 fills transfer.Data with the line's bytes, which are then drawn.
					GapTransfer transfer = new(start, length, new byte[length + 1]);
					if (Text.Command(5, InsertCharacterOperation, transfer) != 0)
					{
						draw.Context.Restore(save);
						return -1;
					}

					draw.Text.DrawText(TextLeft, y, 253, draw.Colors[5], transfer.Data.AsSpan(0, length));
				}

				// Each line is drawn at its top y, then y moves down by that line's height.
				y = (short)(y + HeightOf(line));
			}
		}

		highlight.DrawCaret(this, page, draw.Context, draw.Shapes, draw.Colors, errors);
		draw.Cursor.DrawIfPagesAgree();
		draw.Context.Restore(save);
		return 0;
	}

	/// <summary>
	/// Moves the top visible line back by count lines and ignores a target outside the line list.
	/// It then always forces a frame repaint and redraws. A negative count moves forward.
	/// </summary>
	public void ScrollBack(int count, GuiDrawServices draw, GuiEboxHighlight highlight, int page, GuiErrorState errors)
	{
		short line = (short)(SelectedLine - count);
		if (line >= 0 && (ushort)LineHeights.Count > (ushort)line)
		{
			SelectedLine = line;
		}

		ScrollCache.FirstLine = -1;
		Redraw(draw, highlight, page, errors);
	}

	/// <summary>
	/// Counts the bytes outside the gap. With Capacity 100, First 10 and Last 89 it gives 10 + 100
	/// - 1 - 89 = 20.
	/// </summary>
	private int TextLength()
	{
		GapBuffer text = Text;
		return (ushort)(text.First + text.Capacity - 1 - text.Last);
	}

	public int SelectedLineHeight => HeightOf(SelectedLine);

	/// <summary>
	/// Applies one key code. Returns 0 when the key is handled or ignored, and -1 when insertion,
	/// layout or caret placement fails. Returns 1 for a non-printable character, or when the caret
	/// is already on the first or last line. The low 16 bits of key select the case, and the low
	/// byte is the inserted character.
	/// </summary>
	public int HandleKey(int key, IGuiFontMetrics font, GuiDrawServices draw, GuiEboxHighlight highlight, int page, GuiErrorState errors)
	{
		ArgumentNullException.ThrowIfNull(font);
		ArgumentNullException.ThrowIfNull(draw);
		ArgumentNullException.ThrowIfNull(highlight);
		ArgumentNullException.ThrowIfNull(errors);
		// Cleared on every key, so the caller sees only an Enter command from this call.
		highlight.PendingCommand = 0;
		const ushort ClearWord = 3592;
		const ushort EraseWord = 19200;
		const ushort DeleteWord = 19712;
		const ushort CutWord = 21248;
		const ushort LeftArrow = 18176;
		const ushort RightArrow = 20224;
		const ushort UpArrow = 18432;
		const ushort DownArrow = 20480;
		const ushort Enter = 7181;
		const int KeyCharacterMask = 0xff;
		const ushort ControlKeyCharacter = 82;
		ushort word = (ushort)key;
		bool directCommand = false;
		switch (word)
		{
			// These codes are ignored outright, with no layout or redraw.
			case 1:
			case 2:
			case 4:
			case 8:
			case 0x10:
			case 0x20:
			case 0x40:
			case 0x80:
			case 0x11b:
			case 0x801:
			case 0x802:
			case 0x804:
			case 0x808:
			case 0x810:
			case 0x820:
			case 0x840:
			case 0x880:
				return 0;
			// Code 82 inserts nothing but still runs the layout and redraw below.
			case ControlKeyCharacter:
				directCommand = true;
				break;
			case ClearWord:
				Text.Command(14, 0, null);
				directCommand = true;
				break;
			case EraseWord:
				Text.Command(11, 0, null);
				directCommand = true;
				break;
			case DeleteWord:
				Text.Command(12, 0, null);
				directCommand = true;
				break;
			case CutWord:
				Text.Command(13, 0, null);
				directCommand = true;
				break;
			case LeftArrow:
				// Moves the gap by the buffer's whole capacity, a distance that no text position
				// can exceed.
				Text.MoveGap(-Text.Capacity);
				directCommand = true;
				break;
			case RightArrow:
				Text.MoveGap(Text.Capacity);
				directCommand = true;
				break;
			case UpArrow:
				if (SelectedLine == 0)
				{
					return 1;
				}
				// MoveCaretToLineStart lays out itself, and the common path below lays out again.
				MoveCaretToLineStart(font, (ushort)(SelectedLine - 1));
				directCommand = true;
				break;
			case DownArrow:
				if ((ushort)SelectedLine == (ushort)(LineStarts.Count - 1))
				{
					return 1;
				}
				MoveCaretToLineStart(font, (ushort)(SelectedLine + 1));
				directCommand = true;
				break;
			// Enter is 0x1C0D, whose low byte 13 is a carriage return. With EnterCommandFlag set
			// and a nonzero EnterCommand, the caret is released and the command is left in
			// PendingCommand. Otherwise a single-line box ignores Enter, and a multi-line box
			// falls through and inserts the carriage return.
			case Enter:
				if ((Flags & EnterCommandFlag) != 0 && EnterCommand != 0)
				{
					highlight.End(this);
					highlight.PendingCommand = EnterCommand;
					return 0;
				}
				if ((Flags & MultiLineFlag) == 0)
				{
					return 0;
				}
				break;
		}

		if (!directCommand)
		{
			if (ScrollCache.ReplaceOnNextKey)
			{
				Text.Command(8, 0, null);
			}
			int ch = word & KeyCharacterMask;
			// Only line feed, carriage return and bytes 32 to 126 are inserted. A key whose low
			// byte is 9 returns 1 with nothing changed.
			if (ch != LineFeed && ch != CarriageReturn && (ch < FirstPrintable || ch > LastPrintable))
			{
				return 1;
			}
			if (Text.Command(InsertCharacterOperation, ch, null) != 0)
			{
				return -1;
			}
		}
		// Cleared for every key that reaches here, direct commands included.
		ScrollCache.ReplaceOnNextKey = false;

		highlight.Remove(this);
		if (Layout(font) != 0)
		{
			return -1;
		}
		Redraw(draw, highlight, page, errors);
		if (PlaceCaret(font, highlight) != 0)
		{
			return -1;
		}
		highlight.DrawCaret(this, page, draw.Context, draw.Shapes, draw.Colors, errors);
		return 0;
	}

	/// <summary>
	/// Gives this box the caret if another box or none holds it, moves the caret to the character
	/// nearest x, y, and returns Redraw's result.
	/// </summary>
	public int Click(int x, int y, IGuiFontMetrics font, GuiDrawServices draw, GuiEboxHighlight highlight, int page, GuiErrorState errors)
	{
		ArgumentNullException.ThrowIfNull(highlight);
		if (!ReferenceEquals(highlight.Box, this))
		{
			highlight.Activate(this, font, draw, page, errors);
		}
		PlaceCaretAt(x, y, font, draw, highlight, page, errors, out _, out _, out _);
		return Redraw(draw, highlight, page, errors);
	}

/// <summary>
/// Scores every offset from 0 to the text length by horizontal distance plus 320 times vertical
/// distance, and moves the caret to the first lowest score. A glyph on the clicked row therefore
/// beats one on any other row: 4 pixels left on the same row scores 4, while 8 pixels above scores
/// 2560. It then reports the caret's line, line start and offset.
/// </summary>
public int PlaceCaretAt(int x, int y, IGuiFontMetrics font, GuiDrawServices draw, GuiEboxHighlight highlight, int page, GuiErrorState errors, out int line, out int lineStart, out int position)
	{
		ArgumentNullException.ThrowIfNull(font);
		ArgumentNullException.ThrowIfNull(highlight);
		int top = highlight.Target is GuiOpenWindow window ? window.Clip.Bounds.Top : 0;
		ushort best = 0;
		long bestX = FirstBestX;
		long bestY = FirstBestY;
		int length = TextLength();
		for (ushort offset = 0; offset <= (ushort)length; offset++)
		{
			CharacterPosition(font, offset, out short glyphX, out short glyphY);
			long dx = AbsoluteWord((short)(x - glyphX));
			// y is made relative to the window clip top and shifted by half the caret height.
			// Since glyphY is a line's bottom, a click at the vertical middle of that line scores
			// 0.
			long dy = AbsoluteWord((short)((short)(y - glyphY) - (short)top + highlight.CaretHeight / 2)) * PixelsPerRow;
			if (dx + dy < bestX + bestY)
			{
				best = offset;
				if (bestX + bestY + CaretMargin < dx + dy)
				{
					best++;
				}
				bestX = dx;
				bestY = dy;
			}
			// Stops at 0xffff because the ushort offset would otherwise wrap to 0 and keep the
			// loop going.
			if (offset == NoPosition)
			{
				break;
			}
		}
		// Both arguments are best, so the caret always moves; the caret height is left unchanged.
		MoveCaretWhenEqual(font, best, best);
		PlaceCaret(font, highlight, setHeight: false);
		highlight.DrawCaret(this, page, draw.Context, draw.Shapes, draw.Colors, errors);
		line = SelectedLine;
		lineStart = CaretLineStart;
		position = CaretPosition;
		return 0;
	}

	private void MoveCaretToLineStart(IGuiFontMetrics font, ushort line)
	{
		short position = LineStarts[line];
		MoveCaretWhenEqual(font, position, position);
	}

	/// <summary>
	/// Stores the caret's pixel position in highlight even when the lookup fails, and returns the
	/// failure code. On success it updates the caret height unless setHeight is false.
	/// </summary>
	private int PlaceCaret(IGuiFontMetrics font, GuiEboxHighlight highlight, bool setHeight = true)
	{
		int word = CharacterPosition(font, CaretPosition, out short x, out short y);
		highlight.CaretX = x;
		highlight.CaretY = y;
		if (word != 0)
		{
			return word;
		}
		if (setHeight)
		{
			highlight.SetCaretHeightFromSelectedLine(this);
		}

		return 0;
	}

	private static int AbsoluteWord(short value)
	{
		return value >= 0 ? value : (short)-value;
	}

	/// <summary>
	/// Rebuilds LineStarts and LineHeights one byte at a time. Lines break at line feed or carriage
	/// return, and wrap when the next glyph would pass Right - Left - 1 pixels. A wrap carries the
	/// current word to the new line when an earlier word on the line has ended; otherwise it breaks
	/// at the glyph. It stores the caret line, its start and the caret offset, and returns -1 on a
	/// read failure, a zero font height or width, or a failed list write.
	/// </summary>
	public int Layout(IGuiFontMetrics font)
	{
		ArgumentNullException.ThrowIfNull(font);
		ushort lineHeight = 0;
		ushort width = 0;
		ushort lineCount = 0;
		ushort glyphWidth = 0;
		// wrapBreak is the start of the word being measured, and softBreak is set once a word has
		// been followed by a space. Both must be set to wrap at a word boundary.
		ushort wrapBreak = NoPosition;
		ushort softBreak = NoPosition;
		// Width of the word since wrapBreak, which becomes the next line's starting width when
		// that word is carried over.
		ushort pendingBreakWidth = 0;
		bool pendingBreak = false;
		// These track the caret line, its start and the caret offset; originalCaret is the
		// position at which they are taken a second time.
		ushort edited = 0;
		ushort startAtEdit = 0;
		ushort originalEnd = 0;
		ushort originalCaret = 0;
		ushort maxWidth = (ushort)(Right - Left - 1);
		GapTransfer transfer = new(0, 1, new byte[2]);

		LineStarts.ResetCount();
		LineHeights.ResetCount();
		if (LineStarts.Set(0, 0) != 0)
		{
			return -1;
		}

		ushort end = (ushort)(Text.First + Text.Capacity - 1 - Text.Last);
		for (ushort position = 0; position < end; position++)
		{
			transfer.Start = position;
			if (Text.Command(5, 0, transfer) != 0)
			{
				return -1;
			}

			byte value = transfer.Data[0];
			bool hardBreak = value is LineFeed or CarriageReturn;
			if (!hardBreak)
			{
				ushort glyphHeight = (ushort)font.FontHeight;
				if (glyphHeight == 0)
				{
					return -1;
				}
				if (glyphHeight > lineHeight)
				{
					lineHeight = glyphHeight;
				}
				glyphWidth = (ushort)font.GlyphWidth((sbyte)value);
				if (glyphWidth == 0)
				{
					return -1;
				}
			}

			// Example: maxWidth 100, width 96 and a glyph of 6 give 102, so a new line starts.
			if (hardBreak || (ushort)(width + glyphWidth) > maxWidth)
			{
				if (lineHeight == 0)
				{
					lineHeight = EmptyLineHeight;
				}

				ushort breakPosition;
				if (hardBreak)
				{
					// After a hard break the new line starts at the break byte itself, with zero
					// width.
					width = 0;
					breakPosition = position;
				}
				else if (wrapBreak == NoPosition || softBreak == NoPosition)
				{
					// With no finished word before the current one, the new line starts at this
					// glyph.
					width = glyphWidth;
					breakPosition = position;
				}
				else
				{
					// The carried word plus this glyph start the new line. If the caret falls
					// inside the carried word, the caret line becomes the new line.
					width = (ushort)(pendingBreakWidth + glyphWidth);
					breakPosition = wrapBreak;
					if ((short)wrapBreak <= (short)startAtEdit && (short)startAtEdit < (short)position)
					{
						edited = (ushort)(lineCount + 1);
					}
				}

				if (LineStarts.Set((ushort)(lineCount + 1), (short)breakPosition) != 0 || LineHeights.Set(lineCount, (short)lineHeight) != 0)
				{
					return -1;
				}
				lineCount++;
				lineHeight = 0;
				wrapBreak = NoPosition;
				softBreak = NoPosition;
				pendingBreakWidth = 0;
				pendingBreak = false;
			}
			else
			{
				width += glyphWidth;
				pendingBreakWidth += glyphWidth;
				if (pendingBreak)
				{
					if (value == Space)
					{
						softBreak = wrapBreak;
						wrapBreak = NoPosition;
						pendingBreak = false;
					}
				}
				else if (value != Space)
				{
					wrapBreak = position;
					pendingBreakWidth = glyphWidth;
					pendingBreak = true;
				}
			}

			// Reaching the byte before First puts the caret just after it. The test below repeats
			// one byte later, so a break taken at that byte moves the caret to the new line.
			if ((ushort)(Text.First - 1) == position)
			{
				originalCaret = (ushort)(position + 1);
				edited = lineCount;
				originalEnd = (ushort)LineStarts[lineCount];
				startAtEdit = (ushort)(position + 1);
			}

			if (position == originalCaret)
			{
				edited = lineCount;
				originalEnd = (ushort)LineStarts[lineCount];
				startAtEdit = position;
			}
		}

		// The caret line also becomes the top visible line, since VisibleRange starts from
		// SelectedLine.
		SelectedLine = (short)edited;
		CaretLineStart = (short)originalEnd;
		CaretPosition = (short)startAtEdit;
		if (lineHeight == 0)
		{
			lineHeight = EmptyLineHeight;
		}

		// The last line's height is stored after the loop, giving LineHeights as many entries as
		// LineStarts.
		if (LineHeights.Set(lineCount, (short)lineHeight) != 0)
		{
			return -1;
		}
		ScrollCache.FirstLine = -1;
		return 0;
	}

	public int CharacterPosition(IGuiFontMetrics font, int offset, out short x, out short y)
	{
		ArgumentNullException.ThrowIfNull(font);
		x = 0;
		y = 0;
		ushort target = (ushort)offset;
		ushort lineCount = (ushort)LineHeights.Count;
		ushort line = 0;
		if (line < lineCount)
		{
			do
			{
				if ((ushort)LineStarts[line] > target)
				{
					break;
				}
				line++;
			} while (line < lineCount);
		}
		if (line != 0)
		{
			line--;
		}

		VisibleRange(out int first, out int last);
		if (SumLineHeights(first, line, out int lineAdvance) != 0)
		{
			return -1;
		}

		y = (short)lineAdvance;
		if (line < (ushort)first || line > (ushort)last)
		{
			return 0;
		}

		if (y == 0)
		{
			y = (short)font.FontHeight;
		}
		// Subtracting TextTop - Top and then adding TextTop nets to adding Top.
		y = (short)(y - (short)(TextTop - Top));
		x = (short)TextLeft;
		y = (short)(y + TextTop);

		GapTransfer transfer = new(0, 1, new byte[2]);
		for (ushort position = (ushort)LineStarts[line]; position < target; position++)
		{
			transfer.Start = position;
			if (Text.Command(5, 0, transfer) != 0)
			{
				return -1;
			}

			sbyte value = (sbyte)transfer.Data[0];
			// Only printable bytes add width, so a line break byte at a line start counts as zero.
			if (value is >= FirstPrintable and <= LastPrintable)
			{
				ushort glyphWidth = (ushort)font.GlyphWidth(value);
				if (glyphWidth == 0)
				{
					return -1;
				}
				x = (short)(x + glyphWidth);
			}
		}

		return 0;
	}
	/// <summary>
	/// Copied into the highlight's PendingCommand when Enter is pressed with EnterCommandFlag set.
	/// </summary>
	public ushort EnterCommand { get; set; }

	/// <summary>
	/// Paints the frame, then the text; returns -1 if the frame fails.
	/// </summary>
	public int Draw(GuiDrawServices draw, GuiEboxHighlight highlight, int page, GuiErrorState errors)
	{
		ArgumentNullException.ThrowIfNull(draw);
		GuiOpenWindow window = Window ?? throw new InvalidOperationException("The text box has no window.");
		return window.Controls.DrawFrame(Control, FrameMode, draw.Colors, draw.Shapes, draw.Text) != 0 ? -1 : Redraw(draw, highlight, page, errors);
	}

	/// <summary>
	/// Releases the caret if this box holds it, drops the buffer and lists, then releases the
	/// control bitmaps through free. Returns -1 if ending the caret or releasing the bitmaps fails.
	/// Highlight references to this box are cleared last, which also covers a box whose ActiveFlag
	/// was never set.
	/// </summary>
	public int Destroy(GuiEboxHighlight highlight, Action<object?>? free = null)
	{
		ArgumentNullException.ThrowIfNull(highlight);
		GuiOpenWindow window = Window ?? throw new InvalidOperationException("The text box has no window.");
		if (ReferenceEquals(highlight.Box, this) && highlight.End(this) != 0)
		{
			return -1;
		}

		Text = new GapBuffer([]);
		LineStarts = EmptyWordList();
		LineHeights = EmptyPairList();
		Records = null;
		Points = null;

		if (window.Controls.ReleaseBitmaps(Control, free) != 0)
		{
			return -1;
		}
		if (ReferenceEquals(highlight.Box, this))
		{
			highlight.Target = null;
			highlight.Box = null;
		}

		return 0;
	}


			public GuiEbox()
			: this(EmptyWordList(), EmptyPairList())
		{
		}


		public GuiOpenWindow? Window { get; set; }
		public int ControlId { get; set; }
		public int LineCapacity { get; set; }
		public int RecordCapacity { get; set; }
		public int PointCapacity { get; set; }
			public int TextSize { get; set; }
		public ushort Flags { get; set; }
		public int Bottom { get; set; }
		public int TextRight { get; set; }
		public int Word90 { get; set; }
		public int Word92 { get; set; }
		public RecordList? Records { get; set; }
		public PointList? Points { get; set; }

		/// <summary>
		/// Stored in Left, Top, Right and Bottom; Right - Left sets the wrap width in Layout.
		/// </summary>
		public GuiRectangle Bounds
		{
			get => new(Left, Top, Right, Bottom);
			set => (Left, Top, Right, Bottom) = (value.Left, value.Top, value.Right, value.Bottom);
		}

		public GuiRectangle TextArea
		{
			get => new(TextLeft, TextTop, TextRight, TextBottom);
			set => (TextLeft, TextTop, TextRight, TextBottom) = (value.Left, value.Top, value.Right, value.Bottom);
		}


		private GuiControls ControlList => Window?.Controls ?? throw new InvalidOperationException("The text box has no window, so its control record cannot be found.");

		/// <summary>
		/// Looked up by kind and ControlId on every access, so it reflects records replaced through
		/// Controls.Update. Throws when the window or the control is missing.
		/// </summary>
		public GuiControlRecord Control => ControlList.Find("EBOX", ControlId) ?? throw new InvalidOperationException($"The window has no EBOX control {ControlId}.");

		private static WordList EmptyWordList()
		{
			WordList.Create(out WordList list, 0, null);
			return list;
		}

		private static PairList EmptyPairList()
		{
			GuiLists.CreatePairList(out PairList list, 0, null);
			return list;
		}

		public GapBuffer Text { get; set; }
			public GuiEboxScrollCache ScrollCache { get; set; }
		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int TextLeft { get; set; }

		public int CaretLineStart { get; set; }
		public int CaretPosition { get; set; }

		/// <summary>
		/// Copies length bytes from offset 0 into destination with buffer command 5; length is cut
		/// to 16 bits.
		/// </summary>
		public int GetText(byte[] destination, int length)
		{
			GapTransfer request = new(0, (ushort)length, destination);
			return Text.Command(5, 0, request) == 0 ? 0 : -1;
		}

		/// <summary>
		/// Takes text up to its first zero byte, or all of it, passes a copy to buffer command 6
		/// and lays out again. Returns -1 if either step fails.
		/// </summary>
		public int SetText(IGuiFontMetrics font, ReadOnlySpan<byte> text)
		{
			int terminator = text.IndexOf((byte)0);
			if (terminator < 0)
			{
				terminator = text.Length;
			}

			GapTransfer transfer = new(0, (ushort)terminator, text[..terminator].ToArray());
			if (Text.Command(6, 0, transfer) != 0)
			{
				return -1;
			}
			return Layout(font) == 0 ? 0 : -1;
		}

		/// <summary>
		/// Returns 0 and does nothing unless position and check agree in their low 16 bits.
		/// Otherwise it runs buffer command 15 with position and returns Layout's result.
		/// </summary>
		public int MoveCaretWhenEqual(IGuiFontMetrics font, int position, int check)
		{
			if ((short)position != (short)check)
			{
				return 0;
			}

			Text.Command(15, (ushort)position, null);
			return Layout(font);
		}
	}

	/// <summary>
	/// ReplaceOnNextKey marks that the next typed key runs buffer command 8 first. FirstLine is the
	/// top line last painted, with -1 meaning none.
	/// </summary>
	public sealed class GuiEboxScrollCache
		{
		
			public bool ReplaceOnNextKey { get; set; }
		
		
			public short FirstLine { get; set; } = -1;
		}
	
	/// <summary>
	/// Owns the single caret. Box and Target name the box and window holding it, and Mode 1 means
	/// active. ScreenArea and SavedPixels are surface handles for the caret's screen rectangle and
	/// the pixels saved from it, each -1 when absent.
	/// </summary>
	public sealed class GuiEboxHighlight(IGuiSurfaceOps surfaces, IGuiCursor cursor)
	{
		private const int DefaultCaretHeight = 9;
		private const ushort ClearActive = 0x7fff;
		public const int CaretColorSlot = 4;
		private const int CaretWidth = 2;
		private const int DrawSurfaceError = 19;
		private const short NoSurface = -1;
		private readonly IGuiSurfaceOps images = surfaces;
		private readonly IGuiCursor screen = cursor;

		public ushort BlinkCounter { get; set; }
		public ushort PendingCommand { get; set; }

		private const int FirstReleasableHandle = 2;

		/// <summary>
		/// Acts only on a box with ActiveFlag set: it removes a drawn caret, clears ownership, and
		/// masks the flag off with 0x7fff.
		/// </summary>
		public int End(GuiEbox box)
		{
			ArgumentNullException.ThrowIfNull(box);
			if ((box.Flags & GuiEbox.ActiveFlag) != 0)
			{
				if (Mode == 1 && Remove(box) != 0)
				{
					return -1;
				}
				Mode = 0;
				Box = null;
				Target = null;
				box.Flags &= unchecked(ClearActive);
			}
			return 0;
		}

		/// <summary>
		/// Returns 1 for a null or non-selectable box, and 0 if the box already holds the caret.
		/// Returns -1 if ending the previous box or locating or drawing the caret fails. The
		/// previous box is ended before the new one is flagged.
		/// </summary>
		public int Activate(GuiEbox? box, IGuiFontMetrics font, GuiDrawServices draw, int page, GuiErrorState errors)
		{
			ArgumentNullException.ThrowIfNull(font);
			ArgumentNullException.ThrowIfNull(draw);
			ArgumentNullException.ThrowIfNull(errors);
			if (box is null || (box.Flags & GuiEbox.SelectableFlag) == 0)
			{
				return 1;
			}
			if (Mode != 0 && ReferenceEquals(Box, box))
			{
				return 0;
			}
			if (Mode != 0 && Box is not null && End(Box) != 0)
			{
				return -1;
			}

			box.Flags |= GuiEbox.ActiveFlag;
			Mode = 1;
			BlinkCounter = 0;
			Box = box;
			// The default height is replaced by the caret line's height once the position lookup
			// succeeds.
			CaretHeight = DefaultCaretHeight;
			Target = box.Window;
			int status = box.CharacterPosition(font, box.CaretPosition, out short x, out short y);
			CaretX = x;
			CaretY = y;
			if (status != 0)
			{
				return -1;
			}

			SetCaretHeightFromSelectedLine(box);
			return DrawCaret(box, page, draw.Context, draw.Shapes, draw.Colors, errors) == 0 ? 0 : -1;
		}

		public void ActivateById(GuiOpenWindow window, int id, IGuiFontMetrics font, GuiDrawServices draw, int page, GuiErrorState errors)
		{
			ArgumentNullException.ThrowIfNull(window);
			GuiEbox? box = window.FindEbox(id, errors);
			if (box is not null)
			{
				Activate(box, font, draw, page, errors);
			}
		}

			/// <summary>
			/// A caret line of height 0, such as one at index 64 or more, falls back to 9.
			/// </summary>
			internal void SetCaretHeightFromSelectedLine(GuiEbox box)
{
	CaretHeight = (short)box.SelectedLineHeight;
	if (CaretHeight == 0)
	{
		CaretHeight = DefaultCaretHeight;
	}
}

	


			public short CaretX { get; set; }
			public short CaretY { get; set; }
			public short CaretHeight { get; set; }

		/// <summary>
		/// Draws a 2-pixel-wide vertical caret from CaretY - (CaretHeight - 1) to CaretY, after
		/// copying the screen pixels under it into SavedPixels. Example: CaretY 40, height 9 and
		/// clip top 0 cover rows 32 to 40. Does nothing unless box holds the active caret in a
		/// window. Returns -1 with error code 19 when a surface cannot be made.
		/// </summary>
		public int DrawCaret(GuiEbox box, int page, IGuiDrawContext context, IGuiWidgetPainter shapes, GuiColors colors, GuiErrorState errors)
		{
			ArgumentNullException.ThrowIfNull(context);
			ArgumentNullException.ThrowIfNull(shapes);
			ArgumentNullException.ThrowIfNull(colors);
			ArgumentNullException.ThrowIfNull(errors);
			if (Mode == 0 || Box is null || Target is not GuiOpenWindow window || box is null || !ReferenceEquals(box, Box))
			{
				return 0;
			}

			SavedDrawContext save = new();
			context.Save(save);
			GuiRegion target = new();
			target.SetToRectangle(box.TextArea);
			GuiRegion.Translate(target, window.X, window.Y, target);
			GuiRegion.Intersect(target, window.Clip, target);
			context.LoadClip(target);
			context.SetOrigin(window.X, window.Y);
			// A caret already on screen is removed first, so its pixels are restored before new
			// ones are saved.
			if (ScreenArea != NoSurface)
			{
				Remove(box);
			}

			int top = window.Clip.Bounds.Top;
			short height = (short)(CaretHeight - 1);
			short bottom = (short)(CaretY - height);
			ScreenArea = images.CreateSubSurface(page, CaretX, (short)(bottom + top), (short)(CaretX + CaretWidth - 1), (short)(CaretY + top));
			if (ScreenArea == NoSurface)
			{
				errors.Code = DrawSurfaceError;
				return -1;
			}

			SavedPixels = images.CreateSurface(0, 0, 1, height);
			if (SavedPixels == NoSurface)
			{
				errors.Code = DrawSurfaceError;
				return -1;
			}

			screen.Erase();
			images.CopyPixels(ScreenArea, SavedPixels);
			short previousTarget = context.DrawSurface;
			// The line is drawn on a page 0 subsurface spanning 0,0 to 319,199, then the previous
			// draw surface is put back.
			context.DrawSurface = images.CreateSubSurface(0, 0, 0, 319, 199);
			if (context.DrawSurface != NoSurface)
			{
				shapes.Line(CaretX, bottom, CaretX, CaretY, colors[CaretColorSlot]);
				images.DeleteSurface(context.DrawSurface);
			}
			context.DrawSurface = previousTarget;
			screen.Draw();
			context.Restore(save);
			return 0;
		}

		public short Mode { get; set; }
		public GuiEbox? Box { get; set; }
		public object? Target { get; set; }
		public short SavedPixels { get; set; } = NoSurface;
		public short ScreenArea { get; set; } = NoSurface;

		/// <summary>
		/// Writes the saved pixels back over the caret area and frees both surfaces, leaving both
		/// handles at -1. Handles below 2 are not deleted. Does nothing unless box holds the active
		/// caret.
		/// </summary>
		public int Remove(GuiEbox? box)
		{
			if (Mode == 0 || Box is null || Target is null || box is null || !ReferenceEquals(box, Box))
			{
				return 0;
			}

			if (ScreenArea != NoSurface && SavedPixels != NoSurface)
			{
				screen.Erase();
				images.CopyPixels(SavedPixels, ScreenArea);
				screen.Draw();
			}
			if (ScreenArea >= FirstReleasableHandle)
			{
				images.DeleteSurface(ScreenArea);
			}
			if (SavedPixels >= FirstReleasableHandle)
			{
				images.DeleteSurface(SavedPixels);
			}
			SavedPixels = NoSurface;
			ScreenArea = NoSurface;
			return 0;
		}
	}
