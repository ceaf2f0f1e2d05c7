using System.Buffers.Binary;
using DarkSun.Core.Scripting;
using DarkSun.Core.Text;
using DarkSun.Core.World;

namespace DarkSun.Core.Objects;

/// <summary>
/// TInstantiateRdffResourceIntoPool: builds a resource's object graph into the
/// pools. Results: done 0, unreadable file -1, failure -2.
/// </summary>
public sealed class RdffInstantiator(
    ObjectStore store,
    CatalogFreeLists freeLists,
    RecordPools pools,
    ObjectGraphs graphs,
    ItemSlots itemSlots,
    IResourceSource resources,
    IReclaimer reclaimer,
    PathTable paths)
{
    public const int Done = 0;
    public const int Unreadable = -1;
    public const int Failed = -2;

    private const int MapCapacity = 80;
    private const int ReclaimLevels = 8;

    /// <summary>The root handle the load passes as each record's owner.</summary>
    public int Root { get; internal set; } = ObjectStore.NoObject;

    /// <summary>
    /// Reads a resource and constructs its object graph, in CRDFFResource::Instantiate's
    /// operation order: every record's catalog entry and payload are written before any
    /// field target is resolved, so a later operation can link an earlier object — the
    /// links only ever point backward. A graph the 80-entry map cannot hold fails with -2.
    /// </summary>
    public int Instantiate(int handle, int resource, int priority)
    {
        // The handle is a 16-bit value.
        handle = (ushort)handle;
        // The priority is the reclamation budget for this whole resource.
        pools.ReclaimBudget = (short)priority;
        // For a resource of 0 or less, the handle check and the read are skipped, but Finish still
        // runs.
        var status = Done;
        byte[]? buffer = null;
        if (resource <= 0)
        {
            status = Failed;
        }
        else
        {
            // The handle has already been masked to 16 bits, so -1 arrives as 65535 and faults
            // here.
            if (handle >= ObjectStore.NoObject)
                throw new ScriptFatalException(OriginalText.Get(OriginalMessage.BadControl));
            buffer = resources.Read(ResourceKind.Records, resource);
            if (buffer is null) status = Unreadable;
            else
            {
                Root = handle;
                status = Build(handle, buffer);
            }
        }

        // Finish runs for every outcome, including failures, and Root goes back to NoObject only
        // after it.
        status = Finish(handle, status);
        Root = ObjectStore.NoObject;
        return status;
    }

    private int Build(int handle, byte[] buffer)
    {
        // A resource that fills the map fails the load.
        var map = new MapEntry[MapCapacity];
        var count = 0;
        var at = 0;
        do
        {
            var header = Header(buffer, at);
            // A record is a 10-byte header followed by its payload. The first header is read
            // unconditionally, so a stream must hold at least one record before the 0xFF
            // terminator.
            at += 10;
            // An unknown operation constructs nothing.
            var ok = true;
            switch (header.Operation)
            {
                case 1: ok = BuildRoot(buffer, header, at, handle, map, ref count); break;
                case 2: ok = BuildChild(buffer, header, at, handle, map, ref count); break;
                case 3: ok = BuildReference(buffer, header, at, handle, map, ref count); break;
                case 4: ok = BuildChain(buffer, header, at, handle, map, ref count); break;
            }
            // The limit is checked after each append, so a graph can hold at most 79 records; the
            // 80th fails the load.
            if (!ok || count >= MapCapacity)
            {
                // A failed load frees the partial graph.
                if (store.Entry(handle).Kind != ObjectKind.None) graphs.Free(handle);
                return Failed;
            }
            at += header.PayloadSize;
            if (at >= buffer.Length)
                throw new ScriptFatalException("An RDFF resource ends without its terminating record.");
        } while (buffer[at] != RdffHeader.EndOperation);
        // On success, handles 0 to 47 get their path direction set to 255.
        if (handle is >= 0 and < 48) paths.SetDirection(handle, 255);
        return Done;
    }

    private bool BuildRoot(byte[] buffer, RdffHeader header, int source, int handle, MapEntry[] map, ref int count)
    {
        // The object has to stand at the handle before its payload is read.
        store.SetEntry(handle, (ObjectKind)header.KindByte, store.Entry(handle).Index);
        // A root record is copied with its own handle as both the object and the root.
        if (!pools.Copy(Payload(buffer, source), header, handle, handle)) return false;
        Append(map, ref count, handle);
        return true;
    }

    private bool BuildChild(byte[] buffer, RdffHeader header, int source, int root, MapEntry[] map, ref int count)
    {
        var handle = AllocateHandle(header);
        // The child is put in the map before its parent's field is written, so the link always
        // points to an object that already exists.
        if (handle == ObjectStore.NoObject || !pools.Copy(Payload(buffer, source), header, handle, root)) return false;
        Append(map, ref count, handle);
        store.WriteField(Parent(header, map), header.Property, handle);
        return true;
    }

    private bool BuildReference(byte[] buffer, RdffHeader header, int source, int root, MapEntry[] map, ref int count)
    {
        // The 520 writes are the original's own bookkeeping: case 3 maps record 520, then
        // SetField assigns the operation's kind and index for a declared reference.
        store.SetEntry(ObjectStore.ReferenceHandle, (ObjectKind)header.KindByte, store.Entry(ObjectStore.ReferenceHandle).Index);
        if (header.Kind == 4)
        {
            // Kind 4 is constructed complete at handle 520; other kinds bind the index only.
            if (!pools.Copy(Payload(buffer, source), header, ObjectStore.ReferenceHandle, root)) return false;
        }
        else store.SetIndex(ObjectStore.ReferenceHandle, header.Index);
        Append(map, ref count, ObjectStore.ReferenceHandle);
        // The parent's field receives the record index, not handle 520.
        store.WriteField(Parent(header, map), header.Property, header.Index);
        return true;
    }

    private bool BuildChain(byte[] buffer, RdffHeader header, int source, int root, MapEntry[] map, ref int count)
    {
        store.SetEntry(ObjectStore.ReferenceHandle, (ObjectKind)header.KindByte, store.Entry(ObjectStore.ReferenceHandle).Index);
        if (!pools.Copy(Payload(buffer, source), header, ObjectStore.ReferenceHandle, root)) return false;
        Append(map, ref count, ObjectStore.ReferenceHandle);
        // This splices the new record into the parent's next-item chain: from → header.Index → the
        // old next. With a chain 5→9, adding 12 gives 5→12→9. The old next must be read before it
        // is overwritten.
        var from = store.Entry(Parent(header, map)).Index;
        var next = pools.ItemNext(from);
        pools.SetItemNext(from, header.Index);
        pools.SetItemNext(header.Index, next);
        return true;
    }

    private int AllocateHandle(RdffHeader header)
    {
        // Each failed allocation drops objects at the next reclamation level and retries.
        var handle = ObjectStore.NoObject;
        // At most eight tries are made. A failure on the last try still drops level 7 before 9999
        // is returned.
        for (var level = 0; level < ReclaimLevels && handle == ObjectStore.NoObject; level++)
        {
            handle = freeLists.Allocate(header.Kind, header.Index);
            if (handle == ObjectStore.NoObject) reclaimer.DropObjects(level, 0);
        }
        return handle;
    }

    private int Parent(RdffHeader header, MapEntry[] map)
    {
        // Handle 520 is shared by every reference record, so its catalog entry is set back from
        // the map before it is used as a parent.
        var (handle, _, _) = map[header.Parent];
        // The reference target is live only inside its own record's construction.
        if (handle == ObjectStore.ReferenceHandle)
            store.SetEntry(handle, (ObjectKind)(byte)map[header.Parent].Kind, map[header.Parent].Index);
        return handle;
    }

    private void Append(MapEntry[] map, ref int count, int handle)
    {
        // The catalog state right after construction is what Parent later restores for handle 520.
        var (kind, index) = store.Entry(handle);
        map[count++] = new MapEntry(handle, (byte)kind, index);
    }

    private readonly record struct MapEntry(int Handle, ushort Kind, int Index);

    private int Finish(int handle, int result)
    {
        // A combatant without a character fails the load; one outside the party
        // starts its hit points.
        if (handle < store.Count && store.Entry(handle).Kind == ObjectKind.Combatant)
        {
            var character = pools.CharacterOf(store.Entry(handle).Index);
            if (character is { } c)
            {
                // Handles 0 to 3 are the party, and their hit points are kept.
                if ((short)handle >= PartyRoster.Size) pools.StartHitPoints(store.Entry(handle).Index, c);
            }
            else
            {
                result = Unreadable;
                graphs.Free(handle);
            }
        }

        // A successful load repairs its item slots.
        if (result == Done && handle < ObjectStore.NoObject) itemSlots.Repair(handle);
        return result;
    }

    private static RdffHeader Header(byte[] buffer, int at)
    {
        if (at + RdffHeader.Size > buffer.Length)
            throw new ScriptFatalException("An RDFF resource ends inside a record header.");
        return new RdffHeader(buffer.AsSpan(at, RdffHeader.Size));
    }

    /// <summary>
    /// A payload that starts past the buffer's end becomes an empty span instead of faulting.
    /// </summary>
    private static ReadOnlySpan<byte> Payload(byte[] buffer, int at) => buffer.AsSpan(Math.Min(at, buffer.Length));

}
