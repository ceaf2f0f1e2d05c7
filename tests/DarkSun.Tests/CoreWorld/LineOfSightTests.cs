using DarkSun.Core.World;

namespace DarkSun.Tests.CoreWorld;

public class LineOfSightTests
{
    private const int SetBlocksSight = 12;

    [Fact]
    public void OnlyASightBlockingCellBetweenTheTilesObstructs()
    {
        var world = WorldTestKit.NewWorld();
        world.Map = new RegionGrid(new byte[128 * 98]);
        world.Request(SetBlocksSight, 0, 5, 3);

        Assert.True(world.Obstructed(2, 2, 8, 4));
        Assert.False(world.Obstructed(2, 6, 8, 8));
        // The end tiles themselves do not block.
        Assert.False(world.Obstructed(5, 3, 9, 3));
        Assert.False(world.Obstructed(1, 3, 5, 3));
    }

    [Fact]
    public void LinePointsStepAlongTheLongerAxisAndRefuseWhatDoesNotFit()
    {
        var lines = new LinePoints();
        var buffer = new ushort[12];

        lines.SetBuffer(buffer, 24);
        lines.Generate(0, 0, 5, -3);
        Assert.Equal(new short[] { 1, -1, 2, -1, 3, -2, 4, -2, 5, -3 }, buffer.Take(10).Select(w => (short)w));
        Assert.Equal(LinePoints.Refused, buffer[10]);

        lines.SetBuffer(buffer, 16);
        lines.Generate(0, 0, 5, -3);
        Assert.Equal(LinePoints.Refused, buffer[0]);
    }
}
