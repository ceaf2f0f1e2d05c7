/*
 * Scores a recorded run of presented frames for motion defects. Analyse derives a per-present step
 * allowance from the median gap between presents. It then walks the span from the leader's first
 * movement to its last, comparing each sample with the one before it. Each present is counted as
 * backwards, burst, relative jump, multi-frame pass or animation acceleration, and leader and
 * scroll step lengths are gathered. Afterwards it counts holds separately for the leader and for
 * the view, and Describe formats every count as two comment lines.
 */
using System.Globalization;
using System.Text;

namespace DarkSun.Host.Sdl;

/// <summary>Judges a sequence of presented frames for motion defects.</summary>
internal sealed class SmoothnessMetrics
{
    public const double StepPixels = 4.0;
    public const double HoldMs = 30.0;

    public int Presents { get; private set; }
    public int Backwards { get; private set; }
    public int Bursts { get; private set; }
    public int Holds { get; private set; }
    public int RelativeJumps { get; private set; }
    public int MultiFramePasses { get; private set; }
    public int AnimationAcceleration { get; private set; }
    public (double Mean, double SD) LeaderAdvance { get; private set; }
    public (double Mean, double SD) ScrollAdvance { get; private set; }

    public static SmoothnessMetrics Analyse(IReadOnlyList<PresentSample> samples, double framePeriodMs)
    {
        // A shake step is an expected discontinuity, and its smaller half-period
        // is the smallest gap the host has ever presented (the 250 Hz reference
        // clock's). The hitch allowance is well above either.
        var gaps = samples.Zip(samples.Skip(1), (A, B) => B.Ms - A.Ms).Order().ToList();
        // The median gap is gaps[Count/2]. With a 16 ms median and a 16 ms frame period, the
        // allowance is (4*16/16)*2+1.5 = 9.5 pixels.
        var allowedStep = gaps.Count == 0 ? double.MaxValue : ((StepPixels * gaps[gaps.Count / 2]) / framePeriodMs) * 2 + 1.5;

        var metrics = new SmoothnessMetrics();
        var leaderDeltas = new List<double>();
        var scrollDeltas = new List<double>();
        int firstMotion = -1, lastMotion = -1;
        // Records the first and last presents at which the leader's position changed, so stillness
        // before and after the motion is never scored.
        for (int I = 1; I < samples.Count; I++)
            if (samples[I].LeaderX != samples[I - 1].LeaderX || samples[I].LeaderY != samples[I - 1].LeaderY)
            {
                firstMotion = firstMotion < 0 ? I : firstMotion;
                lastMotion = I;
            }
        // If the leader never moves, every count stays zero, including Presents.
        if (firstMotion < 0) return metrics;

        // Starting at firstMotion makes the first comparison the step from the last still sample
        // into motion.
        for (int Index = Math.Max(1, firstMotion); Index <= lastMotion; Index++)
        {
            var previous = samples[Index - 1];
            var current = samples[Index];
            metrics.Presents++;

            (bool away, bool burst) Judge(double fromX, double fromY, double toX, double toY, double targetX, double targetY, double allowed)
            {
                // A step is backwards when it moves away from the game's target on either axis.
                bool away = Away(fromX, toX, targetX) || Away(fromY, toY, targetY);
                bool burst = Math.Sqrt((toX - fromX) * (toX - fromX) + (toY - fromY) * (toY - fromY)) > allowed;
                return (away, burst);
            }

            var (leaderAway, leaderBurst) = Judge(previous.LeaderX, previous.LeaderY, current.LeaderX, current.LeaderY,
                current.GameLeaderX, current.GameLeaderY, allowedStep);
            var (viewAway, viewBurst) = Judge(previous.ViewX, previous.ViewY, current.ViewX, current.ViewY,
                current.GameViewX, current.GameViewY, allowedStep);
            // Each present adds at most one here, even when both leader and view misbehave.
            metrics.Backwards += (leaderAway || viewAway) ? 1 : 0;
            metrics.Bursts += (leaderBurst || viewBurst) ? 1 : 0;

            var relativeX = (current.LeaderX - current.ViewX) - (previous.LeaderX - previous.ViewX);
            var relativeY = (current.LeaderY - current.ViewY) - (previous.LeaderY - previous.ViewY);
            // Measures how far the leader's offset from the view changed. With a 9.5 allowance,
            // more than 4.75 pixels on either axis counts.
            metrics.RelativeJumps += (Math.Abs(relativeX) > allowedStep / 2.0 || Math.Abs(relativeY) > allowedStep / 2.0) ? 1 : 0;
            metrics.MultiFramePasses += current.Frames > 1 ? 1 : 0;
            // A record step with no frame change is animation acceleration. An
            // unpaced display normally advances the frame with every record.
            metrics.AnimationAcceleration += current.AnimationChanges > Math.Max(1, current.Frames) ? 1 : 0;
            leaderDeltas.Add(Math.Sqrt(
                (current.LeaderX - previous.LeaderX) * (current.LeaderX - previous.LeaderX) +
                (current.LeaderY - previous.LeaderY) * (current.LeaderY - previous.LeaderY)));
            scrollDeltas.Add(Math.Sqrt(
                (current.ViewX - previous.ViewX) * (current.ViewX - previous.ViewX) +
                (current.ViewY - previous.ViewY) * (current.ViewY - previous.ViewY)));
        }

        // The threshold is at least 30 ms; with a 100 ms frame period it becomes 60 ms.
        var hold = Math.Max(HoldMs, framePeriodMs * 0.6);
        metrics.Holds = CountHolds(samples, firstMotion, lastMotion, hold, (A, B) =>
            A.LeaderX != B.LeaderX || A.LeaderY != B.LeaderY) + HoldsOfScroll(samples, firstMotion, lastMotion, hold);
        metrics.LeaderAdvance = Stats(leaderDeltas);
        metrics.ScrollAdvance = Stats(scrollDeltas);
        return metrics;
    }

    private static int CountHolds(IReadOnlyList<PresentSample> samples, int first, int last, double holdMs,
        Func<PresentSample, PresentSample, bool> differ)
    {
        int count = 0;
        // Run holds the index of the sample that began the current unchanged stretch, or -1 after
        // any change.
        for (int Index = Math.Max(1, first), Run = -1; Index <= last; Index++)
        {
            if (differ(samples[Index - 1], samples[Index]))
            {
                Run = -1;
                continue;
            }
            Run = Run < 0 ? Index - 1 : Run;
            // Counts a stretch once, at the first sample whose time since Run exceeds holdMs.
            // Starting at 0 ms, the 32 ms sample counts against 30 ms, because 16 ms did not
            // exceed it, and later samples do not count again.
            if (samples[Index].Ms - samples[Run].Ms > holdMs && samples[Index - 1].Ms - samples[Run].Ms <= holdMs)
                count++;
        }
        return count;
    }

    /// <summary>
    /// Narrows the span to the view's own first and last movement inside the leader's span, so a
    /// view that stands still only at the span's ends adds no holds. A view that never moves adds
    /// zero.
    /// </summary>
    private static int HoldsOfScroll(IReadOnlyList<PresentSample> samples, int first, int last, double holdMs)
    {
        int firstMove = -1, lastMove = -1;
        for (int Index = Math.Max(1, first); Index <= last; Index++)
            if (samples[Index].ViewX != samples[Index - 1].ViewX || samples[Index].ViewY != samples[Index - 1].ViewY)
            {
                firstMove = firstMove < 0 ? Index : firstMove;
                lastMove = Index;
            }
        return firstMove < 0 ? 0 : CountHolds(samples, firstMove, lastMove, holdMs, (A, B) =>
            A.ViewX != B.ViewX || A.ViewY != B.ViewY);
    }

    /// <summary>
    /// The product is negative when the step and the target lie on opposite sides of from. For
    /// example, from 10, to 8, target 20 gives (-2)*10 &lt; 0, and a 2-pixel step qualifies. A
    /// target equal to from gives zero and never counts, and steps under 1 pixel are ignored.
    /// </summary>
    private static bool Away(double from, double to, double target) => (to - from) * (target - from) < 0.0 && Math.Abs(to - from) >= 1.0;

    private static (double Mean, double SD) Stats(List<double> values)
    {
        // An empty list yields (0, 0) rather than the exception Average throws on no elements.
        if (values.Count == 0) return (0.0, 0.0);
        var mean = values.Average();
        // Divides by Count, giving the population standard deviation.
        return (mean, Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / values.Count));
    }

    public string Describe()
    {
        var builder = new StringBuilder();
        // The invariant culture keeps the decimal point fixed regardless of the machine's locale.
        builder.AppendLine(CultureInfo.InvariantCulture, $"# presents={Presents} backwards={Backwards} bursts={Bursts} holds={Holds} relative jumps={RelativeJumps} multi-frame passes={MultiFramePasses} animation acceleration={AnimationAcceleration}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"# leader advance per present: mean={LeaderAdvance.Mean:F2} sd={LeaderAdvance.SD:F2} px; scroll advance: mean={ScrollAdvance.Mean:F2} sd={ScrollAdvance.SD:F2} px");
        return builder.ToString();
    }
}
