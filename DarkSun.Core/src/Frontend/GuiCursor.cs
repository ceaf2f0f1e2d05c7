using System;
using System.Runtime.Versioning;

namespace DarkSun.Core.Frontend
{
    /// <summary>
    /// Draws and erases the cursor bitmap, its offscreen backup (or
    /// rubber band), and its page state.
    /// </summary>
    public sealed class GuiCursor<TBitmap> : IGuiCursor, IGuiMouseCursor where TBitmap : class
    {
        /// <summary>
        /// Handles below 2 are never deleted here, and -1 marks "no surface". Every release in this
        /// class checks against this value.
        /// </summary>
        private const int FirstReleasableHandle = 2;

        private IGuiCursorSurfaces<TBitmap> Surfaces;
        private IGuiCursorHandlers Handlers;
        private GuiPointerState Pointer;
        private GuiColors Colors;
        private PageState _pageState;

        public GuiCursor(IGuiCursorSurfaces<TBitmap> surfaces, IGuiCursorHandlers handlers, GuiPointerState pointer, GuiColors colors)
        {
            Surfaces = surfaces;
            Handlers = handlers;
            Pointer = pointer;
            Colors = colors;
        }

        public bool SinglePage { get; set; }

        public short Page { get; set; }

        public short DrawLocked { get; set; }

        public short EraseLocked { get; set; }

        public short PageFlipping { get; set; }

        public short ShownPage { get; set; }

        public short WorkPage { get; set; }

        public short RedrawPending { get; set; }

        public short X { get; set; }

        public short Y { get; set; }

        public short MouseX { get; set; }

        public short MouseY { get; set; }

        public short DragStartX { get; set; }

        public short DragStartY { get; set; }

        public short ScreenRight { get; set; }

        public short ScreenBottom { get; set; }

        public TBitmap DefaultBitmap { get; set; }

        public TBitmap Bitmap { get; set; }

        public bool OwnsBitmap { get; set; }

        public short Frame { get; set; }

        /// <summary>
        /// What, where, and how the cursor was last drawn — the backup
        /// the next erase puts back.
        /// </summary>
        public short DrawnKind { get; private set; }

        public short DrawnX { get; private set; }

        public short DrawnY { get; private set; }

        public short DrawnMouseX { get; private set; }

        public short DrawnMouseY { get; private set; }

        public short Drawn { get; private set; }

        public short ScreenArea { get; private set; }

        public short SavedPixels { get; private set; }

        /// <summary>
        /// Draws the cursor: with its bitmap when no button is down,
        /// otherwise with the default bitmap or as a control-draw
        /// image or a rubber band in progress. Snapshots the screen
        /// around it for the next erase.
        /// </summary>
        public void Draw()
        {
            if (DrawLocked is not 0)
            {
                return;
            }

            // The redraw flag is put back once the draw is recorded.
            short savedRedraw = RedrawPending;
            // With one page and no flipping, the old backup is put back before a new one is taken,
            // so the new snapshot can't capture the previous cursor image. The Drawn-state check
            // keeps a backup that Erase already restored from being written a second time.
            if (SinglePage
                && PageFlipping is 0
                && _pageState is PageState.Drawn
                && ScreenArea is not -1
                && SavedPixels is not -1)
            {
                Surfaces.CopyPixels(SavedPixels, ScreenArea);
                _pageState = PageState.Restored;
            }

            // The previous handles are released before any new ones are made. ScreenArea and
            // SavedPixels stay at -1 on every path unless both creations below succeed.
            ReleaseSavedPixels();

            TBitmap? image;
            short frame;
            // Press state 0 draws the cursor bitmap. State 2 hands drawing to the handlers, and
            // state 3 draws the rubber band. Any other state draws the default bitmap, using the
            // state as its frame, so state 1 draws frame 1.
            switch (Pointer.PressState)
            {
                case 0:
                    // No button is down: the cursor bitmap itself.
                    image = Bitmap;
                    frame = Frame;
                    break;

                case 2:
                    Handlers.Draw(Pointer.Remembered, Page, X, Y);
                    Record(savedRedraw);
                    return;

                case 3:
                    DrawBand();
                    Record(savedRedraw);
                    return;

                default:
                    // The default cursor while a button is down.
                    image = DefaultBitmap;
                    frame = (short)Pointer.PressState;
                    break;
            }

            // State -1 falls through to the default branch and is caught here. Nothing is drawn or
            // recorded, so DrawnKind keeps its previous value.
            if (Pointer.PressState is -1 || image is null)
            {
                return;
            }

            // Measure the cursor, clipped to the screen, and save what
            // it's about to hide.
            if (!Measure(image, frame, X, Y, out short width, out short height))
            {
                return;
            }

            // The backup is copied before the bitmap is drawn; in the other order it would hold
            // the cursor itself. If either surface fails, nothing is drawn, but Record still runs.
            ScreenArea = Surfaces.CreateSubSurface(
                Page, X, Y, (short)(X + width), (short)(Y + height));
            SavedPixels = Surfaces.CreateSurface(0, 0, width, height);
            if (ScreenArea is not -1 && SavedPixels is not -1)
            {
                Surfaces.CopyPixels(ScreenArea, SavedPixels);
                Surfaces.DrawBitmap(Page, X, Y, 0, image, (ushort)frame);
                _pageState = PageState.Drawn;
            }

            Record(savedRedraw);
        }

        /// <summary>
        /// Erases the cursor by putting back what the last draw
        /// saved — the cursor bitmap behind it, the default cursor
        /// on the other page, or the rubber band.
        /// </summary>
        public void Erase()
        {
            if (EraseLocked is not 0)
            {
                return;
            }

            short savedRedraw = RedrawPending;
            // -1 means there is nothing to erase; this path also leaves RedrawPending unrestored.
            if (DrawnKind is -1)
            {
                return;
            }

            switch (DrawnKind)
            {
                case 2:
                    // DrawnKind changes only when the handler reports success, so a failed erase
                    // stays kind 2 and the next Erase tries again.
                    if (Handlers.Erase(Pointer.Remembered))
                    {
                        DrawnKind = (short)Pointer.PressState;
                    }

                    return;

                case 3:
                    EraseBand();
                    // After the band is erased, DrawnKind follows the current press state. Once
                    // the button is up, the next erase takes the backup path.
                    DrawnKind = (short)Pointer.PressState;
                    RedrawPending = savedRedraw;
                    return;
            }

            // Mid-flip, with the work page differing from both the shown page and this page, the
            // backup is not used. The last drawn area is refreshed from the work page instead.
            if (PageFlipping is not 0 && ShownPage != WorkPage && WorkPage != Page)
            {
                CopyOtherPage(savedRedraw);
                return;
            }

            if (ScreenArea is not -1 && SavedPixels is not -1)
            {
                // In single-page mode without flipping, a backup already marked Restored is
                // skipped, since Draw may have put it back already.
                if (!SinglePage
                    || PageFlipping is not 0
                    || _pageState is not PageState.Restored)
                {
                    Surfaces.CopyPixels(SavedPixels, ScreenArea);
                    _pageState = PageState.Restored;
                }
            }

            RedrawPending = savedRedraw;
        }

        /// <summary>
        /// Draws the cursor unless the pages are mid-flip and disagree
        /// about which one is shown.
        /// </summary>
        public void DrawIfPagesAgree()
        {
            // Mid-flip with the pages disagreeing, nothing is drawn at all.
            if (PageFlipping is 0 || ShownPage == WorkPage)
            {
                Draw();
            }
        }

        public void EraseIfPagesAgree()
        {
            if (PageFlipping is 0 || ShownPage == WorkPage)
            {
                Erase();
            }
        }

        /// <summary>
        /// Draws the cursor on <paramref name="page"/> instead of its
        /// own.
        /// </summary>
        public int DrawOnPage(int page)
        {
            // Draw snapshots, draws and records against the swapped page; Page is put back
            // afterwards. The result is always 0.
            short savedPage = Page;
            Page = (short)page;
            Draw();
            Page = savedPage;
            return 0;
        }

        public int EraseOnPage(int page)
        {
            short savedPage = Page;
            Page = (short)page;
            Erase();
            Page = savedPage;
            return 0;
        }

        /// <summary>
        /// Erases the cursor, swaps in <paramref name="bitmap"/> — or
        /// the stock bitmap, when it's null — and redraws it.
        /// </summary>
        public int SetBitmap(TBitmap? bitmap, int frame)
        {
            Erase();
            if (bitmap is null)
            {
                Bitmap = DefaultBitmap;
                OwnsBitmap = false;
                Frame = 0;
            }
            else
            {
                Bitmap = bitmap;
                OwnsBitmap = false;
                // Only the low 16 bits are kept: 0x10002 becomes 2, and 65535 is stored as -1 but
                // read back as frame 65535.
                Frame = (short)(ushort)frame;
            }

            Draw();
            return 0;
        }

        private void ReleaseSavedPixels()
        {
            if (ScreenArea >= FirstReleasableHandle)
            {
                Surfaces.DeleteSurface(ScreenArea);
            }

            if (SavedPixels >= FirstReleasableHandle)
            {
                Surfaces.DeleteSurface(SavedPixels);
            }

            ScreenArea = -1;
            SavedPixels = -1;
        }

        private bool Measure(
            TBitmap bitmap, short frame, short x, short y,
            out short width, out short height)
        {
            // A size below 1 returns false, so the caller draws nothing. Only the right and bottom
            // edges are clipped: x=300, width 16, ScreenRight 310 gives offRight 6 and width 10.
            width = (short)Surfaces.BitmapWidth(bitmap, (ushort)frame);
            height = (short)Surfaces.BitmapHeight(bitmap, (ushort)frame);
            if (width < 1 || height < 1)
            {
                return false;
            }

            // The cursor is clipped to the screen when it sits off an
            // edge.
            short offRight = (short)(x + width - ScreenRight);
            if (offRight > 0)
            {
                width = (short)(width - offRight);
            }

            short offBottom = (short)(y + height - ScreenBottom);
            if (offBottom > 0)
            {
                height = (short)(height - offBottom);
            }

            return true;
        }

        private void Record(short saved)
        {
            // These values are what EraseBand and CopyOtherPage work from, so they must describe
            // the last draw, not the current pointer.
            DrawnMouseX = MouseX;
            DrawnMouseY = MouseY;
            DrawnX = X;
            DrawnY = Y;
            DrawnKind = (short)Pointer.PressState;
            Drawn = 1;
            // Whatever the drawing calls did to RedrawPending is undone here.
            RedrawPending = saved;
        }

        /// <summary>
        /// The rubber band's XOR color under the active palette.
        /// </summary>
        private int BandColor()
        {
            // XOR with the same color twice restores the pixels, so the line's erase matches its
            // draw only if these two palette entries don't change in between.
            return (ushort)(Colors[GuiColor.Dark] ^ Colors[GuiColor.Bright]);
        }

        private void DrawBand()
        {
            switch (Pointer.RepeatWord)
            {
                case GuiClickRepeat.Line:
                    Surfaces.XorLine(
                        Page, DragStartX, DragStartY, X, Y, BandColor());
                    break;

                case GuiClickRepeat.Frame:
                    short left;
                    short right;
                    // The corners are ordered whichever way the drag went: from (50,40) to (20,60)
                    // gives left 20, right 50, top 40, bottom 60.
                    if (DragStartX < X)
                    {
                        left = DragStartX;
                        right = X;
                    }
                    else
                    {
                        left = X;
                        right = DragStartX;
                    }

                    short top;
                    short bottom;
                    if (DragStartY < Y)
                    {
                        top = DragStartY;
                        bottom = Y;
                    }
                    else
                    {
                        top = Y;
                        bottom = DragStartY;
                    }

                    GuiOutline.Draw(
                        Surfaces, Page, Colors, left, top, right, bottom);
                    break;
            }
        }

        private void EraseBand()
        {
            switch (Pointer.RepeatWord)
            {
                case GuiClickRepeat.Line:
                    // XOR is its own inverse.
                    Surfaces.XorLine(
                        Page, DragStartX, DragStartY, DrawnX, DrawnY,
                        BandColor());
                    break;

                case GuiClickRepeat.Frame:
                    short left;
                    short right;
                    // The rectangle is rebuilt from the recorded position, not the current X and
                    // Y.
                    if (DragStartX < DrawnX)
                    {
                        left = DragStartX;
                        right = DrawnX;
                    }
                    else
                    {
                        left = DrawnX;
                        right = DragStartX;
                    }

                    short top;
                    short bottom;
                    if (DragStartY < DrawnY)
                    {
                        top = DragStartY;
                        bottom = DrawnY;
                    }
                    else
                    {
                        top = DrawnY;
                        bottom = DragStartY;
                    }

                    GuiOutline.Draw(
                        Surfaces, Page, Colors, left, top, right, bottom);
                    break;
            }
        }

        /// <summary>
        /// Erasing while the pages are mid-flip: the area where the
        /// cursor was last drawn is copied from the work page onto the
        /// shown page.
        /// </summary>
        private void CopyOtherPage(short saved)
        {
            TBitmap? bitmap = Bitmap;
            if (bitmap is null)
            {
                return;
            }

            if (!Measure(bitmap, Frame, DrawnX, DrawnY,
                out short width, out short height))
            {
                return;
            }

            short work = Surfaces.CreateSubSurface(
                WorkPage, DrawnX, DrawnY,
                (short)(DrawnX + width), (short)(DrawnY + height));
            short shown = Surfaces.CreateSubSurface(
                ShownPage, DrawnX, DrawnY,
                (short)(DrawnX + width), (short)(DrawnY + height));
            if (work is not -1 && shown is not -1)
            {
                Surfaces.CopyPixels(work, shown);
            }

            // Handles below 2 are left alone.
            if (work >= FirstReleasableHandle)
            {
                Surfaces.DeleteSurface(work);
            }

            if (shown >= FirstReleasableHandle)
            {
                Surfaces.DeleteSurface(shown);
            }

            RedrawPending = saved;
        }

        /// <summary>
        /// Repaints the cursor across flipped pages. When it has moved
        /// more than its own size in either axis, it is erased and
        /// drawn fresh. Otherwise it is drawn on the work page, the
        /// area spanning its old and new positions, clamped to the
        /// screen, is copied onto the shown page, and it is erased
        /// from the work page again.
        /// </summary>
        public void RepaintPageFlipped()
        {
            TBitmap? bitmap = Bitmap;
            if (bitmap is null)
            {
                return;
            }

            ushort frame = (ushort)Frame;
            short cursorWidth = (short)Surfaces.BitmapWidth(bitmap, frame);
            short cursorHeight = (short)Surfaces.BitmapHeight(bitmap, frame);

            // Example: a cursor 16 wide moving from x 100 to 120 (delta 20) is erased and drawn
            // fresh. Moving it to 110 instead repaints one span from 100 to 126.
            if (Absolute((short)(X - DrawnX)) > cursorWidth
                || Absolute((short)(Y - DrawnY)) > cursorHeight)
            {
                Erase();
                Draw();
                return;
            }

            short left = Math.Min(X, DrawnX);
            short top = Math.Min(Y, DrawnY);
            short right = (short)(Math.Max(X, DrawnX) + cursorWidth);
            if (right > ScreenRight)
            {
                right = ScreenRight;
            }

            short bottom = (short)(Math.Max(Y, DrawnY) + cursorHeight);
            if (bottom > ScreenBottom)
            {
                bottom = ScreenBottom;
            }

            // Clamping can pull right below left when the cursor sits past the screen edge; then
            // nothing is copied.
            if (left > right || top > bottom)
            {
                return;
            }

            short work = Surfaces.CreateSubSurface(
                WorkPage, left, top, right, bottom);
            short shown = Surfaces.CreateSubSurface(
                ShownPage, left, top, right, bottom);
            // The cursor is drawn on the work page, and one copy updates the shown page with the
            // cursor at its new position and the old spot covered. Erasing it afterwards leaves
            // the work page without the cursor.
            if (work is not -1 && shown is not -1)
            {
                DrawOnPage(WorkPage);
                Surfaces.CopyPixels(work, shown);
                EraseOnPage(WorkPage);
            }

            if (work >= FirstReleasableHandle)
            {
                Surfaces.DeleteSurface(work);
            }

            if (shown >= FirstReleasableHandle)
            {
                Surfaces.DeleteSurface(shown);
            }
        }

        /// <summary>
        /// short.MinValue negates to itself, so the result can still be negative.
        /// </summary>
        private static short Absolute(short value) =>
            value < 0 ? (short)-value : value;

        private enum PageState
        {
            Unknown,
            Drawn,
            Restored
        }
    }
}
