namespace DarkSun.Core.World;

/// <summary>
/// Gives a newly built actor its animation and bitmap: the template's command
/// stream, loaded into the cache and started at its first entry, and the
/// bitmap slot with the current frame's size.
/// </summary>
public sealed class ActorAnimationBinding(ActorTable actors, AnimationCache cache, ActorAnimations animations, ActorBitmaps bitmaps)
{
    public void Bind(int actor, int template)
    {
        // The animation resource shares the template's number; held negated until it loads.
        actors.SetAnimation(actor, template is > 0 and <= short.MaxValue ? (short)-template : AnimationCache.Automatic);
        animations.Materialize(actor);
        short slot = actors.Animation(actor);
        if (slot >= 0) animations.SetCommand(actor, (byte)cache.Selector(slot, 0));
        bitmaps.Prepare(actor, false, actors.Flags(actor) & ActorFlags.Alternate);
    }
}
