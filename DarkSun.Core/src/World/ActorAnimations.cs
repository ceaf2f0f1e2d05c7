namespace DarkSun.Core.World;

/// <summary>
/// The actors' animation controller: the 96 Hz world clock, the two gates
/// the animation pass and the cache test, the attached animation cache, and
/// the per-actor command streams. An actor whose animation word is negative
/// holds its resource number negated until <see cref="Materialize"/> loads
/// it into a cache slot; -32768 means no animation.
/// </summary>
public sealed class ActorAnimations(ActorTable actors, IRequestHost host) : IAnimationGates
{
    private const byte Running = 1;
    private const byte ToggleFlag = 0x40;
    // Animation selector offsets of a toggled actor, as ActorUse reads them.
    private const int ToggledOn = 0, ToggledOff = 34;

    /// <summary>The cache the command streams are read from; the cache attaches itself.</summary>
    public AnimationCache? Cache { get; set; }

    /// <summary>The world clock, one tick at 96 Hz.</summary>
    public uint Clock { get; set; }

    /// <summary>Whether commands run; set once by the engine's first initialisation.</summary>
    public bool CommandsEnabled { get; set; }

    /// <summary>Whether animation and bitmap resources may be loaded.</summary>
    public bool ResourcesEnabled { get; set; } = true;

    /// <summary>Loads an actor's animation into the cache when it holds a negated resource number.</summary>
    public void Materialize(int actor)
    {
        short animation = actors.Animation(actor);
        // A failed load returns the resource negated again, so the actor stays unmaterialised.
        if (animation < 0 && animation != AnimationCache.Automatic && Cache is { } cache)
            actors.SetAnimation(actor, cache.Acquire((ushort)-animation));
    }

    /// <summary>Starts an actor's command stream at the command, to step on the next tick.</summary>
    public void SetCommand(int actor, byte command)
    {
        actors.SetCommand(actor, command);
        actors.SetFlags(actor, (byte)(actors.Flags(actor) | Running));
        actors.SetAnimationState(actor, 0);
        actors.SetAnimationTick(actor, Clock);
    }

    /// <summary>
    /// Drops the cache references of every visible actor, leaving their resource numbers
    /// negated, so a suspended scene holds no animation.
    /// </summary>
    public void Release(VisibleObjects visible)
    {
        if (Cache is not { } cache) return;
        for (int i = 0; i < visible.Count; i++)
        {
            short owner = visible.Owner(i);
            if (owner < 0 || owner >= ActorTable.Capacity) continue;
            short animation = actors.Animation(owner);
            // Slot 0 is never released, as in the cache's own Release.
            if (animation <= 0) continue;
            actors.SetAnimation(owner, (short)-cache.Resource(animation));
            cache.Drop(animation);
        }
    }

    /// <summary>Loads the animations of every actor in view again.</summary>
    public void Rebuild()
    {
        for (int actor = 0; actor < ActorTable.Capacity; actor++)
            if (actors.VisibleIndex(actor) >= 0) Materialize(actor);
    }

    /// <summary>Flips an actor's toggle and starts the toggled animation, as using it does.</summary>
    public void Toggle(int actor)
    {
        Materialize(actor);
        byte flags = actors.Flags(actor);
        int offset = (flags & ToggleFlag) != 0 ? ToggledOn : ToggledOff;
        actors.SetFlags(actor, (byte)(flags ^ ToggleFlag));
        SetCommand(actor, (byte)host.AnimationSelector(actors.Animation(actor), offset));
    }
}
