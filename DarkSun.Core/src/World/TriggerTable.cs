using System.Buffers.Binary;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The per-kind singly linked trigger lists and their shared pool of fixed nodes.
/// </summary>
public sealed class TriggerTable {
    /// <summary>
    /// The node size in bytes.
    /// </summary>
    public const int NodeSize = 13;

    /// <summary>
    /// The terminating link, the value at the end of a list.
    /// </summary>
    public const int End = -1;

    /// <summary>
    /// The link sits in a node's last two bytes, 11 and 12. Bytes 0 to 10 are the payload: the
    /// entry at 0, the chunk at 2, the key at 4, the second key at 6, and the kind's own bytes from
    /// 8.
    /// </summary>
    private const int NextOffset = NodeSize - 2;

    private readonly byte[] _pool;
    private readonly Dictionary<TriggerList, short> _heads
        = Enum.GetValues<TriggerList>().ToDictionary(l => l, _ => (short)End);

    /// <summary>
    /// Initializes an empty table, building the free chain over the whole pool.
    /// </summary>
    /// <param name="capacity">The number of nodes the pool holds.</param>
    public TriggerTable(int capacity) {
        _pool = new byte[capacity * NodeSize];

        // Each node starts on the free chain, linked to the one after it, and the last links to
        // End. A pool of 3 chains 0, 1, 2, End.
        for (int node = 0; node < capacity; node++) {
            SetNext(node, node + 1 < capacity ? node + 1 : End);
        }

        // A capacity of zero gives an empty pool with no free node, so every insert adds nothing.
        FreeHead = capacity > 0 ? 0 : End;
    }

    /// <summary>
    /// Initializes a table over an existing pool, free chain and list heads.
    /// </summary>
    /// <param name="pool">The pool bytes, referenced by this instance.</param>
    /// <param name="freeHead">The value of the free chain to resume.</param>
    /// <param name="heads">The first node of each list.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="pool" /> or <paramref name="heads" /> is <see langword="null" />.
    /// </exception>
    public TriggerTable(
        byte[] pool,
        int freeHead,
        IReadOnlyDictionary<TriggerList, short> heads) {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(heads);

        // The array is shared, not copied, so writes through this table change the caller's bytes.
        _pool = pool;
        FreeHead = freeHead;

        // Kinds missing from heads keep the End they were given and start empty.
        foreach ((TriggerList list, short head) in heads) {
            _heads[list] = head;
        }
    }

    /// <summary>
    /// Copies another table's pool, free chain and list heads into this one.
    /// </summary>
    /// <param name="other">A table over a pool of the same size.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="other" /> is <see langword="null" />.
    /// </exception>
    public void Load(TriggerTable other) {
        ArgumentNullException.ThrowIfNull(other);

        // The other pool must be no longer than this one or CopyTo throws. A shorter one leaves
        // this pool's tail as it was.
        other._pool.AsSpan().CopyTo(_pool);
        FreeHead = other.FreeHead;

        foreach (TriggerList list in Enum.GetValues<TriggerList>()) {
            _heads[list] = other._heads[list];
        }
    }

    /// <summary>
    /// Gets the whole pool, for the saved image.
    /// </summary>
    public ReadOnlySpan<byte> Pool => _pool;

    /// <summary>
    /// Gets the first link of the pool's free chain, or <see cref="End" /> if the pool
    /// is exhausted.
    /// </summary>
    public int FreeHead { get; private set; }

    /// <summary>
    /// Gets a list's first link, or <see cref="End" /> if it is empty.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <returns>A node in this <see cref="TriggerTable" />, or <see cref="End" />.</returns>
    public short Head(TriggerList list) {
        return _heads[list];
    }

    /// <summary>
    /// Gets a node's whole <see cref="NodeSize" /> bytes.
    /// </summary>
    /// <param name="node">The node, from <see cref="Head" />, <see cref="Next" /> or a match.</param>
    /// <returns>The node's bytes in this <see cref="TriggerTable" />.</returns>
    public ReadOnlySpan<byte> Node(int node) {
        return Span(node);
    }

    /// <summary>
    /// Points a node's script entry and chunk at another script.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <param name="chunk">The new chunk.</param>
    /// <param name="entry">The new entry point.</param>
    public void SetScript(int node, short chunk, short entry) {
        BinaryPrimitives.WriteInt16LittleEndian(Span(node), entry);
        BinaryPrimitives.WriteInt16LittleEndian(Span(node)[2..], chunk);
    }

    /// <summary>
    /// Gets a node's successor, or <see cref="End" /> at the end of its list.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <returns>A node, or <see cref="End" />.</returns>
    public int Next(int node) {
        return BinaryPrimitives.ReadInt16LittleEndian(Span(node)[NextOffset..]);
    }

    /// <summary>
    /// Gets a node's script entry and chunk.
    /// </summary>
    /// <param name="node">The node, as in <see cref="Next" />.</param>
    /// <returns>The chunk and the entry number of the node.</returns>
    public (short Chunk, ushort Entry) Script(int node) {
        // The entry is read unsigned and the chunk signed, matching how Packet writes them.
        return (
            BinaryPrimitives.ReadInt16LittleEndian(Span(node)[2..]),
            BinaryPrimitives.ReadUInt16LittleEndian(Span(node)));
    }

    /// <summary>
    /// Inserts a trigger at its registered position.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <param name="trigger">The fields the script registered, with their list's kind.</param>
    public void Insert(TriggerList list, TriggerRegistration trigger) {
        Cell at = Cell.Of(list);

        // Lists are ascending by signed key. The walk stops at the first node whose key is at
        // least the new one.
        while (Get(at) != End && Key(Get(at)) < trigger.Key) {
            at = Cell.NextOf(Get(at));
        }

        // An equal key reuses that node, so inserts through here keep at most one trigger per key.
        if (Get(at) == End || Key(Get(at)) != trigger.Key) {
            Link(at);
        }

        // The persistence byte sits at 6 in place of a second key. Only bytes 0 to 6 are written,
        // so bytes 7 to 10 and the link keep their old values.
        Write(
            at,
            Packet(trigger, 6)[..7]);
    }

    /// <summary>
    /// Inserts a trigger at its registered position, sorted by both of its two keys.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <param name="trigger">The fields the script registered, with their list's kind.</param>
    public void InsertTwoKey(TriggerList list, TriggerRegistration trigger) {
        Cell at = Cell.Of(list);

        // The walk goes on while either key is smaller, so it stops at the first node whose two
        // keys are both at least the new ones.
        while (Get(at) != End
            && (Key(Get(at)) < trigger.Key || SecondKey(Get(at)) < trigger.SecondKey)) {
            at = Cell.NextOf(Get(at));
        }

        // Unlike the one-key insert, this always takes a new node, so the same pair can appear
        // more than once.
        Link(at);
        // Persistence goes at 8, after both keys, and bytes 0 to 8 are written.
        Write(
            at,
            Packet(trigger, 8)[..9]);
    }

    /// <summary>
    /// Inserts a one-square trigger sorted by both of its keys, then by priority.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <param name="trigger">The fields the script registered, with their list's kind.</param>
    public void InsertTile(TriggerList list, TriggerRegistration trigger) {
        byte[] packet = Packet(trigger, null);
        // Priority goes at 8, and only bytes 0 to 8 are written, leaving 9 and 10 as they were.
        packet[8] = trigger.Priority;
        InsertSpatial(list, trigger, packet[..9]);
    }

    /// <summary>
    /// Inserts a rectangular trigger sorted by both of its keys, then by priority.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <param name="trigger">The fields the script registered, with their list's kind.</param>
    public void InsertBox(TriggerList list, TriggerRegistration trigger) {
        byte[] packet = Packet(trigger, null);
        // Width at 8, height at 9 and priority at 10 fill the whole payload.
        packet[8] = trigger.Width;
        packet[9] = trigger.Height;
        packet[10] = trigger.Priority;
        InsertSpatial(list, trigger, packet);
    }

    /// <summary>
    /// Empties a list and leaves all of its nodes free.
    /// </summary>
    /// <param name="list">The list to empty.</param>
    public void Empty(TriggerList list) {
        // Each pass unlinks the head and pushes it onto the free chain, so the list's last node
        // ends up on top of the free chain.
        while (Head(list) != End) {
            RemoveAfter(Cell.Of(list));
        }
    }

    /// <summary>
    /// Removes a one-key list's nodes the persistence field does not save.
    /// </summary>
    /// <param name="list">The list to flush.</param>
    public void FlushNonPersistent(TriggerList list) {
        Flush(list, 6);
    }

    /// <summary>
    /// Removes a two-key list's nodes the persistence field does not save.
    /// </summary>
    /// <param name="list">The list to flush.</param>
    public void FlushNonPersistentTwoKey(TriggerList list) {
        Flush(list, 8);
    }

    /// <summary>
    /// persistenceAt is the offset of the persistence byte: 6 in one-key lists and 8 in two-key
    /// lists.
    /// </summary>
    private void Flush(TriggerList list, int persistenceAt) {
        Cell at = Cell.Of(list);

        while (Get(at) != End) {
            // After a removal the cell already holds the successor, so the walk does not advance.
            if (Span(Get(at))[persistenceAt] == 0) {
                RemoveAfter(at);
            } else {
                at = Cell.NextOf(Get(at));
            }
        }
    }

    /// <summary>
    /// The cell must hold a node, since Next(End) throws. The freed node keeps its payload bytes
    /// and is only relinked.
    /// </summary>
    private void RemoveAfter(Cell at) {
        int removed = Get(at);
        Set(at, Next(removed));
        SetNext(removed, FreeHead);
        FreeHead = removed;
    }

    /// <summary>
    /// The first node of a list whose key is the given id.
    /// </summary>
    /// <param name="list">The list to search.</param>
    /// <param name="id">The object id.</param>
    /// <returns>A node, or <see cref="End" />.</returns>
    public int MatchKey(TriggerList list, short id) {
        return MatchKeyFrom(Head(list), id);
    }

    /// <summary>
    /// Searches a list from a given node on for the given id.
    /// </summary>
    /// <param name="head">The node at the start of the walk.</param>
    /// <param name="id">The object id.</param>
    /// <returns>A node, or <see cref="End" />.</returns>
    public int MatchKeyFrom(int head, short id) {
        // A head of End returns End. To find the next match, pass the Next of the last one.
        for (int node = head; node != End; node = Next(node)) {
            if (Key(node) == id) {
                return node;
            }
        }

        return End;
    }

    /// <summary>
    /// Searches a list for a trigger over a pair of objects, in either order.
    /// </summary>
    /// <param name="list">The list to search.</param>
    /// <param name="first">One object id.</param>
    /// <param name="second">The other object id.</param>
    /// <returns>A node, or <see cref="End" />.</returns>
    public int MatchPair(TriggerList list, short first, short second) {
        return MatchPairFrom(Head(list), first, second);
    }

    /// <summary>
    /// Searches a list from a given node on for a pair of ids, in either order.
    /// </summary>
    /// <param name="head">The node at the start of the walk.</param>
    /// <param name="first">One object id.</param>
    /// <param name="second">The other object id.</param>
    /// <returns>A node, or <see cref="End" />.</returns>
    public int MatchPairFrom(int head, short first, short second) {
        for (int node = head; node != End; node = Next(node)) {
            if ((Key(node) == first && SecondKey(node) == second)
                || (Key(node) == second && SecondKey(node) == first)) {
                return node;
            }
        }

        return End;
    }

    /// <summary>
    /// Searches a tile list for a trigger at a point with at least the given priority.
    /// </summary>
    /// <param name="list">The list to search.</param>
    /// <param name="x">The tile x-coordinate.</param>
    /// <param name="y">The tile y-coordinate.</param>
    /// <param name="priority">The weakest priority worth reporting.</param>
    /// <returns>A node, or <see cref="End" />.</returns>
    public int MatchTile(TriggerList list, short x, short y, short priority) {
        return MatchTileFrom(Head(list), x, y, priority);
    }

    /// <summary>
    /// Searches a tile walk for a trigger at a point with at least the given priority.
    /// </summary>
    /// <param name="head">The node at the start of the walk.</param>
    /// <param name="x">The tile x-coordinate.</param>
    /// <param name="y">The tile y-coordinate.</param>
    /// <param name="priority">The weakest priority worth reporting.</param>
    /// <returns>A node, or <see cref="End" />.</returns>
    public int MatchTileFrom(int head, short x, short y, short priority) {
        for (int node = head; node != End; node = Next(node)) {
            // The stored priority is an unsigned byte from 0 to 255, so a negative priority
            // accepts every trigger at the point.
            if (Key(node) == x && SecondKey(node) == y && Span(node)[8] >= priority) {
                return node;
            }
        }

        return End;
    }

    /// <summary>
    /// Searches a box list for a trigger containing a point with at least the given
    /// priority.
    /// </summary>
    /// <param name="list">The list to search.</param>
    /// <param name="x">The tile x-coordinate.</param>
    /// <param name="y">The tile y-coordinate.</param>
    /// <param name="priority">The weakest priority worth reporting.</param>
    /// <returns>A node, or <see cref="End" />.</returns>
    public int MatchBox(TriggerList list, short x, short y, short priority) {
        return MatchBoxFrom(Head(list), x, y, priority);
    }

    /// <summary>
    /// Searches a box walk for a trigger containing a point with at least the given
    /// priority.
    /// </summary>
    /// <param name="head">The node at the start of the walk.</param>
    /// <param name="x">The tile x-coordinate.</param>
    /// <param name="y">The tile y-coordinate.</param>
    /// <param name="priority">The weakest priority worth reporting.</param>
    /// <returns>A node, or <see cref="End" />.</returns>
    public int MatchBoxFrom(int head, short x, short y, short priority) {
        for (int node = head; node != End; node = Next(node)) {
            ReadOnlySpan<byte> record = Span(node);
            short originX = Key(node);
            short originY = SecondKey(node);
            // The box covers origin to origin plus size minus one on each axis, so origin 10 with
            // width 3 covers 10, 11 and 12. A width or height of zero matches no point.
            if (originX <= x
                && x <= (short)(originX + record[8] - 1)
                && originY <= y
                && y <= (short)(originY + record[9] - 1)
                && record[10] >= priority) {
                return node;
            }
        }

        return End;
    }

    private void InsertSpatial(TriggerList list, TriggerRegistration trigger, byte[] packet) {
        // Keys compare unsigned here, so a negative coordinate sorts after every positive one: -1
        // counts as 65535.
        ushort keyX = (ushort)trigger.Key;
        ushort keyY = (ushort)trigger.SecondKey;
        Cell at = Cell.Of(list);

        while (Get(at) != End
            && ((ushort)Key(Get(at)) < keyX || (ushort)SecondKey(Get(at)) < keyY)) {
            at = Cell.NextOf(Get(at));
        }

        // A trigger at a position already held reuses that node.
        if (Get(at) == End || (ushort)Key(Get(at)) != keyX
            || (ushort)SecondKey(Get(at)) != keyY) {
            Link(at);
        }

        Write(at, packet);
    }

    /// <summary>
    /// The saved image of a node: the script, the keys and, where given, the
    /// persistence field.
    /// </summary>
    private static byte[] Packet(TriggerRegistration trigger, int? persistenceAt) {
        // The packet is NextOffset, 11 bytes, long, so no write from it reaches the link.
        byte[] record = new byte[NextOffset];
        BinaryPrimitives.WriteUInt16LittleEndian(record, trigger.Entry);
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(2), trigger.Chunk);
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(4), trigger.Key);

        // With the persistence byte at 6, the second key's bytes hold the flag instead.
        if (persistenceAt != 6) {
            BinaryPrimitives.WriteInt16LittleEndian(
                record.AsSpan(6),
                trigger.SecondKey);
        }

        if (persistenceAt is { } at) {
            // Persistence is stored as 1 or 0, and Flush drops the nodes whose byte is 0.
            record[at] = trigger.Persistent ? (byte)1 : (byte)0;
        }

        return record;
    }

    /// <summary>
    /// Pops the free chain's head and ends its link, so a node linked at a list's tail terminates
    /// it. Returns End when the pool is exhausted.
    /// </summary>
    private int Allocate() {
        if (FreeHead == End) {
            return End;
        }

        int node = FreeHead;
        FreeHead = Next(node);
        SetNext(node, End);
        return node;
    }

    /// <summary>
    /// At a tail, the new node fills the cell. Elsewhere it is spliced in before the node the cell
    /// held. With no free node, the list is left as it was.
    /// </summary>
    private void Link(Cell at) {
        if (Get(at) == End) {
            // With the pool exhausted the link stays End.
            Set(at, Allocate());
        } else {
            int behind = Get(at);
            int node = Allocate();

            if (node != End) {
                SetNext(node, behind);
                Set(at, node);
            }
        }
    }

    /// <summary>
    /// A cell still holding End, as after an exhausted pool at a tail, gets nothing written.
    /// </summary>
    private void Write(Cell at, ReadOnlySpan<byte> packet) {
        if (Get(at) != End) {
            packet.CopyTo(Span(Get(at)));
        }
    }

    private short Key(int node) {
        return BinaryPrimitives.ReadInt16LittleEndian(Span(node)[4..]);
    }

    private short SecondKey(int node) {
        return BinaryPrimitives.ReadInt16LittleEndian(Span(node)[6..]);
    }

    private void SetNext(int node, int next) {
        BinaryPrimitives.WriteInt16LittleEndian(Span(node)[NextOffset..], (short)next);
    }

    private Span<byte> Span(int node) {
        // The unsigned cast makes End and every negative link fail the bound, so a bad link raises
        // ScriptFatalException rather than reading other bytes.
        if ((uint)node >= _pool.Length / NodeSize) {
            throw new ScriptFatalException($"Trigger node {node} lies outside the pool.");
        }

        return _pool.AsSpan(node * NodeSize, NodeSize);
    }

    private int Get(Cell at) {
        return at.List is { } list ? _heads[list] : Next(at.Node);
    }

    /// <summary>
    /// A head is stored as a short, so the value is cut to 16 bits.
    /// </summary>
    private void Set(Cell at, int value) {
        if (at.List is { } list) {
            _heads[list] = (short)value;
        } else {
            SetNext(at.Node, value);
        }
    }

    /// <summary>
    /// A link's place: a list's head, or a node's <see cref="Next" /> field.
    /// </summary>
    private readonly record struct Cell(TriggerList? List, int Node) {
        /// <summary>
        /// A head cell ignores Node, and a next cell has a null List.
        /// </summary>
        public static Cell Of(TriggerList list) {
            return new Cell(list, End);
        }

        public static Cell NextOf(int node) {
            return new Cell(null, node);
        }
    }
}
