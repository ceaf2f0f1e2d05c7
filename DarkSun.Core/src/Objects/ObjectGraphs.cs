using DarkSun.Core.Scripting;
using DarkSun.Core.World;

namespace DarkSun.Core.Objects;

/// <summary>
/// Walks, frees and releases an object graph: every object an object holds is gathered into a buffer of
/// <see cref="Entries"/> ten-byte nodes, and each gathered record is then handed back to its pool.
/// </summary>
/// <param name="store">The object table being walked and freed.</param>
/// <param name="freeLists">The free lists a released handle goes back onto and a relinked successor's handle comes from.</param>
/// <param name="pools">The record pools a removed item, combatant or character is set back into.</param>
public sealed class ObjectGraphs(ObjectStore store, CatalogFreeLists freeLists, RecordPools pools)
{
    /// <summary>Nodes one walk can hold.</summary>
    public const int Entries = 80;

    /// <summary>Bytes a collected graph is walked out of and released back through.</summary>
    public const int BufferSize = 800;

    /// <summary>Longest graph a walk gathers.</summary>
    private const int LongestGraph = 79;

    /// <summary>Field type a released record's successor is given a fresh reserved handle through.</summary>
    private const byte HandleType = 21;

    /// <summary>Highest kind byte a graph is walked through.</summary>
    private const byte FirstWorkingKind = 5;

    /// <summary>Handle of no object.</summary>
    private const int NoObjectHandle = 9999;

    /// <summary>Scratch handle records are looked at through.</summary>
    private const int ReservedListHandle = 520;

    /// <summary>
    /// Gathers an object and every object it holds into <paramref name="graph"/>, reading the seed storage through
    /// <see cref="ObjectStore"/>.
    /// </summary>
    /// <param name="handle">Handle of the object the walk starts at.</param>
    /// <param name="graph">One <see cref="BufferSize"/>-byte buffer.</param>
    /// <returns>Number of entries written.</returns>
    public int Collect(int handle, Span<byte> graph)
    {
        // The start handle is both the object read and the field it was reached through; lastType
        // zero marks the root so its node gets operation 1.
        int offset = 0, parent = 0, lastType = 0, now = handle, here = handle;
        var pending = new ObjectGraph.Stack(store);
        // The ushort cast makes a negative handle stop the walk like 9999. Stopping at 79 nodes
        // leaves node 79 of the 80 free for the terminator.
        while ((ushort)now < NoObjectHandle && offset < LongestGraph)
        {
            byte type = (byte)store.Entry(now).Kind;
            // Meeting kind zero or a kind above 5 abandons the whole graph: node 0 keeps the
            // offending handle and the count drops to zero.
            if (type == 0 || type > FirstWorkingKind)
            {
                var first = Node(graph, 0);
                first.Property = (short)now;
                offset = 0;
                break;
            }
            // Operation codes, tested in this order: 1 root, 4 reached through a next-item field
            // (type 22), 3 reached as the scratch handle, 2 an ordinary child read through its
            // parent's field.
            int operation = lastType == 0 ? 1
                : TypeOf(here) == 22 ? 4
                : now == ReservedListHandle ? 3
                : 2;
            var link = Node(graph, offset);
            link.Operation = (byte)operation;
            // A scratch-handle node keeps the earlier kind, which is the kind a later next-item
            // record is looked at through.
            if (operation != 3) lastType = type;
            link.Kind = type;
            link.Index = (short)store.Entry(now).Index;
            // Parent is a signed byte, and with at most 80 nodes every node number fits.
            link.Parent = (sbyte)parent;
            link.Property = (short)here;
            link.PayloadSize = (ushort)store.Layout.Stride((ObjectKind)type);
            // Children are pushed tagged with this node's number, which comes back as the parent
            // of each popped entry.
            ObjectGraph.PushChildren(store, now, 0, pending, offset);
            do
            {
                // Popping goes on past handles the walk does not follow, until one is followed or
                // the stack yields 9999.
                now = pending.Pop(out int field, out parent);
                here = field;
                // An empty stack yields 9999, which ends the walk even when slot 0 last held a
                // next-item link (the last item of a chain).
                if (TypeOf(field) == 22 && now != NoObjectHandle)
                {
                    // A pushed next-item link waits as the handle itself and is looked at through the scratch handle.
                    // The scratch handle is rewritten on every next-item pop, so it only describes
                    // the latest one.
                    store.SetEntry(ReservedListHandle, (ObjectKind)(byte)lastType, now);
                    now = ReservedListHandle;
                }
            } while (now != NoObjectHandle && !Followed(now));
            offset++;
            if (now == NoObjectHandle) break;
        }

        // A walk cut off at the length limit with a kind above 5 waiting is also discarded.
        if ((ushort)now < NoObjectHandle && (byte)store.Entry(now).Kind > FirstWorkingKind) offset = 0;

        // Operation 255 ends the graph. Node 0's Parent slot is reused for the node count, which
        // ResolveHandles and Release read back as their bound.
        var end = Node(graph, offset);
        end.Operation = 255;
        var root = Node(graph, 0);
        root.Parent = (sbyte)offset;
        return offset;
    }

    /// <summary>
    /// Frees an object: gathers its graph into a local buffer and releases it straight away. Kind zero and an absent
    /// handle do nothing.
    /// </summary>
    /// <param name="handle">Handle of the object to free.</param>
    public void Free(int handle)
    {
        // The ushort cast rejects negative handles as well.
        if ((ushort)handle >= NoObjectHandle || store.Entry(handle).Kind == 0) return;
        // 800 bytes are 80 ten-byte nodes.
        Span<byte> graph = stackalloc byte[BufferSize];
        Collect(handle, graph);
        Release(graph, 0);
    }

    /// <summary>Releases every record a gathered <paramref name="graph"/> touches, after its <see cref="ResolveHandles"/> pass.</summary>
    /// <param name="graph">The gathered graph.</param>
    /// <param name="start">Node the release starts at.</param>
    public void Release(Span<byte> graph, int start)
    {
        var handles = new short[Entries];
        var root = Node(graph, 0);
        ResolveHandles(graph, root.Parent, (ushort)root.Property, handles);
        Release(graph, start, handles);
    }

    /// <summary>
    /// Reads the object each collected child entry still holds through its parent's field; every other entry gets the
    /// scratch handle.
    /// </summary>
    /// <param name="graph">The collected graph.</param>
    /// <param name="count">Entries the collect wrote.</param>
    /// <param name="root">Handle the walk started at.</param>
    /// <param name="handles">Buffer of <see cref="Entries"/> entries.</param>
    public void ResolveHandles(Span<byte> graph, int count, int root, Span<short> handles)
    {
        for (int entry = 0; entry < count; entry++)
        {
            var node = Node(graph, entry);
            // Only ordinary children are read back through their parent's field; the root,
            // next-item and scratch nodes get 520.
            if (node.Operation != 2)
            {
                handles[entry] = ReservedListHandle;
                continue;
            }
            var parent = Node(graph, node.Parent);
            // The parent record is looked at through the scratch handle so ReadField can address
            // it by handle.
            store.SetEntry(ReservedListHandle, (ObjectKind)parent.KindByte, parent.Index);
            handles[entry] = (short)store.ReadField(ReservedListHandle, node.Property);
        }
        // Node 0 is set last, so the root always gets its own handle, including when the count is
        // zero.
        handles[0] = (short)root;
    }

    /// <summary>
    /// Releases the record <paramref name="entry"/> points at and every child entry that points at it, carrying each
    /// removed item's own parent and field onto its successor's node.
    /// </summary>
    /// <param name="graph">The collected graph.</param>
    /// <param name="entry">Node the release starts at.</param>
    /// <param name="handles">The buffer <see cref="ResolveHandles(Span{byte}, int, int, Span{short})"/> filled.</param>
    public void Release(Span<byte> graph, int entry, Span<short> handles)
    {
        var node = Node(graph, entry);
        switch (node.Kind)
        {
            case 1: pools.ReleaseItem(node.Index); break;
            case 2: pools.ReleaseCombat(node.Index); break;
            case 4: pools.ReleaseCharacter(node.Index); break;
            default: return;               // Kind 3 and every other kind release nothing.
        }
        short written = handles[entry];
        // Only handles below 524 go back onto a free list.
        if (written < 524) freeLists.Free(written);

        // The parent entry and the field this entry was read through, cleared in the parent's record.
        int reverse = -1, property = 0;
        // The root has no parent field to clear.
        if (entry != 0)
        {
            property = node.Property;
            reverse = node.Parent;
            // A parent already released holds 9999 and is not written. Reverse then becomes -1,
            // which also blocks relinking below.
            if (handles[reverse] != NoObjectHandle)
            {
                var backLink = Node(graph, reverse);
                store.SetEntry(ReservedListHandle, (ObjectKind)backLink.KindByte, backLink.Index);
                // This write leaves the parent loaded in the scratch handle, which the kind test
                // and Relink below depend on.
                store.WriteField(ReservedListHandle, property, NoObjectHandle);
            }
            else reverse = -1;
        }
        // Marking the entry released keeps it from being released twice and stops its children
        // writing into it.
        handles[entry] = NoObjectHandle;

        sbyte topEntry = Node(graph, 0).Parent;
        for (int child = entry + 1; child < topEntry; child++)
        {
            var pending = Node(graph, child);
            // Only live next-item children move up to the released record's parent and field, so a
            // chain of items stays attached after its head is removed.
            if (pending.Parent != entry || TypeOf(pending.Property) != 22 || handles[child] == NoObjectHandle
                || reverse < 0 || handles[reverse] == NoObjectHandle || store.Entry(ReservedListHandle).Kind == 0) continue;
            Relink(pending, child, property, handles);
            // Reparented, the successor no longer counts as this entry's child, so the loop below
            // does not release it.
            pending.Parent = (sbyte)reverse;
            pending.Property = (short)property;
        }
        // Children are released only after relinking, so a relinked successor survives.
        for (int child = entry + 1; child < topEntry; child++)
            if (Node(graph, child).Parent == entry && handles[child] != NoObjectHandle) Release(graph, child, handles);
    }

    /// <summary>
    /// Points the parent's <paramref name="property"/> at the removed record's successor: a fresh reserved handle for
    /// a handle field, the record index for a next-item field.
    /// </summary>
    /// <param name="child">Node of the successor entry.</param>
    /// <param name="entry">Index of the successor entry among the <paramref name="handles"/>.</param>
    /// <param name="property">Parent field the successor is written into.</param>
    /// <param name="handles">Handle per node the release fills in.</param>
    private void Relink(RdffHeader child, int entry, int property, Span<short> handles)
    {
        switch (TypeOf(property))
        {
            case HandleType:
                // A handle field needs a new catalog handle for the successor, while a next-item
                // field stores the record index directly.
                int handle = freeLists.Pop(CatalogList.Reserved);
                if (handle == NoObjectHandle)
                    throw new ScriptFatalException("No reserved handle is free to relink a released record's successor; the original loops forever.");
                store.SetEntry(handle, (ObjectKind)child.KindByte, child.Index);
                store.WriteField(ReservedListHandle, property, handle);
                // The new handle replaces the scratch handle for this node, so releasing the
                // successor later frees it.
                handles[entry] = (short)handle;
                break;
            case 22:
                store.WriteField(ReservedListHandle, property, child.Index);
                break;
            default:
                throw new ScriptFatalException($"Property {property} cannot take a released record's successor; the original loops forever.");
        }
    }

    /// <summary>Whether the walk goes on through a handle: one holding a record of kind 1, 2 or a character.</summary>
    /// <param name="handle">Current handle.</param>
    /// <returns>Whether the handle is followed on.</returns>
    private bool Followed(int handle)
    {
        var (kind, index) = store.Entry(handle);
        // The short cast turns away indices with the top bit set as well as 9999.
        return index != NoObjectHandle && (short)index >= 0
            && ((byte)kind is 1 or 2 || kind == ObjectKind.Character);
    }

    /// <summary>Property type of a field, zero when it is out of range.</summary>
    /// <param name="field">Property number.</param>
    /// <returns>Type number.</returns>
    private byte TypeOf(int field) => (uint)field < ObjectLayout.FieldCount ? store.Layout.Type(field) : (byte)0;

    /// <summary>The ten-byte node <paramref name="entry"/> of a graph buffer.</summary>
    /// <param name="graph">The graph buffer.</param>
    /// <param name="entry">Node number.</param>
    /// <returns>The node's header.</returns>
    internal static RdffHeader Node(Span<byte> graph, int entry) => new RdffHeader(graph.Slice(entry * 10, 10));
}
