using System.Diagnostics;

namespace DarkSun.Host.Sdl;

/// <summary>The game's 96-a-second clock held to real time: a world clock reading and the
/// moment it was anchored give every later tick its deadline on <see cref="Stopwatch"/>'s scale.</summary>
internal sealed class TickPacer(Func<long>? clock)
{
    private readonly Func<long> _now = clock ?? Stopwatch.GetTimestamp;
    private long _anchor;
    private uint _anchorClock;
    private bool _anchored;

    /// <summary>Anchors the world clock's reading to now.</summary>
    public void Reset(uint clock)
    {
        _anchor = _now();
        _anchorClock = clock;
        _anchored = true;
    }

    /// <summary>When the tick after <paramref name="clock"/> is due. The first call anchors.</summary>
    public long NextDeadline(uint clock)
    {
        if (!_anchored) Reset(clock);
        return _anchor + (clock + 1 - _anchorClock) * Stopwatch.Frequency / GameSession.TicksPerSecond;
    }

    /// <summary>Whether the tick after <paramref name="clock"/> is due now.</summary>
    public bool Due(uint clock) => _now() >= NextDeadline(clock);

    /// <summary>Waits until the tick after <paramref name="clock"/> is due.</summary>
    public void Await(uint clock) => WaitUntil(NextDeadline(clock));

    /// <summary>Sleeps, then spins the last stretch, until the stopwatch reaches <paramref name="timestamp"/>.</summary>
    public static void WaitUntil(long timestamp)
    {
        while (true)
        {
            var left = timestamp - Stopwatch.GetTimestamp();
            if (left <= 0) return;
            var milliseconds = left * 1000 / Stopwatch.Frequency;
            if (milliseconds > 2) Thread.Sleep((int)(milliseconds - 1));
            else Thread.SpinWait(64);
        }
    }
}
