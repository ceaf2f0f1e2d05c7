using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// Commands 25/26/27 (<c>CloneTarget</c>, <c>CloneSelected</c>, <c>CloneN</c>).
///
/// <para>
/// Every clone ends at the same routine: the template is instantiated into a free
/// actor slot to read its footprint, the placement search looks for free tiles near
/// the anchor, and the clone is created there. Up to three rounds are tried, each
/// followed by a reclaim of visible objects when no clone was made.
/// </para>
/// </summary>
public sealed class ActorCloning
{
    private const int NoHandle = 9999;
    private const int Rounds = 3;

    private readonly CatalogFreeLists freeLists;
    private readonly OrderSlotResolver resolver;
    private readonly WorldRegisters registers;
    private readonly PlacementSearch search;
    private readonly IActorFactory factory;

    public ActorCloning(CatalogFreeLists freeLists, OrderSlotResolver resolver,
                        WorldRegisters registers, PlacementSearch placement, IActorFactory factory)
    {
        this.freeLists = freeLists;
        this.resolver = resolver;
        this.registers = registers;
        this.search = placement;
        this.factory = factory;
    }

    /// <summary>Command 27 (Clone: N) — clones the template <paramref name="count"/> times.</summary>
    public byte Many(int template, int count, int tileX, int tileY, int placementClass, int search)
    {
        byte made = 0;
        // The count is cut to 16 bits, so a zero or negative count makes no clones. The tally is a
        // byte.
        for (short i = 0; i < (short)count; i++)
            if (One(template, tileX, tileY, placementClass, search)) made++;
        return made;
    }

    /// <summary>Commands 25/26: one clone of the template near the given tile.</summary>
    public bool One(int template, int tileX, int tileY, int placementClass, int search)
    {
        // Every factory call below takes the template negated.
        short singular = (short)-template;
        int tileBytes = 0;
        // Only the very first search runs with revert set. After any failed draw it stays false
        // for every later draw and round.
        bool revert = true;

        for (int round = 0; round < Rounds; round++)
        {
            int element = freeLists.Pop(CatalogList.Actors);
            // With no free actor slot there is nothing to measure. The round reclaims and moves on
            // without searching.
            if (element == NoHandle)
            {
                factory.Reclaim((byte)(placementClass - 1));
                continue;
            }

            var (status, size) = factory.CheckTemplate(element, singular, (byte)placementClass);
            // Sign-extended. When a round reads no footprint, the value from an earlier round is
            // kept, or zero if there is none.
            if (size.HasValue) tileBytes = unchecked((sbyte)size.Value);
            // The slot is handed back right after the check, so the footprint check never holds a
            // slot during the search.
            resolver.Release(element);

            if (status == 0)
            {
                // Each round allows two searches. A failed search or a failed create falls through
                // to the next draw.
                for (int draw = 0; draw < 2; draw++)
                {
                    if (this.search.Find((short)tileX, (short)tileY, (byte)search, revert,
                        tileBytes, out int x, out int y))
                    {
                        short made = (short)factory.Create(singular, x, y, (byte)placementClass);
                        // A negative handle means the create failed. Only a made clone is recorded
                        // in SecondTarget.
                        if (made >= 0) { registers.SecondTarget = made; return true; }
                    }
                    revert = false;
                }
            }

            factory.Reclaim((byte)(placementClass - 1));
        }

        return false;
    }
}
