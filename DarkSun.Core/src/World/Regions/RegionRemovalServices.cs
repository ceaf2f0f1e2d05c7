/*
 * Adapts the removal utility's services to a running region. Screen calls pass straight to the
 * given screen port, or to the null port when none is given. Cancelling events, clearing power
 * flags and reading effect flags go through the world's state.
 */
namespace DarkSun.Core.World.Regions;

/// <summary>The removal utility's services on a region run: the event queue, the power
/// flags, and the screen port for repainting.</summary>
public sealed class RegionRemovalServices : IRemovalServices
{
    readonly GameWorld world;
    readonly IRemovalServices screen;

    public RegionRemovalServices(GameWorld world, IRemovalServices? screen = null)
    {
        this.world = world;
        this.screen = screen ?? NullRemovalServices.Instance;
    }

    public void FlushBackBuffer() => screen.FlushBackBuffer();
    public void Repaint(int viewX, int viewY, int mode, int left, int top, int right, int bottom)
        => screen.Repaint(viewX, viewY, mode, left, top, right, bottom);

    public void CancelTimedEvents(int owner)
        => world.Time.Queue.Cancel((short)owner, 255, default, false, 1);

    public void ClearPartyMark(int source, int parameter)
    {
        var flags = world.CombatState.PowerFlags;
        // Power flags hold 34 entries per source, so source 2 with parameter 5 gives index 73. An
        // index outside the array is ignored, and only bit 1 (0x02) is cleared.
        int index = source * 34 + parameter;
        if ((uint)index < flags.Length) flags[index] &= 0xFD;
    }

    public byte EffectTypeFlags(int type)
    {
        var tables = world.Powers.GateTables;
        // Without gate tables, every type reports no flags (0).
        return tables?.VisualByte(type, 2) ?? 0;
    }
}
