namespace DarkSun.Core.World.Resting;

/// <summary>The host a trap's animation waits on.</summary>
public interface ITrapHost
{
    /// <summary>
    /// The wait is given as a count of cycles, not as a time.
    /// </summary>
    void WaitAnimation(int actor, int cycles);
}
