using DarkSun.Core.World;

namespace DarkSun.Tests.CoreWorld;

public class TimedEffectTests
{
    private const short Actor = 60;
    private const sbyte Invisible = 23;
    private const int QueuedEffect = 5;

    [Fact]
    public void AnEffectExpiresOnceItsMinutesHavePassed()
    {
        var world = WorldTestKit.NewWorld();
        world.Effects.Insert(Actor, 0, 0, Invisible, 90, 0);

        world.PassTime(1);
        world.Time.Dispatch();
        Assert.True(world.ConditionsOf(Actor).Has(Invisible));

        world.PassTime(1);
        world.Time.Dispatch();
        Assert.False(world.ConditionsOf(Actor).Has(Invisible));
        Assert.Equal(0, world.Effects.Table.Count);
    }

    [Fact]
    public void AQueuedEffectEventDispatchesThroughTheWorldsTimeHost()
    {
        var world = WorldTestKit.NewWorld();
        world.Time.Queue.Insert(1, 0, QueuedEffect, [(byte)Actor, 0]);

        world.Time.Dispatch();

        Assert.Equal(0, world.Time.Queue.Count(1));
    }
}
