using DarkSun.Core.World.Time;

namespace DarkSun.Core.World;

/// <summary>
/// The time host the delayed-effect handlers run under: the queued effect
/// event makes contact, the visual one shows the effect, the fade one runs
/// its own fade when given, and the rest goes to the inner host.
/// </summary>
public sealed class QueuedEffectTimeHost : ITimeHost
{
    private QueuedEffectVisuals _visuals;
    private ITimeHost _inner;
    private ActorFadeEvent _fade;

    public QueuedEffectTimeHost(QueuedEffectVisuals visuals, ITimeHost inner, ActorFadeEvent fade = null)
    {
        _visuals = visuals;
        _inner = inner;
        _fade = fade;
    }

    public void BeginDispatch() => _inner.BeginDispatch();
    public void EndDispatch() => _inner.EndDispatch();

    public void ActorFade(short owner, int flag)
    {
        // Without its own fade, the inner host fades.
        if (_fade == null)
        {
            _inner.ActorFade(owner, flag);
            return;
        }
        _fade.Run(owner, flag);
    }

    /// <summary>
    /// Contact always passes 0 as its second argument.
    /// </summary>
    public void QueuedEffectEvent(short owner) => _visuals.Contact(owner, 0);

    public void QueuedEffectVisual(short owner, byte kind, int flag)
        => _visuals.Show(owner, (sbyte)kind, 6, 4, 2, flag);

    private const byte ReleaseLevel = 6;
    private const byte ReleaseAllegiance = 4;
}
