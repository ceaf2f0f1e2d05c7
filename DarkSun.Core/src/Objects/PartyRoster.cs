using System.Buffers.Binary;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.Objects;

/// <summary>
/// The party side of SetObjectField's object fields: who is in the party, how
/// many, and which combatant occupies which slot.
/// </summary>
public sealed class PartyRoster
{
    /// <summary>A party has four members.</summary>
    public const int Size = 4;

    /// <summary>The first handle that is not one of the four (a combatant handle below it is an NSC).</summary>
    public const int FirstNonPartyHandle = Size;

    /// <summary>The first actor handle index: handles 0-4 are the party and yourself.</summary>
    public const int FirstOtherHandle = 5;

    /// <summary>The guest's handle before any other is assigned.</summary>
    public const int InitialGuestHandle = 523;

    /// <summary>The external id's byte offset in a combatant record.</summary>
    private const int ExternalIdOffset = 6;

    /// <summary>The guest's handle, 523 until set.</summary>
    public int GuestHandle { get; set; } = FirstOtherHandle + 518;

    /// <summary>Whether a guest has joined the party.</summary>
    public bool GuestJoined { get; set; }

    /// <summary>
    /// GET_OBJECT_PARTY_SLOT's scan: the first member after the given party slot
    /// whose external id is negative, or 9999. A dead member keeps their row and
    /// handle, so the scan reads the row.
    /// </summary>
    public int Next(ObjectStore store, int after)
    {
        ArgumentNullException.ThrowIfNull(store);
        // 9999 means "from the start".
        var start = (short)after == ObjectStore.NoObject ? 0 : (short)after + 1;
        var found = ObjectStore.NoObject;
        // Slots are record rows 0..3 of the combatant pool, read directly rather than through the
        // catalog. The result is a slot number, not a handle.
        for (var member = start; member < Size && found == ObjectStore.NoObject; member++)
            if (ExternalId(store, member) < 0)
                found = member;
        // When no later member row qualifies, a joined guest is the next slot.
        if (found == ObjectStore.NoObject && start <= Size && GuestJoined && store.Entry(GuestHandle).Kind != ObjectKind.None)
            found = GuestHandle;
        return found;
    }

    private static int ExternalId(ObjectStore store, int member)
    {
        var pool = store.Pool(ObjectKind.Combatant) ??
            throw new ScriptUnsupportedException("The Combatant pool is not loaded.");
        // Member n's external id is at n × stride + 6 in the combatant pool.
        var at = (member * store.Layout.Stride(ObjectKind.Combatant)) +
            ExternalIdOffset;
        return BinaryPrimitives.ReadInt16LittleEndian(pool.AsSpan(at));
    }
}
