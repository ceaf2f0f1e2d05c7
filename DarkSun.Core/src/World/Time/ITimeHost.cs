namespace DarkSun.Core.World.Time;

/// <summary>The host the timed dispatch reports to.</summary>
public interface ITimeHost
{
    void BeginDispatch();
    void EndDispatch();
    /// <summary>
    /// owner is a short here, while other hosts take int actors.
    /// </summary>
    void ActorFade(short owner, int flag);
    void QueuedEffectEvent(short owner);
    void QueuedEffectVisual(short owner, byte kind, int flag);
}
