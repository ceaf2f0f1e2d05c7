/*
 * A no-op ITimeHost: the dispatch bracket calls return at once, and each of the three event
 * handlers throws ScriptUnsupportedException, so a queued event that reaches this host fails
 * instead of being silently skipped.
 */
namespace DarkSun.Core.World.Time;

/// <summary>Fails every externalized handler closed until software port.</summary>
public sealed class NullTimeHost : ITimeHost
{
    public void BeginDispatch()
    {
    }

    public void EndDispatch()
    {
    }

    public void ActorFade(short owner, int flag) =>
        throw new DarkSun.Core.Scripting.ScriptUnsupportedException(
            "The actor fade event (sub_32B8C) is not ported.");

    public void QueuedEffectEvent(short owner) =>
        throw new DarkSun.Core.Scripting.ScriptUnsupportedException(
            "The queued effect event (sub_7E49E) is not ported.");

    public void QueuedEffectVisual(short owner, byte kind, int flag) =>
        throw new DarkSun.Core.Scripting.ScriptUnsupportedException(
            "The queued effect visual (sub_7E7CD) is not ported.");

    /// <summary>
    /// One shared instance, which GameTime.Host uses as its default until another host is assigned.
    /// </summary>
    public static NullTimeHost Instance { get; } = new();
}
