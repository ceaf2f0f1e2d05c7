using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Time;

namespace DarkSun.Core.World.Resting;

/// <summary>
/// A trap host whose every call does nothing.
/// </summary>
public sealed class NullTrapHost : ITrapHost
{
    /// <summary>
    /// The class holds no state, so this one shared instance serves every caller.
    /// </summary>
    public static NullTrapHost Instance { get; } = new();
    public void WaitAnimation(int actor, int cycles) { }
}
