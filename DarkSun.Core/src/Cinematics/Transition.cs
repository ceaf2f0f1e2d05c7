/*
 * Plays full-screen picture transitions on a 320 by 200 screen for a movie player: circle and
 * ellipse irises, centred and corner rectangles, corner slides, one- and two-edge wipes, and
 * blinds. An effect first saves surface 1 into a new surface and copies surface 0 onto surface 1.
 * It then loops frame by frame: it polls the movie, advances a size or extent, builds an edge
 * table or rectangle, copies only the newly exposed parts onto surface 1, and flips the pages.
 * Sizes, extents, the last drawn boxes and the octant point live in the shared TransitionState, so
 * each frame's step helper must run after that frame's edge builder. A poll of zero releases the
 * saved surface and reports a stop code; a finished loop copies the saved picture back and hands
 * the delay operand to the movie.
 */
using System;
using System.Collections.Generic;

namespace DarkSun.Core.Cinematics;

/// <summary>
/// Every effect method returns the int that the movie reports for it. The builders and copy helpers
/// return 1 when they run and 0 when they refuse their input.
/// </summary>
public sealed class Transition
{
    //: Increments of the transition effect.

    private const short Step = 15;
    /// <summary>
    /// Size at which a closing circle starts. StepClosingCircle also uses it as the upper bound and
    /// ignores any size above it.
    /// </summary>
    private const short IrisRadius = 189;
    /// <summary>
    /// Working state shared by one effect's frames: Size, ExtentX/ExtentY, the octant point, the
    /// Current/Previous wipe rectangles and the last opening and closing boxes.
    /// </summary>
    private readonly TransitionState _state;
    private readonly ITransitionVideo _video;
    private readonly ILineTracer _tracer;
    /// <summary>
    /// Only the effect methods need the movie. The table builders and copy helpers work without it.
    /// </summary>
    private readonly Movie? _movie;

    public Transition(TransitionState state, ITransitionVideo video, ILineTracer tracer,
                      Movie? movie = null)
    {
        _state = state;
        _video = video;
        _tracer = tracer;
        _movie = movie;
    }

    /// <summary>
    /// Throws when no movie was given, so calling an effect on a Transition built without one fails
    /// on its first line.
    /// </summary>
    private Movie Player => _movie
        ?? throw new InvalidOperationException(
            "the transition effects run inside a movie player");

    /// <summary>
    /// Pins value into 0..maximum. For example, -5 becomes 0, and 330 with maximum 320 becomes 320.
    /// Callers pass 319/199 or 320/200, depending on whether the edge value may sit one past the
    /// last pixel.
    /// </summary>
    public static void Clamp(ref short value, int maximum)
    {
        if (value < 0)
        {
            value = 0;
        }
        if (value > maximum)
        {
            value = (short)maximum;
        }
    }


    /// <summary>
    /// Returns 1, the same success value the builders and copy helpers here return.
    /// </summary>
    public static int Succeed() => 1;


    /// <summary>
    /// Copies an inclusive rectangle from surface onto surface 1 one pixel at a time, through
    /// GetPixel and PutPixel. The rectangle 5,5,5,5 copies exactly one pixel.
    /// </summary>
    public void CopyPixels(int surface,
        int left, int top, int right, int bottom)
    {
        // An inverted rectangle copies nothing. This lets the exposed-row code pass slivers whose
        // ends have crossed.
        if (left > right || top > bottom)
        {
            return;
        }

        for (int y = top; y <= bottom; y++)
        {
            for (int x = left; x <= right; x++)
            {
                _video.PutPixel(1, x, y, _video.GetPixel(surface, x, y));
            }
        }
    }


    /// <summary>
    /// Copies one area by creating sub-surfaces over it on both sides and copying between them.
    /// </summary>
    public void CopyRectangle(int source, int destination, ScreenRect area)
    {
        int subsource = _video.CreateSubSurface(source, area);
        int subdestination = _video.CreateSubSurface(destination, area);

        // If either sub-surface could not be made (-1), the whole source is copied instead, so the
        // area still arrives, with the rest of the picture as well.
        if (subsource == -1 || subdestination == -1)
        {
            _video.CopySurface(source, destination);
        }
        else
        {
            _video.CopySurface(subsource, subdestination);
        }

        // Destination first, then source, which is the reverse of creation. Handles of -1 are
        // skipped.
        ReleaseCreated(subdestination, subsource);
    }


    /// <summary>Releases, in the order given, each handle that is not -1.</summary>
    private void ReleaseCreated(params ReadOnlySpan<int> handles)
    {
        foreach (int handle in handles)
        {
            if (handle != -1)
            {
                _video.ReleaseSurface(handle);
            }
        }
    }

    /// <summary>
    /// Creates all four sub-surfaces before any copy. Two areas then share a single fallback.
    /// </summary>
    public void CopyTwoRectangles(int source, int destination,
        ScreenRect first, ScreenRect second)
    {
        int firstSource = _video.CreateSubSurface(source, first);
        int firstDestination = _video.CreateSubSurface(destination, first);
        int secondSource = _video.CreateSubSurface(source, second);
        int secondDestination = _video.CreateSubSurface(destination, second);

        // If any of the four creations failed, one full-surface copy replaces both areas, and only
        // the handles that were created are released.
        if (firstSource == -1 || firstDestination == -1
            || secondSource == -1 || secondDestination == -1)
        {
            _video.CopySurface(source, destination);
            ReleaseCreated(secondDestination, secondSource, firstDestination, firstSource);
            return;
        }

        // Both areas are copied before anything is released, and the release runs in reverse order
        // of creation.
        _video.CopySurface(firstSource, firstDestination);
        _video.CopySurface(secondSource, secondDestination);
        _video.ReleaseSurface(secondDestination);
        _video.ReleaseSurface(secondSource);
        _video.ReleaseSurface(firstDestination);
        _video.ReleaseSurface(firstSource);
    }


    /// <summary>
    /// Eight sub-surfaces, a source and a destination for each area, are created up front. The
    /// failure path and the release order follow CopyTwoRectangles.
    /// </summary>
    public void CopyFourRectangles(int source, int destination,
        ScreenRect first, ScreenRect second,
        ScreenRect third, ScreenRect fourth)
    {
        int s1 = _video.CreateSubSurface(source, first);
        int d1 = _video.CreateSubSurface(destination, first);
        int s2 = _video.CreateSubSurface(source, second);
        int d2 = _video.CreateSubSurface(destination, second);
        int s3 = _video.CreateSubSurface(source, third);
        int d3 = _video.CreateSubSurface(destination, third);
        int s4 = _video.CreateSubSurface(source, fourth);
        int d4 = _video.CreateSubSurface(destination, fourth);

        if (s1 == -1 || d1 == -1 || s2 == -1 || d2 == -1 ||
            s3 == -1 || d3 == -1 || s4 == -1 || d4 == -1)
        {
            _video.CopySurface(source, destination);
            // Reverse creation order, skipping any handle that came back as -1.
            ReleaseCreated(d4, s4, d3, s3, d2, s2, d1, s1);
            return;
        }

        _video.CopySurface(s1, d1);
        _video.CopySurface(s2, d2);
        _video.CopySurface(s3, d3);
        _video.CopySurface(s4, d4);

        _video.ReleaseSurface(d4);
        _video.ReleaseSurface(s4);
        _video.ReleaseSurface(d3);
        _video.ReleaseSurface(s3);
        _video.ReleaseSurface(d2);
        _video.ReleaseSurface(s2);
        _video.ReleaseSurface(d1);
        _video.ReleaseSurface(s1);
    }


    /// <summary>
    /// Builds the diagonal edge of a corner slide. Direction 2 to 5 picks a line between two screen
    /// edges, which is traced and written into the table as left edges per row. State.Current
    /// becomes the line's bounding box.
    /// </summary>
    public int BuildSlideEdge(byte direction, EdgeTable table)
    {
        TransitionState state = _state;

        short cleft;
        short ctop;
        short cright;
        short cbottom;
        switch (direction)
        {
            // Direction 2 runs from (0, ExtentY) to (ExtentX, 0). Directions 3, 4 and 5 mirror
            // this onto the top-right, bottom-left and bottom-right corners, using 319 and 199 as
            // the far edges.
            case 2:
                cleft = 0;
                ctop = state.ExtentY;
                cright = state.ExtentX;
                cbottom = 0;
                break;
            case 3:
                cleft = (short)(319 - state.ExtentX);
                ctop = 0;
                cright = 319;
                cbottom = state.ExtentY;
                break;
            case 4:
                cleft = 0;
                ctop = (short)(199 - state.ExtentY);
                cright = state.ExtentX;
                cbottom = 199;
                break;
            case 5:
                cleft = (short)(319 - state.ExtentX);
                ctop = 199;
                cright = 319;
                cbottom = (short)(199 - state.ExtentY);
                break;
            default:
                // Any direction other than 2 to 5 builds nothing and returns 0.
                return 0;
        }

        // For directions 2 and 5, Top holds the larger row here. UpdateWipeRectangle swaps Top and
        // Bottom back for those directions.
        state.Current = new ScreenRect(cleft, ctop, cright, cbottom);

        // A null trace leaves the table untouched, but Current has already been set.
        IReadOnlyList<(short X, short Y)>? points = _tracer.Trace(
            cleft, ctop, cright, cbottom, 3024);
        if (points is null)
        {
            return 0;
        }

        // The start point is written first, with its row clamped to 199 and its column to 320,
        // because the trace loop may skip it.
        short tleft = cleft;
        short ttop = ctop;
        Clamp(ref tleft, 320);
        Clamp(ref ttop, 199);
        table.SetLeft(ttop, tleft);

        for (int i = 0; i < points.Count; i++)
        {
            (short cx, short cy) = points[i];
            short left = cx;
            short top = cy;
            // The loop ends at the traced point that equals the far end, (cright, cbottom). Any
            // later points are ignored.
            bool last = left == cright && top == cbottom;

            // Points on rows outside 0..199 are dropped rather than clamped, so several off-screen
            // points cannot overwrite the border rows.
            if (top <= 199 && top >= 0)
            {
                Clamp(ref left, 320);
                table.SetLeft(top, left);
            }

            if (last)
            {
                break;
            }
        }

        // Current is clamped to columns 0..320 and rows 0..200 after tracing. For example,
        // direction 3 with ExtentX 400 gives a left of -81, which becomes 0.
        short c1left = state.Current.Left;
        short c1top = state.Current.Top;
        short c1right = state.Current.Right;
        short c1bottom = state.Current.Bottom;
        Clamp(ref c1left, 320);
        Clamp(ref c1top, 200);
        Clamp(ref c1right, 320);
        Clamp(ref c1bottom, 200);
        state.Current = new ScreenRect(c1left, c1top, c1right, c1bottom);

        return 1;
    }


    /// <summary>
    /// Builds an iris edge table around the centre (159, 99). It traces from (159 - ExtentX, 99) to
    /// (159, 99 - ExtentY), and mirrors each point to the right and downward to fill the spans of
    /// two rows.
    /// </summary>
    public int BuildIrisEdge(EdgeTable table)
    {
        TransitionState state = _state;

        // The last Trace argument is ExtentX times 8. For example, ExtentX 30 passes 240.
        ushort radius = (ushort)(state.ExtentX << 3);
        short centreTop = (short)(159 - state.ExtentX);
        short centreBottom = 99;
        short centreRight = 159;
        short centreLeft = (short)(99 - state.ExtentY);

        IReadOnlyList<(short X, short Y)>? points = _tracer.Trace(
            centreTop, centreBottom, centreRight, centreLeft, radius);
        if (points is null)
        {
            return 0;
        }

        // Writes the widest span, on row 99, from 159 - ExtentX to 159 + ExtentX, clamped to
        // 0..319. ExtentX 200 gives the full row 0..319.
        if (centreBottom >= 0 || centreLeft <= 199)
        {
            //- Mark the extreme points beyond the line's end.
            short x1 = centreTop;
            short y1 = centreBottom;
            short x2 = (short)(state.ExtentX + 159);
            short y2 = 99;
            Clamp(ref x1, 319);
            Clamp(ref y1, 199);
            Clamp(ref x2, 319);
            Clamp(ref y2, 199);

            table.Set(y1, x1, x2);
            table.Set(y2, x1, x2);
        }

        for (int i = 0; i < points.Count; i++)
        {
            (short px, short py) = points[i];
            short left = px;
            short top = py;
            // Mirrors about column 159 and row 99. A point (129, 90) gives the span 129..189 on
            // rows 90 and 108.
            short right = (short)(159 - px + 159);
            short bottom = (short)(99 - py + 99);

            if (top >= 0 || bottom <= 200)
            {
                Clamp(ref left, 319);
                Clamp(ref top, 199);
                Clamp(ref right, 319);
                Clamp(ref bottom, 199);

                table.Set(top, left, right);
                table.Set(bottom, left, right);
            }

            // Stops at the top of the ellipse, (159, 99 - ExtentY).
            bool last = px == centreRight && py == centreLeft;
            if (last)
            {
                break;
            }
        }

        // Both octant values are set from Size, not from the extents. Inscribed reads them to size
        // the inner box.
        short halfsize = (short)(state.Size / 2);
        state.OctantX = halfsize;
        state.OctantY = halfsize;

        return 1;
    }


    //- Vertical travel scaled by screen aspect ratio.

    private static short VerticalStep(int horizontalStep) =>
        (short)((ushort)(horizontalStep * 200) / 320);

    //- KeepOldPicture: save the current picture so the effect can stop and
    //- restore it.

    private int KeepPicture()
    {
        // Allocates a full-screen surface. On success it keeps surface 1's picture there and
        // copies surface 0 onto surface 1. On failure it returns -1 and copies nothing.
        int surface = _video.CreateSurface(new ScreenRect(0, 0, 319, 199));
        if (surface != -1)
        {
            _video.CopySurface(1, surface);
            _video.CopySurface(0, 1);
        }

        return surface;
    }

    //- StopEffect/FinishEffect: a stop drops the saved picture and reports
    //- the code; a finish restores the saved picture and waits out the delay.

    private int StopEffect(int surface, uint code)
    {
        // Drops the saved surface if there is one, then reports the code through the movie.
        if (surface != -1)
        {
            _video.ReleaseSurface(surface);
        }

        return Player.ReportError(code);
    }

    private int FinishEffect(int surface, ushort delay, uint stopCode)
    {
        // Copies the saved picture back onto surface 1 and flips the pages before releasing the
        // surface. Only then is the delay handed to the movie.
        _video.CopySurface(surface, 1);
        Player.FlipPages();
        _video.ReleaseSurface(surface);

        return Player.FinishTimed(delay, stopCode);
    }

    //- Operand: read an operand of the transition opcode being played.

    private ushort Operand(int index) =>
        Player.Operand(index);


    /// <summary>
    /// A circle shrinking toward the centre, drawn row by row from an edge table that is rebuilt
    /// each frame.
    /// </summary>
    public int CircleClose()
    {
        Movie movie = Player;
        TransitionState state = _state;

        // table1 holds this frame's edges and table2 the previous frame's edges. Both start fresh
        // in each effect.
        var table1 = new EdgeTable();
        var table2 = new EdgeTable();

        movie.State.LastTick = movie.State.Ticks;

        ushort delay = Operand(1);
        // Starts at 189 and shrinks by 15 per frame, through 174, 159 and on to 9. That makes 12
        // frames, because 9 - 15 is not above 0.
        state.Size = IrisRadius;

        int surface1 = KeepPicture();
        if (surface1 == -1)
        {
            return movie.ReportError(0xFFFF000C);
        }

        while ((short)(state.Size - Step) > 0)
        {
            if (movie.Poll() == 0)
            {
                return StopEffect(surface1, 0x0027000A);
            }

            state.Size -= Step;
            BuildCircleEdge(table1);
            // Direction 0 copies the rows outside the circle from the saved surface. It compares
            // against table2 so that only changed pixels are copied.
            CopyExposedRows(surface1, 0, table1, table2);
            // All 200 rows are carried over, so the next frame compares against this one.
            table2.CopyFrom(table1, 200);
            movie.FlipPages();
            // Runs after the flip and uses the octant point that BuildCircleEdge just stored.
            StepClosingCircle();
        }

        return FinishEffect(surface1, delay, 0x0027000A);
    }

    /// <summary>
    /// A circle growing from the centre, with Size stepping 15, 30 and on to 195. That makes 13
    /// frames, because 195 + 15 is not below 204.
    /// </summary>
    public int CircleOpen()
    {
        Movie movie = Player;
        TransitionState state = _state;

        var table1 = new EdgeTable();
        var table2 = new EdgeTable();

        movie.State.LastTick = movie.State.Ticks;

        ushort delay = Operand(1);
        state.Size = 0;

        int surface1 = KeepPicture();
        if (surface1 == -1)
        {
            return movie.ReportError(0x0028000C);
        }

        while ((short)(state.Size + Step) < 204)
        {
            if (movie.Poll() == 0)
            {
                return StopEffect(surface1, 0x0028000A);
            }

            state.Size += Step;
            BuildCircleEdge(table1);
            // Direction 1 copies each row's span inside the circle from the saved surface.
            CopyExposedRows(surface1, 1, table1, table2);
            table2.CopyFrom(table1, 200);
            movie.FlipPages();
            StepOpeningCircle();
        }

        return FinishEffect(surface1, delay, 0x0028000A);
    }

    /// <summary>
    /// A centred rectangle that shrinks by 8 columns and 5 rows per side each frame. It copies
    /// whole strips instead of per-row spans.
    /// </summary>
    public int RectangleClose()
    {
        Movie movie = Player;
        ScreenRect oldRectangle = ScreenRect.AllUnset;

        ushort delay = Operand(1);

        const short rectH = 160;
        const short rectV = 100;

        const short step = 8;
        // (8 × 200) / 320 = 5 rows for every 8 columns, which keeps the 320 by 200 proportions.
        short vStep = VerticalStep(step);

        short cH = rectH;
        short cV = rectV;

        int surface1 = KeepPicture();
        if (surface1 == -1)
        {
            return movie.ReportError(0x0029000C);
        }

        movie.State.LastTick = movie.State.Ticks;

        // The half-width runs 152, 144 and down to 8, which makes 19 frames. The last frame has a
        // half-height of 5.
        while ((short)(cH - step) > 0)
        {
            if (movie.Poll() == 0)
            {
                return StopEffect(surface1, 0x0029000A);
            }

            cH -= step;
            cV -= vStep;

            ScreenRect rectangle = CentredArea(cH, cV);

            // The same strips are copied before the flip from the saved surface, and after the
            // flip from surface 0.
            CopyExposedBands(0, surface1, 1, rectangle, oldRectangle);
            movie.FlipPages();
            CopyExposedBands(0, 0, 1, rectangle, oldRectangle);

            // The next frame copies only the strips between this rectangle and the next one.
            oldRectangle = rectangle;
        }

        return FinishEffect(surface1, delay, 0x0029000A);
    }

    /// <summary>
    /// A centred rectangle that grows by 8 by 5 per frame. The half-width reaches 160 after 20
    /// frames, where CentredArea clamps it to the full screen.
    /// </summary>
    public int RectangleOpen()
    {
        Movie movie = Player;
        ScreenRect oldRectangle = ScreenRect.AllUnset;

        ushort delay = Operand(1);

        const short limit = 168;

        const short step = 8;
        short vStep = VerticalStep(step);

        short cH = 0;
        short cV = 0;

        int surface1 = KeepPicture();
        if (surface1 == -1)
        {
            return movie.ReportError(0x002A000C);
        }

        movie.State.LastTick = movie.State.Ticks;

        while ((short)(cH + step) < limit)
        {
            if (movie.Poll() == 0)
            {
                return StopEffect(surface1, 0x002A000A);
            }

            cH += step;
            cV += vStep;

            ScreenRect rectangle = CentredArea(cH, cV);

            // Direction 1 with the unset old rectangle copies the whole first area. Later frames
            // copy the four strips between the old and new rectangles.
            CopyExposedBands(1, surface1, 1, rectangle, oldRectangle);
            movie.FlipPages();
            CopyExposedBands(1, 0, 1, rectangle, oldRectangle);

            oldRectangle = rectangle;
        }

        return FinishEffect(surface1, delay, 0x002A000A);
    }

    //- The screen area of a rectangle of the given half width and half
    //- height, centred on the screen.

    private static ScreenRect CentredArea(short half, short height)
    {
        // For example, half 152 and height 95 give (7, 4, 311, 194). Half 160 and height 100 give
        // -1 and 319, and -1 and 199, which are clamped to the full screen.
        short left = (short)(159 - half);
        short top = (short)(99 - height);
        short right = (short)(half + 159);
        short bottom = (short)(height + 99);
        Clamp(ref left, 319);
        Clamp(ref top, 199);
        Clamp(ref right, 319);
        Clamp(ref bottom, 199);

        return new ScreenRect(left, top, right, bottom);
    }

    /// <summary>
    /// An ellipse closing toward the centre. ExtentX starts at 260 and ExtentY at 162.
    /// </summary>
    public int EllipseClose()
    {
        Movie movie = Player;
        TransitionState state = _state;

        var table1 = new EdgeTable();
        var table2 = new EdgeTable();

        ushort delay = Operand(1);
        state.ExtentX = 260;
        // (260 × 200) / 320 = 162. The product, 52000, still fits the ushort cast in VerticalStep.
        state.ExtentY = VerticalStep(state.ExtentX);

        const short extentstep = 15;
        // 15 × 200 / 320 gives 9 rows per step.
        short vStep = VerticalStep(extentstep);

        int surface1 = KeepPicture();
        if (surface1 == -1)
        {
            return movie.ReportError(0x002B000C);
        }

        movie.State.LastTick = movie.State.Ticks;

        // ExtentX runs 245, 230 and down to 5, which makes 17 frames. ExtentY ends at 162 - 17 × 9
        // = 9.
        while ((short)(state.ExtentX - extentstep) > 0)
        {
            if (movie.Poll() == 0)
            {
                return StopEffect(surface1, 0x002B000A);
            }

            state.ExtentX -= extentstep;
            state.ExtentY -= vStep;

            // The ellipse edge comes from BuildIrisEdge. The closing step then clears the ring of
            // boxes outside its inscribed area.
            BuildIrisEdge(table1);
            CopyExposedRows(surface1, 0, table1, table2);
            table2.CopyFrom(table1, 200);
            movie.FlipPages();
            StepClosingEllipse();
        }

        return FinishEffect(surface1, delay, 0x002B000A);
    }

    /// <summary>
    /// An ellipse opening from the centre, growing 15 by 9 per frame. It runs 18 frames, until
    /// ExtentX reaches 270.
    /// </summary>
    public int EllipseOpen()
    {
        Movie movie = Player;
        TransitionState state = _state;

        var table1 = new EdgeTable();
        var table2 = new EdgeTable();

        ushort delay = Operand(1);
        state.ExtentX = 0;
        state.ExtentY = 0;

        const short extentstep = 15;
        short vStep = VerticalStep(extentstep);

        int surface1 = KeepPicture();
        if (surface1 == -1)
        {
            return movie.ReportError(0x002C000C);
        }

        movie.State.LastTick = movie.State.Ticks;

        // Stops once another step would reach 275 or more.
        while ((short)(state.ExtentX + extentstep) < 275)
        {
            if (movie.Poll() == 0)
            {
                return StopEffect(surface1, 0x002C000A);
            }

            state.ExtentX += extentstep;
            state.ExtentY += vStep;

            BuildIrisEdge(table1);
            CopyExposedRows(surface1, 1, table1, table2);
            table2.CopyFrom(table1, 200);
            movie.FlipPages();
            StepOpeningEllipse();
        }

        return FinishEffect(surface1, delay, 0x002C000A);
    }

    /// <summary>
    /// A diagonal edge that sweeps in from the corner chosen by operand 1. Operand 2 is the delay.
    /// </summary>
    public int CornerSlide()
    {
        Movie movie = Player;
        TransitionState state = _state;

        var table1 = new EdgeTable();
        var table2 = new EdgeTable();

        ushort direction = Operand(1);
        ushort delay = Operand(2);

        state.ExtentX = 0;
        state.ExtentY = 0;

        const short extentstep = 15;
        short vStep = VerticalStep(extentstep);

        int surface1 = KeepPicture();
        if (surface1 == -1)
        {
            return movie.ReportError(0x002D000C);
        }

        // Operand 1 to 4 selects copy directions 2 to 5.
        byte wipe = CornerDirection(direction) ?? 0;
        if (wipe == 0)
        {
            // Any other operand ends the effect with 0 and reports no error.
            return 0;
        }

        // The loop keeps going while either extent is short of its limit. After k frames the
        // extents are 15k and 9k. The ExtentY test holds until k = 58, so the effect runs 58
        // frames and ends at ExtentX 870 and ExtentY 522.
        movie.State.LastTick = movie.State.Ticks;

        //- Loop until the whole area has been revealed.

        while ((short)(state.ExtentX + extentstep) < 535
            || (short)(state.ExtentY + vStep) < (short)(vStep + 520))
        {
            if (movie.Poll() == 0)
            {
                return StopEffect(surface1, 0x002D000A);
            }

            state.ExtentX += extentstep;
            state.ExtentY += vStep;

            // Each frame builds the left edges of the line, copies the spans between it and the
            // previous line, and after the flip copies the line's bounding box from surface 0.
            BuildSlideEdge(wipe, table1);
            CopyExposedSpans(surface1, wipe, table1, table2);
            table2.CopyFrom(table1, 200);
            movie.FlipPages();
            UpdateWipeRectangle(wipe);
        }

        return FinishEffect(surface1, delay, 0x002D000A);
    }


    //: Blinds

    public int HorizontalBlinds() => Blinds(horizontal: true);

    public int VerticalBlinds() => Blinds(horizontal: false);

    //- Operand 1 gives the number of bands and operand 2 the delay.
    //- Horizontal blinds report in the code band 0x320000, vertical
    //- blinds in 0x330000.

    private int Blinds(bool horizontal)
    {
        // Opens the picture in bands that widen from evenly spaced seams until neighbouring bands
        // meet.
        Movie movie = Player;
        uint code = horizontal ? 0x00320000u : 0x00330000u;

        //- The picture is divided into equal bands; every frame each band
        //- widens by the step on both sides.

        int extent = horizontal ? 200 : 320;
        // Index of the picture's last row or column.
        short lastPosition = (short)(extent - 1);
        // Horizontal blinds widen by 1 row per side per frame, and vertical blinds by 3 columns.
        short step = horizontal ? (short)1 : (short)3;
        // CopyBands copies full-width row bands for 11 and full-height column bands for 10.
        byte firstDirection = horizontal ? (byte)11 : (byte)10;

        ushort number = Operand(1);
        ushort delay = Operand(2);

        int surface1 = KeepPicture();
        if (surface1 == -1)
        {
            return movie.ReportError(code | 0x00000C);
        }

        //- The table has one entry more than there are bands; a count of
        //- zero bands, or one that wraps to zero entries, is refused.

        ushort entries = (ushort)(number + 1);
        // For example, 65535 bands wraps to 0 entries.
        if (entries == 0 || number == 0)
        {
            return movie.ReportError(code | 0x000005);
        }

        var table1 = new EdgeTable(entries);
        var table2 = new EdgeTable(entries);

        // The band height or width is rounded down. For example, 4 horizontal bands give 50 rows.
        // More bands than the extent gives 0, so all seams sit at 0 and the loop below never runs.
        ushort band = (ushort)(extent / number);

        ushort position = 0;
        // Entry i starts as the zero-width seam at i × band. The old table is filled with -1, so
        // the first frame copies whole spans.
        for (ushort i = 0; entries > i; i++)
        {
            table1.Set(i, (short)position, (short)position);
            position += band;
            table2.Set(i, -1, -1);
        }
        // The last seam is pinned to the final row or column. For example, 4 bands give seams 0,
        // 50, 100, 150 and 199.
        table1.SetRight(number, lastPosition);

        movie.State.LastTick = movie.State.Ticks;

        //- Stop once the first band meets the second.

        while (table1.Right(0) < table1.Left(1))
        {
            if (movie.Poll() == 0)
            {
                return StopEffect(surface1, code | 0x00000A);
            }

            // Every seam widens on both sides. With 4 horizontal bands, seam 0's right edge and
            // seam 1's left edge meet after 25 frames, at 25.
            for (ushort i = 0; entries > i; i++)
            {
                table1.Set(i,
                    (short)(table1.Left(i) - step),
                    (short)(table1.Right(i) + step));
            }

            //- The outer edges stay at the picture's borders.

            table1.Set(0, 0, table1.Right(0));
            // The last entry's right edge is pinned to the final row or column.
            table1.SetRight(number, lastPosition);

            // Copied from the saved surface before the flip and from surface 0 after it, as in the
            // rectangle effects.
            CopyBands(firstDirection, surface1, 1, table1, table2, number);
            movie.FlipPages();
            CopyBands(firstDirection, 0, 1, table1, table2, number);

            table2.CopyFrom(table1, entries);
        }

        // The same ending as FinishEffect.
        _video.CopySurface(surface1, 1);
        movie.FlipPages();
        _video.ReleaseSurface(surface1);

        return movie.FinishTimed(delay, code | 0x00000A);
    }


    //: Corner rectangle

    public int CornerRectangle()
    {
        // A rectangle that grows from the corner chosen by operand 1 (1 to 4), by 8 columns and 5
        // rows per frame. It runs 40 frames, until it covers 320 by 200.
        Movie movie = Player;
        ScreenRect oldRectangle = ScreenRect.AllUnset;

        ushort direction = Operand(1);
        ushort delay = Operand(2);

        short cH = 0;
        short cV = 0;

        const short step = 8;
        short vStep = VerticalStep(step);

        int surface1 = KeepPicture();
        if (surface1 == -1)
        {
            return movie.ReportError(0x0034000C);
        }

        byte screenDirection = CornerDirection(direction) ?? 0;
        if (screenDirection == 0)
        {
            return 0;
        }

        movie.State.LastTick = movie.State.Ticks;

        while ((short)(cH + step) < 328)
        {
            if (movie.Poll() == 0)
            {
                return StopEffect(surface1, 0x0034000A);
            }

            cH += step;
            cV += vStep;

            short left = 0;
            short top = 0;
            short right = 0;
            short bottom = 0;
            // Direction 2 anchors the rectangle at the top-left, 3 at the top-right, 4 at the
            // bottom-left and 5 at the bottom-right. For example, direction 5 at 8 by 5 gives
            // (312, 195, 319, 199).
            switch (screenDirection)
            {
                case 2:
                    right = cH;
                    bottom = cV;
                    break;
                case 3:
                    left = (short)(320 - cH);
                    right = 319;
                    bottom = cV;
                    break;
                case 4:
                    top = (short)(200 - cV);
                    right = cH;
                    bottom = 199;
                    break;
                case 5:
                    left = (short)(320 - cH);
                    top = (short)(200 - cV);
                    right = 319;
                    bottom = 199;
                    break;
            }

            // Without clamping, the last frames would reach 320 or 200, one past the screen.
            Clamp(ref left, 319);
            Clamp(ref top, 199);
            Clamp(ref right, 319);
            Clamp(ref bottom, 199);

            ScreenRect rectangle = new(left, top, right, bottom);

            // Copies only the L-shaped area that is new since the previous rectangle.
            CopyExposedCorner(screenDirection, surface1, 1, rectangle, oldRectangle);
            movie.FlipPages();
            CopyExposedCorner(screenDirection, 0, 1, rectangle, oldRectangle);

            oldRectangle = rectangle;
        }

        return FinishEffect(surface1, delay, 0x0034000A);
    }


    //: Wipes

    public int RowWipe() => WipeFromOneEdge(0x002E0000u, 6, 200);
    public int ColumnWipe() => WipeFromOneEdge(0x002F0000u, 8, 320);
    public int RowsMeet() => WipeFromBothEdges(0x00300000u, 6, 200, 100);
    public int ColumnsMeet() => WipeFromBothEdges(0x00310000u, 8, 320, 160);

    //- The wipes reveal the picture by a fixed step every time the pages
    //- flip. Code 0x2E0000 (rows) and 0x2F0000 (columns) wipe from one
    //- edge in direction 1 or 2, 0x300000 (rows) and 0x310000 (columns)
    //- wipe in from both edges together.

    private int WipeFromOneEdge(uint errors, byte firstCode, int extent)
    {
        // Reveals the picture one band at a time, 15 rows or columns per frame. Operand 1 picks
        // the edge and operand 2 the delay.
        Movie movie = Player;
        TransitionState state = _state;

        ushort direction = Operand(1);
        ushort delay = Operand(2);

        state.Size = 0;

        int surface1 = KeepPicture();
        if (surface1 == -1)
        {
            return movie.ReportError(errors | 0x00000C);
        }

        byte code;
        // Direction 1 grows from row or column 0. Direction 2 uses the next code and grows from
        // the far edge.
        switch (direction)
        {
            case 1:
                code = firstCode;
                break;
            case 2:
                code = (byte)(firstCode + 1);
                break;
            default:
                return 0;
        }

        // -1 marks that no band has been copied, so the first band runs from the edge itself.
        short last = -1;

        movie.State.LastTick = movie.State.Ticks;

        // Runs while Size is below the extent. Rows take 14 frames, with Size 15 to 210, and the
        // position is clamped to 0..200.
        while ((short)(state.Size + Step) < (short)(Step + extent))
        {
            if (movie.Poll() == 0)
            {
                return StopEffect(surface1, errors | 0x00000A);
            }

            state.Size += Step;

            //- The forward code grows from the first edge, the backward
            //- code grows from the other edge.

            short position = code == firstCode
                ? state.Size
                : (short)(extent - state.Size);
            Clamp(ref position, extent);

            // For example, the first frame of code 6 copies rows 0..15. Later frames copy from the
            // previous position to the new one.
            CopyBand(code, surface1, 1, position, last);
            movie.FlipPages();
            CopyBand(code, 0, 1, position, last);

            last = position;
        }

        return FinishEffect(surface1, delay, errors | 0x00000A);
    }

    private int WipeFromBothEdges(uint errors, byte firstCode, int extent,
        int limit)
    {
        // Two wipes run together from opposite edges. Operand 1 is the only operand, the delay.
        Movie movie = Player;
        TransitionState state = _state;

        ushort delay = Operand(1);

        state.Size = 0;

        int surface1 = KeepPicture();
        if (surface1 == -1)
        {
            return movie.ReportError(errors | 0x00000C);
        }

        short last1 = -1;
        short last2 = -1;

        movie.State.LastTick = movie.State.Ticks;

        // Runs until Size passes half the extent. Rows take 7 frames, ending with bands at 105 and
        // 95 that overlap around the middle.
        while ((short)(state.Size + Step) < (short)(limit + Step))
        {
            if (movie.Poll() == 0)
            {
                return StopEffect(surface1, errors | 0x00000A);
            }

            state.Size += Step;

            short position = state.Size;
            Clamp(ref position, extent);

            // The second band's position counts back from the far edge. For example, Size 15 on
            // rows gives 185.
            short position2 = (short)(extent - state.Size);
            Clamp(ref position2, extent);

            // Copies the forward and backward bands, from the saved surface and then, after the
            // flip, from surface 0.
            CopyBand(firstCode, surface1, 1, position, last1);
            CopyBand((byte)(firstCode + 1), surface1, 1, position2, last2);
            movie.FlipPages();
            CopyBand(firstCode, 0, 1, position, last1);
            CopyBand((byte)(firstCode + 1), 0, 1, position2, last2);

            last1 = position;
            last2 = position2;
        }

        return FinishEffect(surface1, delay, errors | 0x00000A);
    }

    //- Codes 6 and 7 copy a row band, any other code a column band.

    private void CopyBand(byte code, int source, int destination,
        short position, short last)
    {
        // Codes 6 and 7 go to CopyRowBand. Every other code goes to CopyColumnBand, which acts
        // only on 8 and 9.
        if (code == 6 || code == 7)
        {
            CopyRowBand(code, source, destination, position, last);
        }
        else
        {
            CopyColumnBand(code, source, destination, position, last);
        }
    }


    //: Corners

    //- The corners 1 to 4 map to the copy directions 2 to 5; any other
    //- corner has no direction.

    private static byte? CornerDirection(int choice)
    {
        // Returns null for anything outside 1 to 4. Callers turn null into 0.
        if (choice is < 1 or > 4)
        {
            return null;
        }
        return (byte)(choice + 1);
    }

    /// <summary>
    /// Midpoint circle of radius Size. It walks the octant from the top, (0, r), until y &lt;= x,
    /// and plots every point in all eight mirrors.
    /// </summary>
    public int BuildCircleEdge(EdgeTable table)
    {
        TransitionState state = _state;

        //- Midpoint circle in one octant; each point is mirrored into the
        //- other octants.

        short x = 0;
        short y = state.Size;
        // The decision starts at 1 - r. right and rightgain are the decision's increments for a
        // step across and for a diagonal step, and each grows on every step.
        short decision = (short)(1 - state.Size);
        short right = 3;
        short rightgain = (short)(state.Size * -2 + 5);

        while (true)
        {
            PlotCircleOctants(table, x, y);

            // The last point plotted is the one where x reaches y. For example, r = 3 plots (0,3),
            // (1,3) and (2,2), then stops.
            if (y <= x)
            {
                break;
            }

            // A negative decision keeps y and steps x only. Otherwise the step is diagonal.
            if (decision < 0)
            {
                decision += right;
                right += 2;
                rightgain += 2;
                x += 1;
            }
            else
            {
                decision += rightgain;
                right += 2;
                rightgain += 4;
                x += 1;
                y -= 1;
            }
        }

        // The final point is about r divided by the square root of 2 on each axis. Inscribed reads
        // it back as the half-size of the box inside the circle.
        state.OctantX = x;
        state.OctantY = y;

        return 1;
    }

    /// <summary>
    /// Each call writes left and right edges on rows 99 ± y and 99 ± x. For example, x = 0 and y =
    /// 15 set row 84 to 159..159 and row 99 to 144..174.
    /// </summary>
    public int PlotCircleOctants(EdgeTable table, short x, short y)
    {
        //- Four pairs of edge entries in an eight-way mirror around the
        //- screen centre (159, 99).

        PlotPair(table, (short)(159 + x), (short)(159 - x), (short)(99 - y));
        PlotPair(table, (short)(159 + y), (short)(159 - y), (short)(99 - x));
        PlotPair(table, (short)(159 + y), (short)(159 - y), (short)(99 + x));
        PlotPair(table, (short)(159 + x), (short)(159 - x), (short)(99 + y));

        return 1;
    }

    # region Helpers
    /// <summary>
    /// Writes the right edge and then the left edge of one row, with columns clamped to 0..320 and
    /// the row clamped to 0..200.
    /// </summary>
    private static void PlotPair(EdgeTable table, short right, short left, short row)
    {
        Clamp(ref right, 320);
        Clamp(ref row, 200);
        table.SetRight(row, right);

        Clamp(ref left, 320);
        Clamp(ref row, 200);
        table.SetLeft(row, left);
    }
    #endregion


    /// <summary>
    /// Copies the picture from surface 0 onto surface 1 inside the opening circle's bounding
    /// square. It copies only the part not already covered by the last frame's inscribed box.
    /// </summary>
    public void StepOpeningCircle()
    {
        TransitionState state = _state;

        short size = state.Size;
        if (size == 0)
        {
            return;
        }

        ScreenRect outer = new(
            (short)(159 - size), (short)(99 - size),
            (short)(size + 159), (short)(size + 99));

        // On the first frame of an effect, or after the size shrank, the whole square is copied.
        // For example, size 15 gives (144, 84, 174, 114).
        if (state.OpeningCircleSize == 0
            || size < state.OpeningCircleSize)
        {
            CopyRectangle(0, 1, outer);
        }
        else
        {
            // Otherwise only the ring between the new square and last frame's inscribed box is
            // copied.
            CopyBoxRing(outer, state.OpeningCircleBox);
        }

        // The inscribed box comes from the octant point of this frame's BuildCircleEdge, so the
        // next frame skips what is already covered.
        state.OpeningCircleBox = Inscribed();
        state.OpeningCircleSize = size;
    }


    /// <summary>
    /// Clears the frame between the last bounding square and the circle's inscribed box from
    /// surface 0 onto surface 1.
    /// </summary>
    public void StepClosingCircle()
    {
        TransitionState state = _state;

        short size = state.Size;
        // Sizes of 0 or less, or above 189, leave the state untouched.
        if (size > IrisRadius || size <= 0)
        {
            return;
        }

        ScreenRect inner = Inscribed();

        // On the first frame, or after the size grew, the outer box restarts at the full screen.
        if (state.ClosingCircleSize == 0
            || size > state.ClosingCircleSize)
        {
            state.ClosingCircleBox = new ScreenRect(0, 0, 319, 199);
        }

        CopyBoxFrame(inner, state.ClosingCircleBox);
        // The next frame's outer box is this circle's bounding square. For example, size 174 gives
        // (-15, -75, 333, 273).
        state.ClosingCircleBox = new ScreenRect(
            (short)(159 - size), (short)(99 - size),
            (short)(size + 159), (short)(size + 99));
        state.ClosingCircleSize = size;
    }


    /// <summary>
    /// The ellipse form of StepOpeningCircle. The bounding box is 2 × ExtentX wide and 2 × ExtentY
    /// high, and ExtentX is the size it tracks.
    /// </summary>
    public void StepOpeningEllipse()
    {
        TransitionState state = _state;

        short extentX = state.ExtentX;
        if (extentX == 0)
        {
            return;
        }

        ScreenRect outer = new(
            (short)(159 - extentX), (short)(99 - state.ExtentY),
            (short)(extentX + 159), (short)(state.ExtentY + 99));

        if (state.OpeningEllipseExtent == 0
            || extentX < state.OpeningEllipseExtent)
        {
            CopyRectangle(0, 1, outer);
        }
        else
        {
            CopyBoxRing(outer, state.OpeningEllipseBox);
        }

        state.OpeningEllipseBox = Inscribed();
        state.OpeningEllipseExtent = extentX;
    }

    /// <summary>
    /// The ellipse form of StepClosingCircle. ExtentX must be within 1..260, the starting extent of
    /// EllipseClose.
    /// </summary>
    public void StepClosingEllipse()
    {
        TransitionState state = _state;

        short extentX = state.ExtentX;
        if (extentX > 260 || extentX <= 0)
        {
            return;
        }

        ScreenRect inner = Inscribed();

        if (state.ClosingEllipseExtent == 0
            || extentX > state.ClosingEllipseExtent)
        {
            state.ClosingEllipseBox = new ScreenRect(0, 0, 319, 199);
        }

        CopyBoxFrame(inner, state.ClosingEllipseBox);
        state.ClosingEllipseBox = new ScreenRect(
            (short)(159 - extentX), (short)(99 - state.ExtentY),
            (short)(extentX + 159), (short)(state.ExtentY + 99));
        state.ClosingEllipseExtent = extentX;
    }

    # region Helpers
    //- An iris reaches its destination in the corners, so the new area
    //- and the old area touch at four points inscribed inside both.

    private ScreenRect Inscribed()
    {
        // A box centred on (159, 99), reaching OctantY across and OctantX down. For example,
        // octant values 10 and 10 give (149, 89, 169, 109).
        short halfX = _state.OctantY;
        short halfY = _state.OctantX;
        return new ScreenRect(
            (short)(159 - halfX), (short)(99 - halfY),
            (short)(halfX + 159), (short)(halfY + 99));
    }

    /// <summary>
    /// Covers the area between the outer box and last with four strips: full-width strips above and
    /// below, and side strips between last's top and bottom. The strips share their border rows and
    /// columns with last.
    /// </summary>
    private void CopyBoxRing(ScreenRect outer, ScreenRect last)
    {
        CopyFourRectangles(0, 1,
            new ScreenRect(outer.Left, outer.Top, outer.Right, last.Top),
            new ScreenRect(outer.Left, last.Bottom, outer.Right, outer.Bottom),
            new ScreenRect(outer.Left, last.Top, last.Left, last.Bottom),
            new ScreenRect(last.Right, last.Top, outer.Right, last.Bottom));
    }

    /// <summary>
    /// The same four strips as CopyBoxRing, but with last as the outer box and inner as the hole.
    /// </summary>
    private void CopyBoxFrame(ScreenRect inner, ScreenRect last)
    {
        CopyFourRectangles(0, 1,
            new ScreenRect(last.Left, last.Top, last.Right, inner.Top),
            new ScreenRect(last.Left, inner.Bottom, last.Right, last.Bottom),
            new ScreenRect(last.Left, inner.Top, inner.Left, inner.Bottom),
            new ScreenRect(inner.Right, inner.Top, last.Right, inner.Bottom));
    }
    #endregion


    /// <summary>
    /// Copies full-height columns. Direction 8 grows from column 0 and direction 9 from column 319.
    /// </summary>
    public int CopyColumnBand(
        byte direction, int source, int destination, short position, short last)
    {
        ScreenRect rectangle;

        // A last of -1 means nothing has been copied yet, so the band reaches the screen edge. For
        // example, direction 8 at 15 copies columns 0..15.
        if (last == -1 && direction == 8)
        {
            rectangle = new ScreenRect(0, 0, position, 199);
        }
        else if (last == -1 && direction == 9)
        {
            rectangle = new ScreenRect(position, 0, 319, 199);
        }
        else if (direction == 8)
        {
            // Later bands run from the last position to the new one, inclusive at both ends, so
            // one column is copied again.
            rectangle = new ScreenRect(last, 0, position, 199);
        }
        else if (direction == 9)
        {
            rectangle = new ScreenRect(position, 0, last, 199);
        }
        else
        {
            // Other directions copy nothing but still return 1.
            return 1;
        }

        CopyRectangle(source, destination, rectangle);
        return 1;
    }

    /// <summary>
    /// Copies full-width rows. Direction 6 grows from row 0 and direction 7 from row 199, with the
    /// same first-band and later-band rules as CopyColumnBand.
    /// </summary>
    public int CopyRowBand(
        byte direction, int source, int destination, short position, short last)
    {
        ScreenRect rectangle;

        if (last == -1 && direction == 6)
        {
            rectangle = new ScreenRect(0, 0, 319, position);
        }
        else if (last == -1 && direction == 7)
        {
            rectangle = new ScreenRect(0, position, 319, 199);
        }
        else if (direction == 6)
        {
            rectangle = new ScreenRect(0, last, 319, position);
        }
        else if (direction == 7)
        {
            rectangle = new ScreenRect(0, position, 319, last);
        }
        else
        {
            return 1;
        }

        CopyRectangle(source, destination, rectangle);
        return 1;
    }


    /// <summary>
    /// Copies the bounding box of the corner slide's edge from surface 0 onto surface 1. The box is
    /// widened toward the previous box where the edge has not yet reached the border, so that
    /// nothing between the two frames is missed.
    /// </summary>
    public void UpdateWipeRectangle(byte direction)
    {
        ScreenRect current = _state.Current;
        ScreenRect previous = _state.Previous;
        ScreenRect wipe = current;

        // A -1 in Left, Right or Top means there is no previous box. The current box is stored and
        // nothing is copied.
        if (previous.Left == -1 || previous.Right == -1 || previous.Top == -1)
        {
            //- Nothing has been copied before this step.
            _state.Previous = current;
            return;
        }

        // Previous is not updated here either, so the next call meets the same test.
        if (previous.Bottom == -1)
        {
            //- Nothing needs to be copied.
            return;
        }

        // For direction 4, while Left is above 0 the box keeps the previous left edge, and while
        // Bottom is below 199 it keeps the previous bottom. The other directions pair their own
        // edges the same way.
        switch (direction)
        {
            case 4:
                if (current.Left > 0)
                {
                    wipe.Left = previous.Left;
                }

                if (current.Bottom < 199)
                {
                    wipe.Bottom = previous.Bottom;
                }
                break;

            case 3:
                if (current.Right < 319)
                {
                    wipe.Right = previous.Right;
                }

                if (current.Top > 0)
                {
                    wipe.Top = previous.Top;
                }
                break;

            case 2:
                if (current.Left > 0)
                {
                    wipe.Left = previous.Left;
                }

                if (current.Bottom > 0)
                {
                    wipe.Bottom = previous.Bottom;
                }
                break;

            case 5:
                if (current.Right < 319)
                {
                    wipe.Right = previous.Right;
                }

                if (current.Top < 199)
                {
                    wipe.Top = previous.Top;
                }
                break;
        }

        // For these directions BuildSlideEdge stores Top as the larger row, so they are swapped
        // before the copy.
        if (direction is 2 or 5)
        {
            short top = wipe.Top;
            wipe.Top = wipe.Bottom;
            wipe.Bottom = top;
        }

        // Current is stored as Previous only after the copy.
        CopyRectangle(0, 1, wipe);
        _state.Previous = current;
    }


    /// <summary>
    /// Copies what a corner rectangle added since the old one: the whole area on the first frame,
    /// then two strips.
    /// </summary>
    public int CopyExposedCorner(byte direction,
        int source, int destination, ScreenRect area, ScreenRect old)
    {
        if (old.IsUnset)
        {
            //- Nothing drawn yet.
            CopyRectangle(source, destination, area);
            return 1;
        }

        ScreenRect first;
        ScreenRect second;

        // Direction 2 copies the strip right of old within old's rows and the full-width strip
        // below old. Directions 3, 4 and 5 mirror this. For example, old (0,0,8,5) and area
        // (0,0,16,10) give (8,0,16,5) and (0,5,16,10).
        switch (direction)
        {
            case 2:
                first = new ScreenRect(old.Right, old.Top, area.Right, old.Bottom);
                second = new ScreenRect(old.Left, old.Bottom, area.Right, area.Bottom);
                break;

            case 3:
                first = new ScreenRect(area.Left, area.Top, old.Left, old.Bottom);
                second = new ScreenRect(area.Left, old.Bottom, area.Right, area.Bottom);
                break;

            case 4:
                first = new ScreenRect(area.Left, area.Top, area.Right, old.Top);
                second = new ScreenRect(old.Right, old.Top, area.Right, area.Bottom);
                break;

            case 5:
                first = new ScreenRect(area.Left, area.Top, old.Right, old.Top);
                second = new ScreenRect(area.Left, old.Top, old.Left, area.Bottom);
                break;

            default:
                return 1;
        }

        CopyTwoRectangles(source, destination, first, second);
        return 1;
    }

    /// <summary>
    /// Copies the strips between a centred rectangle and the previous one. Direction 1 is opening,
    /// 0 is closing, and anything else copies nothing.
    /// </summary>
    public int CopyExposedBands(byte direction,
        int source, int destination, ScreenRect area, ScreenRect old)
    {
        if (direction is not (0 or 1))
        {
            return 1;
        }

        if (direction == 1 && old.IsUnset)
        {
            //- Nothing drawn yet.
            CopyRectangle(source, destination, area);
            return 1;
        }

        // An area that runs past both the top and bottom rows changes only at the sides, so two
        // full-height strips are copied.
        if (area.Top < 0 && area.Bottom > 199)
        {
            CopyTwoRectangles(source, destination,
                new ScreenRect(old.Left, 0, area.Left, 199),
                new ScreenRect(area.Right, 0, old.Right, 199));
            return 1;
        }


        //- Otherwise copy four strips. 0: Close.  1: Open.

        ScreenRect top;
        ScreenRect bottom;
        ScreenRect left;
        ScreenRect right;

        if (direction == 1)
        {
            // Opening: strips between the larger area outside and old inside.
            top = new ScreenRect(area.Left, area.Top, area.Right, old.Top);
            bottom = new ScreenRect(area.Left, old.Bottom, area.Right, area.Bottom);
            left = new ScreenRect(area.Left, old.Top, old.Left, old.Bottom);
            right = new ScreenRect(old.Right, old.Top, area.Right, old.Bottom);
        }
        else if (old.IsUnset)
        {
            // The first closing frame copies everything outside the area. For example, area
            // (7,4,311,194) gives (0,0,319,4), (0,194,319,199), (0,4,7,194) and (311,4,319,194).
            top = new ScreenRect(0, 0, 319, area.Top);
            bottom = new ScreenRect(0, area.Bottom, 319, 199);
            left = new ScreenRect(0, area.Top, area.Left, area.Bottom);
            right = new ScreenRect(area.Right, area.Top, 319, area.Bottom);
        }
        else
        {
            // Later closing frames copy strips between old outside and the smaller area inside.
            top = new ScreenRect(old.Left, old.Top, old.Right, area.Top);
            bottom = new ScreenRect(old.Left, area.Bottom, old.Right, old.Bottom);
            left = new ScreenRect(old.Left, area.Top, area.Left, area.Bottom);
            right = new ScreenRect(area.Right, area.Top, old.Right, area.Bottom);
        }

        CopyFourRectangles(source, destination, top, bottom, left, right);
        return 1;
    }


    /// <summary>
    /// Copies per row from the given surface onto surface 1, using the edge tables of an iris. -1
    /// marks a row with no span yet.
    /// </summary>
    public int CopyExposedRows(int surface,
        byte direction, EdgeTable edges, EdgeTable old)
    {
        if (direction == 1)
        {
            for (int i = 0; i < 200; i++)
            {
                if (edges.Left(i) != -1 && edges.Right(i) != -1)
                {
                    // Opening, for a row with no earlier span: the whole new span is copied.
                    if (old.Left(i) == -1 || old.Right(i) == -1)
                    {
                        CopyPixels(surface,
                            edges.Left(i), i, edges.Right(i), i);
                    }
                    else if (old.Left(i) == edges.Left(i) &&
                        old.Right(i) == edges.Right(i))
                    {
                        // An unchanged span copies the parts of the row outside it, 0..left and
                        // right..319.
                        CopyPixels(surface,
                            0, i, old.Left(i), i);
                        CopyPixels(surface,
                            old.Right(i), i, 319, i);
                    }
                    else
                    {
                        // Otherwise only the slivers between the old and new edges are copied. For
                        // example, old 150..168 and new 144..174 copy 144..150 and 168..174.
                        CopyPixels(surface,
                            edges.Left(i), i, old.Left(i), i);
                        CopyPixels(surface,
                            old.Right(i), i, edges.Right(i), i);
                    }
                }
            }
        }
        else if (direction == 0)
        {
            for (int i = 0; i < 200; i++)
            {
                // Closing: rows whose span already covers 0..319 are skipped.
                if (edges.Left(i) != 0 || edges.Right(i) != 319)
                {
                    // On a row with no earlier span, everything outside the span is copied.
                    if (old.Left(i) == -1 || old.Right(i) == -1)
                    {
                        CopyPixels(surface,
                            0, i, edges.Left(i), i);
                        CopyPixels(surface,
                            edges.Right(i), i, 319, i);
                    }
                    else if (old.Left(i) == edges.Left(i) &&
                        old.Right(i) == edges.Right(i))
                    {
                        // An unchanged span is copied again as a whole.
                        CopyPixels(surface,
                            old.Left(i), i, old.Right(i), i);
                    }
                    else
                    {
                        // Otherwise the slivers between the old and new edges are copied. If the
                        // ends have crossed, CopyPixels copies nothing.
                        CopyPixels(surface,
                            old.Left(i), i, edges.Left(i), i);
                        CopyPixels(surface,
                            edges.Right(i), i, old.Right(i), i);
                    }
                }
            }
        }

        return 1;
    }


    /// <summary>
    /// Copies per row for a corner slide using left edges only. The left corners, 2 and 4, fill
    /// from the left side, and the right corners, 3 and 5, fill toward column 319.
    /// </summary>
    public int CopyExposedSpans(int surface,
        byte direction, EdgeTable edges, EdgeTable old)
    {
        switch (direction)
        {
            case 2:
            case 4:
                for (int i = 0; i < 200; i++)
                {
                    // With no earlier edge on the row, the span from column 0 to the edge is
                    // copied, provided the row has an edge and its right value is not 0.
                    if (old.Left(i) == -1)
                    {
                        if (edges.Right(i) != 0 && edges.Left(i) != -1)
                        {
                            CopyPixels(surface,
                                0, i, edges.Left(i), i);
                        }
                    }
                    else
                    {
                        // With an earlier edge, only the columns between the old and new edges are
                        // copied.
                        CopyPixels(surface,
                            old.Left(i), i, edges.Left(i), i);
                    }
                }
                break;

            case 3:
            case 5:
                for (int i = 0; i < 200; i++)
                {
                    if (old.Left(i) == -1)
                    {
                        // For the right corners, a row with no earlier edge is copied from its
                        // edge to 319, unless the edge is 0 or -1.
                        if (edges.Left(i) != 0 && edges.Left(i) != -1)
                        {
                            CopyPixels(surface,
                                edges.Left(i), i, 319, i);
                        }
                    }
                    else
                    {
                        if (edges.Left(i) != -1)
                        {
                            CopyPixels(surface,
                                edges.Left(i), i, old.Left(i), i);
                        }
                    }
                }
                break;
        }

        return 1;
    }


    /// <summary>
    /// Copies the blind bands from source to destination. Only directions 10 and 11 act.
    /// </summary>
    public void CopyBands(byte direction, int source, int destination,
        EdgeTable edges, EdgeTable old, ushort count)
    {
        if (direction is not (10 or 11))
        {
            return;
        }

        // 11 makes the bool CopyBand copy full-width row bands, and 10 full-height column bands.
        bool columns = direction == 11;
        bool copied = false;

        // If any entry of old has a -1 edge, that entry's whole current band is copied. This
        // covers the first frame, when every entry is -1.
        for (ushort i = 0; (ushort)(count + 1) > i; i++)
        {
            if (old.Left(i) == -1 || old.Right(i) == -1)
            {
                CopyBand(columns, source, destination,
                    edges.Left(i), edges.Right(i));
                copied = true;
            }
        }

        if (copied)
        {
            return;
        }

        // Otherwise only the growth since old is copied: the first band grows only on its right
        // edge, inner bands on both edges, and the last band only on its left edge. For example,
        // old 49..51 and new 48..52 copy 48..49 and 51..52.
        CopyBand(columns, source, destination, old.Right(0), edges.Right(0));

        for (ushort i = 1; count > i; i++)
        {
            CopyBand(columns, source, destination,
                edges.Left(i), old.Left(i));
            CopyBand(columns, source, destination,
                old.Right(i), edges.Right(i));
        }

        CopyBand(columns, source, destination,
            edges.Left(count), old.Left(count));
    }

    # region Helpers
    //- Axis aligned lines. Columns cover the full height from 0 to 199 and
    //- rows the full width from 0 to 319.

    private void CopyBand(bool horizontal, int source, int destination,
        short from, short to)
    {
        // true copies rows from..to across all 320 columns, and false copies columns from..to down
        // all 200 rows.
        if (horizontal)
        {
            CopyRectangle(source, destination, new ScreenRect(0, from, 319, to));
        }
        else
        {
            CopyRectangle(source, destination, new ScreenRect(from, 0, to, 199));
        }
    }
    #endregion
}
