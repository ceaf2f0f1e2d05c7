using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// The engines of the game below the record layer (39C9:0000), owned by the
/// engine. Effects reaches for them through this seam; the seam is wired
/// once the actual implementation is available.
public interface IEffectServices
{
    /// The game clock (3ACB:063C).
    int Clock { get; }

    /// The game clock's pace (3ACB:062A).
    sbyte ClockDivisor { get; }

    void ScheduleExpiry(int due, short owner, byte serial);

    void CancelExpiry(short owner, byte serial);

    /// The grant acceptance test (39C9:323E), whose fourth script answers
    /// with TC2:1695, driven through the scripting entry.
    bool Accepts(short actor, short source, sbyte kind);

    /// An eligible node's actions, before it leaves (39C9:1AFE).
    void BeforeRemove(short actor, short kind);

    /// The attribute recalculation (39C9:0B35).
    void Recalculate(short actor);

    void RewriteTimedOwners(short oldHandle, short newHandle);
}

/// <summary>
/// Every member but RewriteTimedOwners throws ScriptUnsupportedException, so an effect that reads
/// the clock, schedules, tests or recalculates fails at that call.
/// </summary>
public sealed class UnportedEffectServices : IEffectServices
{
    private static ScriptUnsupportedException Unported(string what)
        => new(what + " is not ported.");

    public static UnportedEffectServices Instance { get; } = new();
    public int Clock => throw Unported("The game clock");
    public sbyte ClockDivisor => throw Unported("The game clock");
    public void ScheduleExpiry(int due, short owner, byte serial) => throw Unported("The timed event queue");
    public void CancelExpiry(short owner, byte serial) => throw Unported("The timed event queue");
    public bool Accepts(short actor, short source, sbyte kind) => throw Unported("The effect rules");
    public void BeforeRemove(short actor, short kind) => throw Unported("The effect removal hook");
    public void Recalculate(short actor) => throw Unported("The attribute recalculation");
    /// <summary>
    /// Left empty rather than throwing, so moving a holder's slot can complete without the timed
    /// event queue.
    /// </summary>
    public void RewriteTimedOwners(short oldHandle, short newHandle)
    {
    }
}
