using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// One object on a contents list: a view of one node of a collected graph.
/// </summary>
public readonly struct ContentEntry
{
    /// <summary>Entries are slots of <see cref="ContentList.Graph"/>.</summary>
    private readonly byte[] graph;
    private readonly int slot;

    /// <summary>A view of node slot <paramref name="at"/> of <paramref name="graph"/>.</summary>
    public ContentEntry(byte[] graph, int at)
    {
        this.graph = graph;
        slot = at;
    }

    /// <summary>Node|_parent: link or content.</summary>
    public ContentRole Role => (ContentRole)ObjectGraphs.Node(graph, slot).Operation;

    /// <summary>Node|_parent: the node's parent node.</summary>
    public int Parent => ObjectGraphs.Node(graph, slot).Parent;

    /// <summary>Node|_kind.</summary>
    public ObjectKind Kind => (ObjectKind)ObjectGraphs.Node(graph, slot).KindByte;

    /// <summary>Node|_index.</summary>
    public int Index => ObjectGraphs.Node(graph, slot).Index;

    /// <summary>Node|_prop.</summary>
    public int Field => ObjectGraphs.Node(graph, slot).Property;
}

/// <summary>
/// Objects.Gather's product. Graph and Count are ObjectGraphs.Collect's
/// scratch; Root is node 0's _prop, or the gathered object when nothing was
/// collected.
/// </summary>
public sealed class ContentList
{
    public ContentList(byte[] graph, int count, int root)
    {
        Root = root;
        Graph = graph;
        Count = count;
    }

    /// <summary>The root node's _prop.</summary>
    public int Root { get; }

    /// <summary>The collected graph nodes.</summary>
    public byte[] Graph { get; }

    /// <summary>__number_of_items.</summary>
    public int Count { get; }

    /// <summary>The entries in graph order.</summary>
    public IReadOnlyList<ContentEntry> Entries
    {
        get
        {
            // This copies Count entries, and entry 0 is the root.
            return [.. from i in Enumerable.Range(0, Count) select this[i]];
        }
    }

    /// <summary>One node, the root included.</summary>
    public ContentEntry this[int index]
    {
        get
        {
            return new ContentEntry(Graph, index);
        }
    }
}

/// <summary>
/// The contents array and item-number allocation
/// (ovr110:EFF2 Attrib_AddContents_To, ovr110:E618 Attrib_PopulateSlots).
/// </summary>
public sealed class ObjectContents
{
    /// <summary>HAND_contents.graph: one root and seventy-nine links.</summary>
    public const int MaxEntries = 79;

    /// <summary>.data:2DB0: the item's _slot.</summary>
    public const int PackField = 79;

    /// <summary>.data:2DB2.</summary>
    public const int AnyPackSlot = -2;

    /// <summary>Item_Header._next_item's define.</summary>
    private const int NextItemField = 1;

    /// <summary>Item_Header._slot's define.</summary>
    private const int EquippedSlotField = 85;

    /// <summary>The handle reference type byte.</summary>
    private const byte HandleType = 21;

    private readonly ObjectStore store;
    private readonly CatalogFreeLists freeLists;
    private readonly ItemSlots slots;

    /// <summary>Builds the graphs and slots over one shared set of record pools.</summary>
    public ObjectContents(ObjectStore store, CatalogFreeLists freeLists)
    {
        this.store = store;
        this.freeLists = freeLists;
        var pools = new RecordPools(store);
        Graphs = new ObjectGraphs(store, freeLists, pools);
        slots = new ItemSlots(pools, Graphs);
    }

    /// <summary>Uses the caller's graphs and slots.</summary>
    public ObjectContents(ObjectStore store, CatalogFreeLists freeLists, ObjectGraphs graphs, ItemSlots slots)
    {
        this.store = store;
        this.freeLists = freeLists;
        Graphs = graphs;
        this.slots = slots;
    }

    /// <summary>Every gather's graph stack.</summary>
    public ObjectGraphs Graphs { get; }

    /// <summary>Collects the object's contents into a fresh scratch (sub_40DD1).</summary>
    public ContentList Gather(int obj)
    {
        // A fresh scratch keeps earlier lists valid; lists gathered into a shared scratch see
        // their nodes overwritten by the next gather.
        return Gather(obj, new byte[800]);
    }

    /// <summary>Gather into a caller scratch, for callers that sweep many actors.</summary>
    /// <returns>The nodes sit in <paramref name="graph"/>; Root (node 0's _prop)
    /// names the walk's root.</returns>
    public ContentList Gather(int obj, byte[] graph)
    {
        int count = Graphs.Collect(obj, graph);
        // With nothing collected, the root is the object itself; otherwise node 0's Property is
        // read as unsigned 16-bit.
        return new ContentList(graph, count, count > 0 ? (ushort)ObjectGraphs.Node(graph, 0).Property : obj);
    }

    /// <summary>The handles of the list's nodes, root first.</summary>
    private short[] HandlesOf(ContentList list)
    {
        // There are 80 handles: the root plus MaxEntries links.
        var handles = new short[80];
        Graphs.ResolveHandles(list.Graph, list.Count, list.Root, handles);
        return handles;
    }

    /// <summary>
    /// Objects.AddFromSlot and Objects.AddFromTop
    /// (ovr110:EF37 Attrib_MoveObjectToNewLocation): detach node
    /// <paramref name="index"/> from <paramref name="source"/> and insert it in
    /// <paramref name="holder"/> — at the root when <paramref name="link"/> is
    /// negative, under <paramref name="link"/> of <paramref name="parent"/>'s
    /// node otherwise. <paramref name="request"/> selects the free slot.
    /// </summary>
    public bool Move(ContentList source, int index, int request, ContentList holder, int link, int parent = 0)
    {
        int slot;
        // A full holder, or no free slot for the request, fails before anything is written.
        if (holder.Count < MaxEntries && slots.FreeSlot(holder.Graph, request) is { } granted)
        {
            slot = granted;
        }
        else
        {
            return false;
        }

        HandlesOf(holder);

        if (link < 0)
        {
            // The holder is the root itself, and only an empty one qualifies.
            if (parent != 0 || holder.Count > 1)
            {
                return false;
            }
            short root = (short)holder.Root;
            // Passing 9999 as first leaves the root with no next item.
            Insert(source, index, root, 9999);
            store.WriteField(root, EquippedSlotField, slot);        // _slot
            return true;
        }
        {
            // Record 520 is a working reference: it takes the parent node's kind and index, so
            // field reads and writes through 520 reach the parent.
            CopyToReference(holder[parent]);
            short anchor = (short)store.ReadField(520, link);
            int first = 9999;
            // Any value of 9999 or more as unsigned, negatives included, is a placeholder.
            if ((ushort)anchor >= 9999)
            {
                // The gather node's anchor is a placeholder: a fresh item
                // number is allocated for it.
                anchor = (short)freeLists.Pop(CatalogList.Reserved);
                // When Pop returns 9999, no number is left; nothing has been written yet.
                if (anchor == 9999)
                {
                    return false;
                }
                // The new number is stored back into the parent's link field.
                store.WriteField(520, link, anchor);
            }
            else
            {
                // LastError reflects the link read above. Both the anchor and the moved entry must
                // be Items.
                if (store.LastError != 0 || store.Entry(anchor).Kind != ObjectKind.Item
                    || source[index].Kind != ObjectKind.Item)
                {
                    return false;
                }
                first = store.Entry(anchor).Index;
            }
            ContentEntry entry = source[index];
            // The insert is skipped when the anchor already holds this entry, which is a move onto
            // itself.
            if (store.Entry(anchor).Kind != entry.Kind || entry.Index != first)
            {
                Insert(source, index, anchor, first);
            }
            // The slot is written whether or not the insert ran.
            store.WriteField(anchor, EquippedSlotField, slot);      // _slot
            return true;
        }
    }

    /// <summary>
    /// Attrib_AddContents_To's insert: the entry's kind and index copy into
    /// the anchor, the anchor's next link becomes <paramref name="first"/>, and
    /// the entry moves out of its source by field type: 21 its handle
    /// repoints, 22 its parent's link takes the old next; with no old next the
    /// entry's handle is freed.
    /// </summary>
    private void Insert(ContentList source, int index, int anchor, int first)
    {
        ContentEntry entry = source[index];
        store.SetEntry(anchor, entry.Kind, entry.Index);

        // A failed read counts as no link.
        short next = (short)store.ReadField(anchor, 1);
        if (store.LastError != 0)
        {
            next = 9999;
        }
        store.WriteField(anchor, 1, first);
        if (next != 9999)
        {
            // Only field types 21 and 22 detach the entry; with any other type, the source is left
            // as it was.
            switch (store.Layout.Type(entry.Field))
            {
                case 21:
                {
                    store.SetIndex(HandlesOf(source)[index], next);
                    break;
                }
                case 22:
                {
                    CopyToReference(source[entry.Parent]);
                    store.WriteField(520, entry.Field, next);
                    break;
                }
            }
            return;
        }
        // With no old next, the handle is freed, and a non-root entry's parent field is set to
        // 9999 so it no longer links the moved object.
        freeLists.Free(HandlesOf(source)[index]);
        if (index != 0)
        {
            CopyToReference(source[entry.Parent]);
            store.WriteField(520, entry.Field, 9999);
        }
    }

    /// <summary>element = &amp;item: Object_SetTPK(record, _kind, _index).</summary>
    private void CopyToReference(ContentEntry entry)
    {
        store.SetEntry(520, entry.Kind, entry.Index);
    }
}
