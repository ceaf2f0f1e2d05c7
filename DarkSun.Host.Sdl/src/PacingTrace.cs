using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DarkSun.Host.Sdl;

/// <summary>A record of *when* things were presented and *where* they were put, kept for examining
/// rather than for looking at.
/// <para>Set <c>DSUN_SMOOTH_TRACE</c> to a path, and the host writes a CSV there when the trace is disposed:
/// one row per presented frame, carrying the milliseconds since the trace began, how long the present took,
/// the game clock and ticks, the frames built, the interpolation alpha, the view and the leader's position as
/// shown and as the game holds them, and the animation frames. <c>DSUN_SMOOTH_WALK</c> additionally carries
/// the game through that many seconds of walking, and <c>DSUN_SMOOTH_MOUSE</c> set to 1 adds mouse reports
/// along the way.</para></summary>
internal sealed class PacingTrace : IDisposable
{
    public const string Variable = "DSUN_SMOOTH_TRACE";
    public const string WalkVariable = "DSUN_SMOOTH_WALK";
    /// <summary>
    /// Once 20,000 rows are held, later presents still update the animation comparison but add no
    /// rows.
    /// </summary>
    private const int Capacity = 20_000;

    private readonly string _path;
    private readonly double _walkSeconds;
    private readonly List<PresentSample> _samples = [];
    private readonly List<string> _rows = [];
    private readonly long _origin = Stopwatch.GetTimestamp();
    private long _nextClick; // when the next walking click is due
    private int _framesBefore; // the game's frames count at the start of the pass
    private string _header = "";
    private bool _framesSeen;
    private double _presentMs;
    private readonly bool _mouseReports;
    private long _nextMouse;
    /// <summary>
    /// 1000 / 24 ms, the same period Describe derives from 4 frame ticks. It is used if Describe is
    /// never called.
    /// </summary>
    private double _framePeriodMs = 41.67;
    private readonly int[] _lastFrames = new int[64];

    public const string MouseVariable = "DSUN_SMOOTH_MOUSE";
    private PacingTrace(string path, double walkSeconds, bool mouseReports)
    {
        (_path, _walkSeconds, _mouseReports) = (path, walkSeconds, mouseReports);
        // The first walking click falls one second after the trace begins.
        _nextClick = _origin + Stopwatch.Frequency;
    }

    /// <summary>The trace asked for by <c>DSUN_SMOOTH_TRACE</c>, or null when it is not set.</summary>
    public static PacingTrace? FromEnvironment()
    {
        var path = Environment.GetEnvironmentVariable(Variable);
        if (string.IsNullOrEmpty(path)) return null;

        // An unset or unparsable walk time gives 0, which turns off clicks and mouse reports and
        // keeps Finished false.
        return new PacingTrace(path,
            double.TryParse(Environment.GetEnvironmentVariable(WalkVariable), CultureInfo.InvariantCulture,
                out var seconds) ? seconds : 0,
            Environment.GetEnvironmentVariable(MouseVariable) == "1");
    }

    /// <summary>What the refresh rate turned out to be, for the header of the file.</summary>
    public void Describe(nint window, nint renderer, int frameTicks, bool smooth)
    {
        var refresh = SdlNative.RefreshRateOf(window) ?? -1;
        var vsync = SdlNative.VsyncOf(renderer);
        // Ticks run at 96 per second: 4 ticks give 4 × 1000 / 96 ≈ 41.67 ms.
        _framePeriodMs = frameTicks * 1000.0 / 96;
        _header = string.Create(CultureInfo.InvariantCulture,
            $"# display refresh {refresh} Hz (SDL), vsync {(vsync ? "on" : "off")}, frame-ticks {frameTicks}, smoothing {(smooth ? "on" : "off")}");
    }

    public bool ClickDue()
    {
        var now = Stopwatch.GetTimestamp();
        // Clicks come only between 1 s and 1 + walk seconds after the start, at most one every 0.7
        // s. With a 10 s walk that is about 1.0, 1.7, 2.4 … up to 11 s.
        if (_walkSeconds <= 0 || now < _nextClick || now > _origin + (long)((1 + _walkSeconds) * Stopwatch.Frequency)) return false;
        _nextClick = now + Stopwatch.Frequency * 7 / 10;
        return true;
    }

    /// <summary>Mouse reports at the rate a mouse driver delivers them, a hundred and twenty-five a second,
    /// during the walk, starting a second after the trace began.</summary>
    public bool MouseDue()
    {
        var now = Stopwatch.GetTimestamp();
        if (_walkSeconds <= 0 || !_mouseReports || now < _nextMouse ||
            now < _origin + Stopwatch.Frequency) return false;
        // Frequency / 125 is an 8 ms gap.
        _nextMouse = now + Stopwatch.Frequency / 125;
        return true;
    }

    /// <summary>
    /// True one second after the click window closes. Without a walk it never becomes true.
    /// </summary>
    public bool Finished => _walkSeconds > 0 &&
                            Stopwatch.GetTimestamp() > _origin + (long)((2 + _walkSeconds) * Stopwatch.Frequency);

    /// <summary>The game's frame count at the start of the pass; each row counts the frames built since.</summary>
    public void BeginPass(long frames) => _framesBefore = (int)frames;

    /// <summary>How long the last present took, in milliseconds, for the next row.</summary>
    public void PresentTook(double ms) => _presentMs = ms;

    public void Present(int ticks, long frames, long clock, double alpha, (double X, double Y) view,
        (double X, double Y) gameView, (double X, double Y) leader, (double X, double Y) gameLeader,
        ReadOnlySpan<int> animation)
    {
        // Counts animation slots that differ from the previous present. The first present counts
        // 0, and only the first 64 slots are compared.
        var changed = 0;
        for (var i = 0; i < animation.Length && i < _lastFrames.Length; i++)
        {
            if (_framesSeen && _lastFrames[i] != animation[i]) changed++;
            _lastFrames[i] = animation[i];
        }

        _framesSeen = true;

        var now = (Stopwatch.GetTimestamp() - _origin) * 1000.0 / Stopwatch.Frequency;
        // The cap is checked after the comparison so that _lastFrames keeps tracking past the cap.
        if (_samples.Count >= Capacity) return;

        _samples.Add(new(now, ticks, (int)(frames - _framesBefore), alpha,
            view.X, view.Y, gameView.X, gameView.Y, leader.X, leader.Y, gameLeader.X, gameLeader.Y,
            changed, animation.Length > 0 ? animation[0] : -1));
        // The row is formatted now because present_ms holds whatever PresentTook last set. _rows
        // and _samples grow together and stay index-aligned.
        _rows.Add(string.Create(CultureInfo.InvariantCulture,
            $"{now:F2},{_presentMs:F2},{clock},{ticks},{_samples[^1].Frames},{alpha:F3},{view.X:F2},{view.Y:F2},{gameView.X},{gameView.Y},{leader.X:F2},{leader.Y:F2},{gameLeader.X},{gameLeader.Y},{changed},{string.Join(' ', animation.ToArray())}"));
    }

    public void Dispose()
    {
        // No file is written when nothing was presented.
        if (_samples.Count == 0) return;

        var analysis = SmoothnessMetrics.Analyse(_samples, _framePeriodMs);
        var report = new StringBuilder();
        report.AppendLine(_header);
        report.Append(analysis.Describe());
        // The gaps between consecutive presents, sorted. With 101 samples there are 100 gaps, and
        // p95 reads index (int)(100 × 0.95) = 95. At least two samples are needed for any gap.
        var intervals = _samples.Zip(_samples.Skip(1), (a, b) => b.Ms - a.Ms).Order().ToList();
        if (intervals.Count > 0)
            report.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"# present interval ms: p50={intervals[intervals.Count / 2]:F1} p95={intervals[(int)(intervals.Count * 0.95)]:F1} max={intervals[^1]:F1}"));
        report.AppendLine("ms,present_ms,clock,ticks,frames,alpha,view_x,view_y,game_view_x,game_view_y,leader_x,leader_y,game_leader_x,game_leader_y,anim_changes,anim_frames");
        foreach (var row in _rows) report.AppendLine(row);

        // GetFullPath gives a bare file name a directory, the current one, so GetDirectoryName is
        // not null there.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Any existing file at the path is overwritten.
        File.WriteAllText(_path, report.ToString());
    }
}
