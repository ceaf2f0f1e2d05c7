using System.Diagnostics;
using DarkSun.Presentation;

namespace DarkSun.Host.Sdl;

/// <summary>What one pump of the events brought: key presses and a close request.</summary>
internal readonly record struct MovieEvents(int KeyPresses, bool Quit);

/// <summary>
/// Input and the clock: a stopwatch and SDL's own events.
/// </summary>
/// <remarks>
/// A key held down arrives as successive repeated events, so repeats are
/// dropped here and each press counts once.
/// </remarks>
internal sealed class SdlMovieShell(GuiSession session) : IMovieShell
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// Milliseconds since the shell was built.
    /// </summary>
    public double Now => _clock.Elapsed.TotalMilliseconds;

    /// <summary>
    /// Gives up the thread briefly so a waiting movie does not spin a core.
    /// </summary>
    public void Idle() => Thread.Sleep(1);

    public void Show(IndexedCanvas page) => session.Screen.Present(page);

    public MovieEvents Pump()
    {
        int keyPresses = 0;
        bool quit = false;
        while (SdlNative.SDL_PollEvent(out SdlNative.SdlEvent ev))
        {
            // The queue is still drained after a close, and the close event is not offered to
            // ProblemReport.
            if (ev.Type == SdlNative.EventQuit) { quit = true; continue; }
            // Events ProblemReport takes are consumed here and never count as key presses.
            if (ProblemReport.Take(in ev)) continue;   // ours, not the movie's
            if (ev.Type == SdlNative.EventKeyDown && ev.Keyboard.Repeat == 0)
                keyPresses++;
        }
        return new MovieEvents(keyPresses, quit);
    }
}

/// <summary>
/// The tests' shell: the clock advances by a fixed step per idle and keys are
/// pressed at named times, so a movie's own timing decides whether the event
/// matters.
/// </summary>
internal sealed class ManualMovieShell : IMovieShell
{
    /// <summary>
    /// Time in milliseconds mapped to the number of presses due then, kept in time order.
    /// </summary>
    private readonly SortedDictionary<double, int> _keys = new();

    public double Now { get; private set; }
    public double IdleStep { get; set; } = 1;
    public int Shown { get; private set; }
    public Action<int, IndexedCanvas>? OnShow { get; set; }
    public bool CloseRequested { get; set; }

    /// <summary>
    /// Pressing twice at the same time counts twice.
    /// </summary>
    public void PressKeyAt(double milliseconds) => _keys[milliseconds] = _keys.GetValueOrDefault(milliseconds) + 1;

    /// <summary>
    /// Now advances only here, so a movie that never idles sees a frozen clock.
    /// </summary>
    public void Idle() => Now += IdleStep;

    public void Show(IndexedCanvas page)
    {
        // Counts from 1; OnShow gets the count after the increment.
        Shown++;
        OnShow?.Invoke(Shown, page);
    }

    public MovieEvents Pump()
    {
        int presses = 0;
        // The due keys are copied first because the loop removes them; each press is delivered
        // once.
        foreach (double time in _keys.Keys.Where(time => time <= Now).ToArray())
        {
            presses += _keys[time];
            _keys.Remove(time);
        }
        // CloseRequested is reported on every pump until the test clears it.
        return new MovieEvents(presses, CloseRequested);
    }
}
