using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// The engine objects a headless script's service requests drive: the music
/// state, the input controller, the animation controller, the portal controller
/// and the view controller, all reaching the host through one shared slot.
/// </summary>
public sealed class EngineServices
{
    private readonly HostSlot _slot;

    /// <summary>The host the hooks behind the requests reach.</summary>
    public IRequestHost Host
    {
        get => _slot.Target;
        // Null falls back to the null host, so the slot never holds null.
        set => _slot.Target = value ?? NullRequestHost.Instance;
    }

    /// <summary>The music the engine is playing or queued to play.</summary>
    public MusicState Music { get; }

    /// <summary>The input controller.</summary>
    public InputControl Input { get; }

    /// <summary>The entity animation controller.</summary>
    public ActorAnimations Animations { get; }

    /// <summary>The portal controller.</summary>
    public Portals Portals { get; }

    /// <summary>The view controller.</summary>
    public Viewport View { get; }

    /// <param name="objects">The object table the portals use.</param>
    /// <param name="actors">The entity table the controllers resolve to.</param>
    /// <param name="host">The host, or none until one attaches.</param>
    public EngineServices(ObjectStore objects, ActorTable actors, IRequestHost? host = null)
    {
        // The controllers hold the slot, not the host, so setting Host later reaches all of them
        // without rebuilding.
        _slot = new HostSlot { Target = host ?? NullRequestHost.Instance };
        Music = new MusicState();
        Input = new InputControl(_slot);
        Animations = new ActorAnimations(actors, _slot);
        // Portals takes the animation controller, so Animations is built first.
        Portals = new Portals(objects, actors, Animations, _slot);
        View = new Viewport(actors, _slot);
    }
}
