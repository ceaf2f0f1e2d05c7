namespace DarkSun.Core.Cinematics;

// Scroll, ScrollLayers and the budget-slice idle used after a scroll.

/// <summary>
/// The scroll opcodes and their private page machinery.
/// </summary>
public sealed class MovieScene
{
    private readonly Movie _movie;
    private readonly ITransitionVideo _video;
    private readonly IMovieHost _host;

    /// <summary>
    /// Initialises a new instance of the <see cref="MovieScene"/> class.
    /// </summary>
    /// <param name="movie">
    /// The movie the scroll belongs to.
    /// </param>
    /// <param name="video">
    /// The video service.
    /// </param>
    /// <param name="host">
    /// The host services.
    /// </param>
    public MovieScene(Movie movie, ITransitionVideo video, IMovieHost host)
    {
        _movie = movie;
        _video = video;
        _host = host;
    }

    /// <summary>
    /// Operand 0 is never read by these opcodes; the picture numbers start at index 1.
    /// </summary>
    private ushort Operand(int index) => _movie.Operand(index);

    // The viewport corners: four operands, four clamps, two swaps.
    private (short Left, short Top, short Right, short Bottom) ReadWindow(int first)
    {
        // Operands are read as signed, so a word above 32767 becomes negative and passes the upper
        // clamps unchanged.
        short left = (short)Operand(first);
        short top = (short)Operand(first + 1);
        short right = (short)Operand(first + 2);
        short bottom = (short)Operand(first + 3);

        // Clamping comes before the swaps, so the swaps order the clamped values: left 400 and
        // right 10 become 319 and 10, then 10 and 319.
        if (left > 319)
        {
            left = 319;
        }

        if (right > 319)
        {
            right = 319;
        }

        if (top > 199)
        {
            top = 199;
        }

        if (bottom > 199)
        {
            bottom = 199;
        }

        // After the swaps left <= right and top <= bottom. The scrolls rely on this when they
        // treat Left or Top as the low edge and Right or Bottom as the high one.
        if (left > right)
        {
            (left, right) = (right, left);
        }

        if (top > bottom)
        {
            (top, bottom) = (bottom, top);
        }

        return (left, top, right, bottom);
    }

    /// <summary>
    /// Caps a position or a step at the screen size: Limited(500, 320) is 320.
    /// </summary>
    private static ushort Limited(ushort value, int limit) =>
        value > limit ? (ushort)limit : value;

    // Cuts a step back by the excess; returns false when nothing is
    // left to move.
    private static bool Trim(ref ushort step, ushort excess)
    {
        // When the excess covers the whole step, the step is left as it was and the caller ends
        // the slide.
        if (excess >= step)
        {
            return false;
        }

        // The step is passed by ref, so the shortened value also holds for every later frame. Step
        // 8 and excess 3 leave a step of 5.
        step -= excess;
        return true;
    }

    // The step size nearest the wanted one that divides the run evenly.
    private static ushort Divisor(ushort wanted, ushort total) =>
        (ushort)Movie.NearestDivisor((short)wanted, (short)total);

    /// <summary>
    /// Scroll left.
    /// </summary>
    /// <returns>
    /// The uninterrupted value.
    /// </returns>
    public int ScrollLeft() => Scroll(0x1D0000, vertical: false, grow: false);

    /// <summary>
    /// Scroll right.
    /// </summary>
    /// <returns>
    /// The uninterrupted value.
    /// </returns>
    public int ScrollRight() => Scroll(0x1E0000, vertical: false, grow: true);

    /// <summary>
    /// Scroll up.
    /// </summary>
    /// <returns>
    /// The uninterrupted value.
    /// </returns>
    public int ScrollUp() => Scroll(0x1F0000, vertical: true, grow: false);

    /// <summary>
    /// Scroll down.
    /// </summary>
    /// <returns>
    /// The uninterrupted value.
    /// </returns>
    public int ScrollDown() => Scroll(0x200000, vertical: true, grow: true);

    // The one slide behind the four scroll opcodes. A vertical scroll
    // is the same movement on the top and the bottom edges.
    private int Scroll(uint errors, bool vertical, bool grow)
    {
        MovieState state = _movie.State;
        ushort leftPicture = Operand(1);
        ushort rightPicture = Operand(2);
        // LastTick is taken before any work, so the budget waited out at the end includes the
        // slide itself. A slide longer than the budget ends with no idle at all.
        state.LastTick = state.Ticks;

        // A zero picture number ends the opcode with 0 and no error report, before any surface is
        // opened.
        if (leftPicture == 0 || rightPicture == 0)
        {
            return 0;
        }

        var window = ReadWindow(first: 3);
        // Positions run along the axis of movement, so there are at most 200 rows or 320 columns.
        int limit = vertical ? 200 : 320;
        // leftAt is the total distance the slide covers and bounds the loop; rightAt is the
        // distance moved per frame.
        ushort leftAt = Limited(Operand(7), limit);
        ushort rightAt = Limited(Operand(8), limit);
        ushort budget = Operand(9);
        // low and high are the window's two edges on the moving axis.
        short low = vertical ? window.Top : window.Left;
        short high = vertical ? window.Bottom : window.Right;
        var screen = new ScreenRect(0, 0, 319, 199);
        ScreenRect near, far;

        // Growing, near starts as a zero-width column or zero-height row on the window's first
        // edge, and far covers the whole window. Otherwise near covers the window, and far is the
        // zero-width column or row on its last edge.
        if (grow)
        {
            near = vertical
                ? new ScreenRect(window.Left, window.Top, window.Right, window.Top)
                : new ScreenRect(window.Left, window.Top, window.Left, window.Bottom);
            far = new ScreenRect(window.Left, window.Top, window.Right, window.Bottom);
        }
        else
        {
            near = new ScreenRect(window.Left, window.Top, window.Right, window.Bottom);
            far = vertical
                ? new ScreenRect(window.Left, window.Bottom, window.Right, window.Bottom)
                : new ScreenRect(window.Right, window.Top, window.Right, window.Bottom);
        }

        // Both moving edges start on the same side: low when growing, high otherwise.
        short nearAt = grow ? low : high;
        short farAt = grow ? low : high;
        short between = 0;
        int layer = _video.CreateSurface(screen);
        int upcoming = _video.CreateSurface(screen);

        // A horizontal scroll checks the two work surfaces before the sub-surfaces are made; a
        // vertical one checks them together with the sub-surfaces below.
        if (!vertical && (layer == -1 || upcoming == -1))
        {
            // errors carries the opcode in its high word and the low bits name the failure: 12 for
            // a surface that would not open, 9 for a still that would not load, 10 for an
            // interruption.
            return _movie.ReportError(errors | 12);
        }

        // fromCopy and fromLayer are windows onto surface 1; toLayer views the whole of upcoming
        // when growing and the whole of layer otherwise.
        int fromCopy = _video.CreateSubSurface(1, near);
        int fromLayer = _video.CreateSubSurface(1, far);
        int toLayer = _video.CreateSubSurface(grow ? upcoming : layer, screen);

        if (fromCopy == -1 || fromLayer == -1 || toLayer == -1
            || (vertical && (layer == -1 || upcoming == -1)))
        {
            return _movie.ReportError(errors | 12);
        }

        byte[] picture = _host.ReadStill(leftPicture);

        if (picture is null)
        {
            return _movie.ReportError(errors | 9);
        }

        if (grow)
        {
            // The first still goes both to its work surface and straight into the window on
            // surface 1, so the first frame already shows it.
            _host.DrawBitmap(layer, screen.Left, screen.Top, 0, picture, 0);
            _host.DrawBitmap(fromLayer, far.Left, far.Top, 0, picture, 0);
        }
        else
        {
            _host.DrawBitmap(toLayer, screen.Left, screen.Top, 0, picture, 0);
            _host.DrawBitmap(fromCopy, near.Left, near.Top, 0, picture, 0);
        }

        picture = _host.ReadStill(rightPicture);

        if (picture is null)
        {
            return _movie.ReportError(errors | 9);
        }

        if (grow)
        {
            _host.DrawBitmap(toLayer, screen.Left, screen.Top, 0, picture, 0);
            // Growing, the incoming still starts with its near edge on high and moves back towards
            // low.
            SetNear(toLayer, high, vertical);
            between = high;
        }
        else
        {
            _host.DrawBitmap(upcoming, 0, 0, 0, picture, 0);
        }

        // Refits the per-frame step to the total run, so that whole steps add up to leftAt.
        rightAt = Divisor(rightAt, leftAt);
        // Surface 1 is copied onto surface 0 so both hold the same picture before the first flip.
        _video.CopySurface(1, 0);

        for (ushort step = 0; step < leftAt;)
        {
            // A zero from Poll means the play was interrupted. Every surface that opened is
            // released before the error is reported.
            if (_movie.Poll() == 0)
            {
                foreach (int surface in
                    new[] { toLayer, fromLayer, fromCopy, upcoming, layer })
                {
                    if (surface != -1)
                    {
                        _video.ReleaseSurface(surface);
                    }
                }

                return _movie.ReportError(errors | 10);
            }

            if (grow)
            {
                // Each check trims the step so the edge lands exactly on its limit instead of
                // passing it. With nearAt 310, a step of 8 and high 315, the step is trimmed to 5.
                // If the excess would use up the whole step, the slide ends.
                if ((short)(nearAt + rightAt) > high
                    && !Trim(ref rightAt, (ushort)(nearAt + rightAt - high)))
                {
                    break;
                }

                if ((short)(farAt + rightAt) > high
                    && !Trim(ref rightAt, (ushort)(farAt + rightAt - high)))
                {
                    break;
                }

                if ((short)(between - rightAt) < low
                    && !Trim(ref rightAt, (ushort)(low - (farAt + rightAt))))
                {
                    break;
                }

                // All three edges move by the same step, which may have been trimmed.
                nearAt += (short)rightAt;
                farAt += (short)rightAt;
                between -= (short)rightAt;
            }
            else
            {
                // This mirrors the growing case: the near and far edges move down towards low and
                // the incoming edge moves up.
                if ((short)(nearAt - rightAt) < low
                    && !Trim(ref rightAt, (ushort)(low - (nearAt - rightAt))))
                {
                    break;
                }

                if ((short)(farAt - rightAt) < low
                    && !Trim(ref rightAt, (ushort)(low - (farAt - rightAt))))
                {
                    break;
                }

                if ((short)(between + rightAt) > limit - 1
                    && !Trim(ref rightAt, (ushort)(between + rightAt - (limit + 1))))
                {
                    break;
                }

                nearAt -= (short)rightAt;
                farAt -= (short)rightAt;
                between += (short)rightAt;
            }

            // The edges are set before the copies, so each copy uses this frame's rectangles.
            SetFar(fromCopy, nearAt, vertical);
            SetNear(fromLayer, farAt, vertical);
            SetNear(toLayer, between, vertical);

            // In both directions the first still is copied into the window before the second.
            if (grow)
            {
                _video.CopySurface(layer, fromLayer);
                _video.CopySurface(toLayer, fromCopy);
            }
            else
            {
                _video.CopySurface(toLayer, fromCopy);
                _video.CopySurface(upcoming, fromLayer);
            }

            // The counter advances by the trimmed step, so a shortened final frame still counts
            // towards leftAt.
            _movie.FlipPages();
            step += rightAt;
        }

        // Every handle here has passed the -1 checks above, so all of them are released without
        // one.
        foreach (int surface in
            new[] { toLayer, fromLayer, fromCopy, upcoming, layer })
        {
            _video.ReleaseSurface(surface);
        }

        // Waits out whatever is left of the budget, measured from the start of the opcode.
        return WaitBudget(budget, errors | 10);
    }

    /// <summary>
    /// Scroll layers left.
    /// </summary>
    /// <returns>
    /// The uninterrupted value.
    /// </returns>
    public int ScrollLayersLeft() =>
        ScrollLayers(
            grow: false,
            createCode: 0x21000C,
            loadCode: 0x210009,
            loopStopCode: 0x21000A,
            tailStopCode: 0x21000A);

    /// <summary>
    /// Scroll layers right.
    /// </summary>
    /// <returns>
    /// The uninterrupted value.
    /// </returns>
    public int ScrollLayersRight() =>
        ScrollLayers(
            grow: true,
            createCode: 0x1E000C,
            loadCode: 0x220009,
            loopStopCode: 0x22000A,
            tailStopCode: 0x1E000A);

    // Between two stills, with a pair of overlay pictures panned across
    // the window while the stills slide.
    private int ScrollLayers(
        bool grow,
        uint createCode,
        uint loadCode,
        uint loopStopCode,
        uint tailStopCode)
    {
        var state = _movie.State;
        bool holdEdges = false;
        // result stays 1 unless a failure or Slide replaces it; every path then falls through to
        // the single release loop at the end.
        int result = 1;
        // As in Scroll, the budget is measured from here and includes the slide.
        state.LastTick = state.Ticks;

        ushort leftPicture = Operand(1);
        ushort rightPicture = Operand(2);
        // leftOfPair and rightOfPair are the two overlay pictures panned across the window. They
        // are loaded only after both stills have been drawn.
        ushort leftOfPair = Operand(3);
        ushort rightOfPair = Operand(4);

        // Zero still numbers end the opcode with 0 before anything is opened; the overlay numbers
        // are not checked here.
        if (leftPicture == 0 || rightPicture == 0)
        {
            return 0;
        }

        var window = ReadWindow(first: 5);
        // Operand 9 bounds the loop, 10 is the per-frame slide step and 11 the per-frame pan step;
        // all three are capped at 320.
        var total = Limited(Operand(9), 320);
        var step = Limited(Operand(10), 320);
        var panStep = Limited(Operand(11), 320);
        var budget = Operand(12);
        var screen = new ScreenRect(0, 0, 319, 199);
        var near = grow
            ? new ScreenRect(window.Left, window.Top, window.Left, window.Bottom)
            : new ScreenRect(window.Left, window.Top, window.Right, window.Bottom);
        var far = grow
            ? new ScreenRect(window.Left, window.Top, window.Right, window.Bottom)
            : new ScreenRect(window.Right, window.Top, window.Right, window.Bottom);
        var whole = new ScreenRect(window.Left, window.Top, window.Right, window.Bottom);

        // first, second and third play the parts of nearAt, farAt and between in Scroll. Only
        // horizontal movement is handled here.
        short first = grow ? window.Left : window.Right;
        short second = grow ? window.Left : window.Right;
        short third = 0;

        int fromLayer = _video.CreateSurface(screen);
        int fromCopy = _video.CreateSurface(screen);
        // subWindow covers the whole window on surface 1, and the overlays are drawn into it.
        int subWindow = _video.CreateSubSurface(1, whole);
        int fromLeft = _video.CreateSubSurface(1, near);
        int fromRight = _video.CreateSubSurface(1, far);
        int toLeft = _video.CreateSubSurface(grow ? fromCopy : fromLayer, screen);
        byte[] panOne = null;
        byte[] panTwo = null;

        if (fromLeft == -1 || fromRight == -1 || toLeft == -1
            || fromLayer == -1 || fromCopy == -1)
        {
            result = _movie.ReportError(createCode);
        }
        else
        {
            byte[] picture = _host.ReadStill(leftPicture);

            if (picture is null)
            {
                result = _movie.ReportError(loadCode);
            }
            else
            {
                if (grow)
                {
                    _host.DrawBitmap(fromLayer, 0, 0, 0, picture, 0);
                    _host.DrawBitmap(fromRight, far.Left, far.Top, 0, picture, 0);
                }
                else
                {
                    _host.DrawBitmap(toLeft, screen.Left, screen.Top, 0, picture, 0);
                    _host.DrawBitmap(fromLeft, near.Left, near.Top, 0, picture, 0);
                }

                picture = _host.ReadStill(rightPicture);

                if (picture is null)
                {
                    result = _movie.ReportError(loadCode);
                }
                else
                {
                    if (grow)
                    {
                        _host.DrawBitmap(toLeft, screen.Left, screen.Top, 0, picture, 0);
                        // Growing, the incoming still starts with its left edge on the window's
                        // right edge.
                        _video.SetSurfaceLeft(toLeft, window.Right);
                        third = window.Right;
                    }
                    else
                    {
                        _host.DrawBitmap(fromCopy, 0, 0, 0, picture, 0);
                    }

                    // Both overlays must load before the slide starts; a failure here still
                    // reaches the release loop below.
                    panOne = _host.ReadStill(leftOfPair);

                    if (panOne is null)
                    {
                        result = _movie.ReportError(loadCode);
                        if (!grow)
                        {
                            result = _movie.ReportError(loadCode);
                        }
                    }
                    else if ((panTwo = _host.ReadStill(rightOfPair)) is null)
                    {
                        result = _movie.ReportError(loadCode);
                    }
                    else
                    {
                        result = Slide();
                    }
                }
            }
        }

        // Slide releases its surfaces itself and sets the handles to -1, so this loop releases
        // only what an early failure or an interruption left open.
        foreach (int surface in new[]
                 { fromLayer, fromCopy, subWindow, fromLeft, fromRight, toLeft })
        {
            if (surface != -1)
            {
                _video.ReleaseSurface(surface);
            }
        }

        return result;

        // Local functions share the opcode's variables, so the code around them sees the trimmed
        // steps and the -1 handles they set.
        int Slide()
        {
            // The first overlay starts at zero, the second a screen's
            // width away on the side it arrives from.
            short offset = 0;
            // cadence is the second overlay's position. Both positions move by the same pan step
            // each frame, so the gap stays 320: growing, 0 and -320 become 4 and -316 after a pan
            // step of 4.
            short cadence = grow ? (short)-320 : (short)320;

            // A zero step would never advance the loop counter, so it becomes the fit of 1, and
            // holdEdges keeps the stills where they are; then only the overlays move.
            if (step == 0)
            {
                step = Divisor(1, total);
                holdEdges = true;
            }
            else
            {
                step = Divisor(step, total);
            }

            // Scrolling left, a zero pan step is fitted from 1 instead.
            panStep = !grow && panStep == 0
                ? Divisor(1, total)
                : Divisor(panStep, total);

            // The first overlay is drawn before the pages are matched, so both pages start with
            // it.
            _host.DrawBitmap(subWindow, offset, window.Top, 0, panOne, 0);
            _video.CopySurface(1, 0);

            ushort step_ = 0;
            while (step_ < total)
            {
                // On interruption the surfaces are left open for the release loop after Slide
                // returns.
                if (_movie.Poll() == 0)
                {
                    return _movie.ReportError(loopStopCode);
                }

                if (grow)
                {
                    // The same trimming as in Scroll; it runs even when holdEdges keeps the edges
                    // still.
                    if ((short)(first + step) > window.Right
                        && !Trim(ref step, (ushort)(first + step - window.Right)))
                    {
                        break;
                    }

                    if ((short)(second + step) > window.Right
                        && !Trim(ref step, (ushort)(second + step - window.Right)))
                    {
                        break;
                    }

                    if ((short)(third - step) < window.Left
                        && !Trim(ref step, (ushort)(window.Left - (second + step))))
                    {
                        break;
                    }

                    if (!holdEdges)
                    {
                        first += (short)step;
                        second += (short)step;
                        third -= (short)step;
                    }
                }
                else
                {
                    if ((short)(first - step) < window.Left
                        && !Trim(ref step, (ushort)(window.Left - (first - step))))
                    {
                        break;
                    }

                    if ((short)(second - step) < window.Left
                        && !Trim(ref step, (ushort)(window.Left - (second - step))))
                    {
                        break;
                    }

                    if ((short)(third + step) > 319
                        && !Trim(ref step, (ushort)(third + step - 321)))
                    {
                        break;
                    }

                    if (!holdEdges)
                    {
                        first -= (short)step;
                        second -= (short)step;
                        third += (short)step;
                    }
                }

                _video.SetSurfaceRight(fromLeft, first);
                _video.SetSurfaceLeft(fromRight, second);
                _video.SetSurfaceLeft(toLeft, third);

                offset += (short)(grow ? panStep : -panStep);
                cadence += (short)(grow ? panStep : -panStep);

                if (grow)
                {
                    _video.CopySurface(fromLayer, fromRight);
                    _video.CopySurface(toLeft, fromLeft);
                }
                else
                {
                    _video.CopySurface(toLeft, fromLeft);
                    _video.CopySurface(fromCopy, fromRight);
                }

                // The overlays are drawn after the stills are copied, so they land on top of them.
                _host.DrawBitmap(subWindow, offset, window.Top, 0, panOne, 0);
                _host.DrawBitmap(subWindow, cadence, window.Top, 0, panTwo, 0);
                _movie.FlipPages();
                // The counter advances by the trimmed step.
                step_ += step;
            }

            foreach (int surface in new[]
                     { toLeft, fromRight, fromLeft, subWindow, fromCopy, fromLayer })
            {
                _video.ReleaseSurface(surface);
            }

            // Marked as released so the loop after Slide returns skips them.
            toLeft = fromRight = fromLeft = subWindow = fromCopy = fromLayer = -1;
            return Idle();
        }

        // Waits out the budget like WaitBudget, but on interruption it returns 0 itself rather
        // than the value ReportError gives.
        int Idle()
        {
            // The difference is taken in ushort, so a wrapped counter still gives the right count:
            // LastTick 65530 and Ticks 4 give 10.
            ushort elapsed = (ushort)(state.Ticks - state.LastTick);
            while (elapsed < budget)
            {
                if (_movie.Poll() == 0)
                {
                    _movie.ReportError(tailStopCode);
                    // Keeps the release loop from touching any handle after an interruption here.
                    toLeft = fromRight = fromLeft = subWindow = fromCopy = fromLayer = -1;
                    return 0;
                }

                elapsed = (ushort)(state.Ticks - state.LastTick);
            }

            return 1;
        }
    }

    /// <summary>
    /// Near is the left edge for a horizontal move and the top edge for a vertical one.
    /// </summary>
    private void SetNear(int surface, short value, bool vertical)
    {
        if (vertical)
        {
            _video.SetSurfaceTop(surface, value);
        }
        else
        {
            _video.SetSurfaceLeft(surface, value);
        }
    }

    /// <summary>
    /// Far is the right edge for a horizontal move and the bottom edge for a vertical one.
    /// </summary>
    private void SetFar(int surface, short value, bool vertical)
    {
        if (vertical)
        {
            _video.SetSurfaceBottom(surface, value);
        }
        else
        {
            _video.SetSurfaceRight(surface, value);
        }
    }

    // Idles until the budget has passed since the last timed opcode.
    private int WaitBudget(ushort budget, uint stopCode)
    {
        var state = _movie.State;
        // The same wrapping difference as in Idle.
        ushort elapsed = (ushort)(state.Ticks - state.LastTick);
        while (elapsed < budget)
        {
            if (_movie.Poll() == 0)
            {
                return _movie.ReportError(stopCode);
            }

            elapsed = (ushort)(state.Ticks - state.LastTick);
        }

        return 1;
    }
}

/// <summary>
/// The mutable state shared by the movie opcodes and its driver.
/// </summary>
public sealed class MovieState
{
    /// <summary>
    /// The number of still slots.
    /// </summary>
    public const int StillSlots = 5;

    /// <summary>
    /// Size of the general buffer the opcodes decode into.
    /// </summary>
    public const int BufferSize = 16 * 4096;

    /// <summary>
    /// The timer value that stands for no timer.
    /// </summary>
    public const ushort NoTimer = 0xFFFF;

    /// <summary>
    /// The live-input claim.
    /// </summary>
    public bool InputClaimed
    {
        // Any nonzero stored word reads as claimed; the setter only ever stores 1 or 0.
        get => InputClaimWord != 0;
        set
        {
            InputClaimWord = (short)(value ? 1 : 0);
        }
    }

    /// <summary>
    /// The claim word in its stored form.
    /// </summary>
    public short InputClaimWord { get; set; }

    /// <summary>
    /// The general buffer the opcodes decode into.
    /// </summary>
    public byte[] Buffer { get; set; }

    /// <summary>
    /// The still slots.
    /// </summary>
    public byte[][] Stills { get; } = new byte[StillSlots][];

    /// <summary>
    /// The staged palette.
    /// </summary>
    public byte[] StagedPalette { get; } = new byte[256 * 3];

    /// <summary>
    /// The compiled script the mode is playing, as counted words.
    /// </summary>
    public ushort[] Script { get; set; }

    /// <summary>
    /// How many words of the script the mode hands the movie opcode.
    /// </summary>
    public uint ScriptLength { get; set; }

    /// <summary>
    /// How far through the script the walk has got.
    /// </summary>
    public ushort ScriptPointer { get; set; }

    /// <summary>
    /// Where the movie is to be found.
    /// </summary>
    public ChunkTable Chunks { get; set; }

    /// <summary>
    /// The resource that was handed in.
    /// </summary>
    public uint StreamResource { get; set; }

    /// <summary>
    /// Where the stream part of the movie begins.
    /// </summary>
    public uint StreamOffset { get; set; }

    /// <summary>
    /// How many bytes of that part have been handed out so far.
    /// </summary>
    public uint Consumed { get; set; }

    /// <summary>
    /// How many bytes the chunk the driver is reading holds.
    /// </summary>
    public uint ChunkBytes { get; set; }

    /// <summary>
    /// How many bytes are left to decode from it.
    /// </summary>
    public uint Remaining { get; set; }

    /// <summary>
    /// Set when the bytes available have run out.
    /// </summary>
    public bool EndOfChunk { get; set; }

    /// <summary>
    /// How many chunks the movie holds.
    /// </summary>
    public short ChunkCount { get; set; }

    /// <summary>
    /// The chunk that has been started.
    /// </summary>
    public short CurrentChunk { get; set; }

    /// <summary>
    /// The chunk the frames are being taken from.
    /// </summary>
    public short LoadedChunk { get; set; }

    /// <summary>
    /// The number of the frame on the screen.
    /// </summary>
    public short FrameNumber { get; set; }

    /// <summary>
    /// The first frame of the play.
    /// </summary>
    public short FirstFrame { get; set; }

    /// <summary>
    /// The frame the play stops on.
    /// </summary>
    public short LastFrame { get; set; }

    /// <summary>
    /// Accumulated ticks the play is running late.
    /// </summary>
    public ushort LateTicks { get; set; }

    /// <summary>
    /// Late ticks counted for stills.
    /// </summary>
    public ushort StillLateTicks { get; set; }

    /// <summary>
    /// Set while a play is in progress.
    /// </summary>
    public bool PlayFlag { get; set; }

    /// <summary>
    /// Reported late-arrival flag at the end of a play.
    /// </summary>
    public bool Late { get; set; }

    /// <summary>
    /// Tick when the last time-budgeted opcode started.
    /// </summary>
    public ushort LastTick { get; set; }

    /// <summary>
    /// The free-running tick count.
    /// </summary>
    public ushort Ticks { get; set; }

    /// <summary>
    /// The timer the driver arms for each wait.
    /// </summary>
    public ushort TimerHandle { get; set; }

    /// <summary>
    /// Set while the stream driver is registered.
    /// </summary>
    public bool StreamRegistered { get; set; }

    /// <summary>
    /// Whether a colour cycle is in progress.
    /// </summary>
    public bool ColorCycling
    {
        // Any nonzero stored word reads as cycling; the setter only ever stores 1 or 0.
        get => ColorCycleWord != 0;
        set
        {
            ColorCycleWord = (short)(value ? 1 : 0);
        }
    }

    /// <summary>
    /// The colour-cycle flag in its stored form.
    /// </summary>
    public short ColorCycleWord { get; set; }

    /// <summary>
    /// Music cue staged by the movie opcode for its clients.
    /// </summary>
    public ushort MusicCue { get; set; }

    /// <summary>
    /// Sound cue staged by the movie opcode for its clients.
    /// </summary>
    public ushort SoundCue { get; set; }

    /// <summary>
    /// Set once the mode has run its one-time setup.
    /// </summary>
    public bool Initialised { get; set; }
}
