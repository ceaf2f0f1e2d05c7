/*
 * Holds two fixed arrays of 17-byte rows, 100 rows for queue 0 and 50 for queue 1. Each row starts
 * with a little-endian 32-bit due time, and rows are kept sorted by it; a kind byte and a 12-byte
 * payload follow, and the payload's first word is the owner. Insert places rows in order,
 * DispatchDue pops rows from the head once the clock reaches them, and Cancel pulls matching rows
 * out early. All three paths hand a removed row to DispatchEvent, which routes kinds 3, 5, 6 and 7
 * to the time host or the world's effects and ignores other kinds.
 */
using System.Buffers.Binary;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World.Time;

/// <summary>
/// Two timed-event queues, each sorted by due time. A row holds the due
/// time, the event kind and a twelve-byte payload led by the owner word.
/// </summary>
public sealed class TimedEventQueue
{
    public const int Queues = 2;
    public const int RowSize = 17;
    public const int PayloadSize = RowSize - 5;
    private static readonly int[] Capacities = [100, 50];

    public const byte AnyKind = 0xff;
    public const int MaxKind = 9;
    public const byte KindFade = 3;
    public const byte KindQueuedEffect = 5;
    public const byte KindRemoveKind = 6;
    public const byte KindRemoveSerial = 7;

    private readonly GameTime _time;
    private readonly byte[][] _rows;
    private readonly short[] _counts = new short[Queues];

    public bool Enabled { get; set; } = true;

    public TimedEventQueue(GameTime time)
    {
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _rows = [new byte[Capacities[0] * RowSize], new byte[Capacities[1] * RowSize]];
    }

    public int Count(int queue) => _counts[queue];
    public int Capacity(int queue) => Capacities[queue];

    public int Due(int queue, int index) =>
        BinaryPrimitives.ReadInt32LittleEndian(_rows[queue].AsSpan(index * RowSize));

    public byte Kind(int queue, int index) => _rows[queue][index * RowSize + 4];

    public ReadOnlySpan<byte> Payload(int queue, int index) =>
        _rows[queue].AsSpan(index * RowSize + 5, PayloadSize);

    /// <summary>Loads one queue and its count.</summary>
    public void Load(int queue, ReadOnlySpan<byte> rows, int count)
    {
        if (rows.Length != _rows[queue].Length)
            throw new InvalidDataException($"Queue {queue} holds {_rows[queue].Length} bytes, not {rows.Length}.");
        // The unsigned comparison also rejects a negative count.
        if ((uint)count > (uint)Capacities[queue])
            throw new InvalidDataException($"Queue {queue} counts {count} events; it takes {Capacities[queue]}.");
        rows.CopyTo(_rows[queue]);
        _counts[queue] = (short)count;
    }

    public byte[] Rows(int queue) => (byte[])_rows[queue].Clone();

    /// <summary>Schedules an event, keeping the queue sorted by due time.</summary>
    public void Insert(sbyte queue, int due, sbyte kind, ReadOnlySpan<byte> payload)
    {
        // An out-of-range queue, a kind above 9 or a full queue drops the event silently.
        if ((uint)queue >= Queues || kind > MaxKind || _counts[queue] >= Capacities[queue]) return;
        byte[] rows = _rows[queue];
        short count = _counts[queue];
        int position = 0;
        // The scan stops at the first row due strictly later, so an event due at the same time as
        // existing rows goes after them. If no row is later, position ends at count and the row is
        // appended.
        for (; position < count; position++)
            if (Due(queue, position) > due)
            {
                MoveRows(rows, position, position + 1, count - position);
                break;
            }
        Span<byte> row = rows.AsSpan(position * RowSize);
        BinaryPrimitives.WriteInt32LittleEndian(row, due);
        row[4] = (byte)kind;
        row.Slice(5, PayloadSize).Clear();
        // The payload is zeroed first and then gets at most 12 bytes, so a short payload leaves
        // its tail zero and a longer one is cut off.
        payload[..Math.Min(payload.Length, PayloadSize)].CopyTo(row[5..]);
        _counts[queue]++;
    }

    /// <summary>Removes matching events and dispatches each of them at once.</summary>
    public void Cancel(short owner, byte kind, ReadOnlySpan<byte> payload, bool hasPayload, int flag)
    {
        if (!Enabled) return;
        Span<byte> row = stackalloc byte[PayloadSize];
        for (int queue = 0; queue < Queues; queue++)
            for (int i = 0; i < _counts[queue];)
            {
                byte rowKind = Kind(queue, i);
                if (kind != AnyKind && kind != rowKind) { i++; continue; }
                // The payload is copied out before the row is shifted away, because the shift
                // overwrites it.
                Payload(queue, i).CopyTo(row);
                bool all = false, oneOnly = false;
                switch (rowKind)
                {
                    case KindFade or KindQueuedEffect:
                        all = Word(row) == owner; break;
                    case KindRemoveKind or KindRemoveSerial:
                        // With a payload given, byte 2 must also match, and only the first such
                        // row is cancelled; this needs a payload of at least three bytes.
                        if (Word(row) == owner && (!hasPayload || payload[2] == row[2]))
                        { all = true; oneOnly = hasPayload; }
                        break;
                }
                if (!all) { i++; continue; }
                if (i < _counts[queue]) MoveRows(_rows[queue], i + 1, i, _counts[queue] - i);
                _counts[queue]--;
                // The due value passed here is the queue's current divided clock, not the row's
                // stored due time.
                DispatchEvent(_time.DividedClock(queue), rowKind, row, flag);
                if (oneOnly) return;
                // The scan restarts at the head of the same queue after each dispatch, so rows
                // already passed are checked again.
                i = 0;
            }
    }

    /// <summary>Dispatches the rows due in both queues.</summary>
    public void DispatchAll()
    {
        _time.Host.BeginDispatch();
        // Each queue is compared against its own raw clock.
        for (int queue = 0; queue < Queues; queue++) DispatchDue(queue, _time.RawClock(queue));
        _time.Host.EndDispatch();
    }

    public void DispatchDue(int queue, int now)
    {
        Span<byte> payload = stackalloc byte[PayloadSize];
        // The rows are sorted, so the loop stops at the first row due after now; rows due exactly
        // at now are dispatched.
        while (_counts[queue] != 0 && Due(queue, 0) <= now)
        {
            int due = Due(queue, 0);
            byte kind = Kind(queue, 0);
            Payload(queue, 0).CopyTo(payload);
            // This moves count rows starting at row 1, which includes one stale row past the last;
            // MoveRows clamps the copy to the array end.
            MoveRows(_rows[queue], 1, 0, _counts[queue]);
            _counts[queue]--;
            DispatchEvent(due, kind, payload, 0);
        }
    }

    /// <summary>FUN_14b8_0251.</summary>
    public void DispatchEvent(int due, byte kind, ReadOnlySpan<byte> payload, int flag)
    {
        short owner = Word(payload);
        switch (kind)
        {
            case KindFade: _time.Host.ActorFade(owner, flag); break;
            case KindQueuedEffect: _time.Host.QueuedEffectEvent(owner); break;
            // For the two removal kinds, payload byte 2 carries the kind or serial passed to the
            // effects.
            case KindRemoveKind: Effects().RemoveKind(owner, payload[2]); break;
            case KindRemoveSerial: Effects().RemoveSerial(owner, payload[2]); break;
        }
    }

    /// <summary>Gives queue 0's events of one owner to another.</summary>
    public void RewriteOwners(short oldHandle, short newHandle)
    {
        // Only queue 0 is rewritten; rows in queue 1 keep their old owner.
        for (int i = 0; i < _counts[0]; i++)
        {
            var payload = _rows[0].AsSpan(i * RowSize + 5);
            if (BinaryPrimitives.ReadInt16LittleEndian(payload) == oldHandle)
                BinaryPrimitives.WriteInt16LittleEndian(payload, newHandle);
        }
    }

    private ActorEffects Effects() =>
        _time.World.Effects ?? throw new ScriptUnsupportedException("The world holds no effects.");

    private static short Word(ReadOnlySpan<byte> payload) =>
        BinaryPrimitives.ReadInt16LittleEndian(payload);

    private static void MoveRows(byte[] rows, int from, int to, int count)
    {
        // Buffer.BlockCopy handles the overlapping source and destination. For example, shifting
        // 50 rows from row 1 to row 0 in queue 1 copies min(850, 850 - 17) = 833 bytes.
        int bytes = Math.Min(count * RowSize, rows.Length - Math.Max(from, to) * RowSize);
        if (bytes > 0) Buffer.BlockCopy(rows, from * RowSize, rows, to * RowSize, bytes);
    }
}
