namespace DarkSun.Core.World;

/// <summary>
/// sub_70A66 (0x70A66): re-enters the text command table and marks the
/// 320 actor slots empty (0xFF), exactly once.
/// </summary>
public sealed class WorldEngineInit(GameWorld world)
{
    private readonly GameWorld _world = world;

    /// <summary>The game timer queue rate (imperial/services.asm:789).</summary>
    public const int TimerRate = 96;

    public int Run()
    {
        ActorAnimations animations = _world.Engine.Animations;
        // Later calls return 0 and change nothing, so the clear below runs only until the flag is
        // set.
        if (animations.CommandsEnabled)
            return 0;
        animations.CommandsEnabled = true;
        _world.Resolver.Visible.ScanCursor = 0;
        animations.Cache?.Clear();
        // All 320 actor slots, 0-319, are filled with 255.
        for (int slot = 0; slot < 320; slot++)
            _world.Actors.Fill(slot, 255);
        return 1;
    }
}
