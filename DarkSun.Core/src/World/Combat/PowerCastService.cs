using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// Drives the port's power engine from a targeting session. Game.C builds a CastPowerRequest of
/// words and calls one entry point (Game.C:5022-5049); the port carries the same shape through
/// <see cref="CastRequest"/> and nothing about what a cast does is invented here.
/// </summary>
public sealed class PowerCastService(GameWorld world) : ICastService
{
    public bool Cast(Targeting.TargetingSession descriptor)
    {
        // The repeat counter travels by reference inside the request, so whatever the engine
        // leaves in it is copied back to the session.
        var scratch = new RepeatCounter { Value = (sbyte)descriptor.Scratch };
        var engine = world.Powers;
        var request = new CastRequest(
            descriptor.Caster,
            descriptor.Target,
            descriptor.Power,
            descriptor.Level,
            descriptor.X,
            descriptor.Y,
            descriptor.SecondX,
            descriptor.SecondY,
            scratch,
            descriptor.Aux2,
            1);
        var result = engine.Cast(request);
        descriptor.Scratch = (byte)scratch.Value;
        // Any nonzero engine result counts as success, which makes Targeting reopen the cursor
        // instead of cancelling.
        return result != 0;
    }
}
