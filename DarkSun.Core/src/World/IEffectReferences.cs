namespace DarkSun.Core.World;

/// The shared record referencing each other across the engines: an effect
/// node's IDTarg is the carried item slot whose IDNext points to the node
/// (39C9:0B1F), and a timed event's parameter is the node's slot
/// (3AF8:D78F). Gather, Move and Release rewrite the references themselves
/// when a holder's slot moves; this is the seam they reach for through the
/// engine.
public interface IEffectReferences
{
    /// A moved record may have been anybody's target or link: the reference
    /// engines scan the lists they own and rewrite whatever names the old
    /// slot (39C9:0FC4, 39C9:1532, 39C9:155F, 39C9:0F5F, 3AF8:D78F).
    void Rewrite(short oldHandle, short newHandle);
}

public sealed class NoEffectReferences : IEffectReferences
{
    public static NoEffectReferences Instance { get; } = new();

    /// <summary>
    /// Nothing is rewritten, so after a slot moves, effect targets and timed event parameters still
    /// name the old handle.
    /// </summary>
    public void Rewrite(short oldHandle, short newHandle)
    {
    }
}
