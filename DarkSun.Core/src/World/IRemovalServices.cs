namespace DarkSun.Core.World;

/// The engines the removal cascade reaches into (36A3:86ED): the several
/// visibility representations, the moving-object list, the timed event
/// queues, the reference engine, and the scripting entry for the shared
/// handlers.
public interface IRemovalServices
{
    /// The back buffer freeze the cascade wraps itself in (3A3C:C4DE).
    void FlushBackBuffer();

    /// The full background redraw plus the pictures list (3A12:3163 over
    /// the design size): the cascade's last step, and the only step when
    /// its moving list is empty.
    void Repaint(int viewX, int viewY, int mode, int left, int top, int right, int bottom);

    /// The timed-event purge (39C9:088B): the second cascade step, run once
    /// per object even in party mode, where the queue is keyed by the
    /// owner rather than the activity.
    void CancelTimedEvents(int owner);

    /// The party mark table (37F0:FFED): an effect's removal clears its
    /// source's bit through the table when the source is a member.
    void ClearPartyMark(int source, int parameter);

    /// The type flags of an effect type (18-byte records, 3C81:0000;
    /// flags at +8, bit 1 drives the handler).
    byte EffectTypeFlags(int type);
}

/// <summary>
/// Flushing, repainting and purging do nothing, so the cascade runs through without a screen or a
/// timed event queue. The party mark and effect type lookups throw ScriptUnsupportedException, so
/// removing an effect that needs them fails there.
/// </summary>
public sealed class NullRemovalServices : IRemovalServices
{
    public static NullRemovalServices Instance { get; } = new();
    public void FlushBackBuffer()
    {
    }
    public void Repaint(int viewX, int viewY, int mode, int left, int top, int right, int bottom)
    {
    }
    public void CancelTimedEvents(int owner)
    {
    }
    public void ClearPartyMark(int source, int parameter) => throw new DarkSun.Core.Scripting.ScriptUnsupportedException("The party mark table of the effects (37F0:FFED) is not ported.");
    public byte EffectTypeFlags(int type) => throw new DarkSun.Core.Scripting.ScriptUnsupportedException("The effect type table (3C81:0000, 18-byte records) is not ported.");
}
