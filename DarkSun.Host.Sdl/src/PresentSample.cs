namespace DarkSun.Host.Sdl;

/// <summary>Everything observable about one presented frame.</summary>
internal readonly record struct PresentSample(
    double Ms, int Ticks, int Frames, double Alpha,
    double ViewX, double ViewY, double GameViewX, double GameViewY,
    double LeaderX, double LeaderY, double GameLeaderX, double GameLeaderY,
    int AnimationChanges, int LeaderFrame);
