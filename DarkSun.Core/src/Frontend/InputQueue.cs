/*
 * A byte ring of length-prefixed records. Each record starts with a 16-bit little-endian kind and
 * a 16-bit total length that includes the header. Append copies a whole record, splitting it
 * across the end of the ring if needed. Dequeue copies the oldest record out and returns its kind.
 * The free-byte count tracks how full the ring is: the ring is empty exactly when it equals
 * Capacity.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace DarkSun.Core.Frontend;

// Minimal length-prefixed ring. Each record is a complete four-byte header
// plus payload, so callers always know the record boundary before copying.
public sealed class InputQueue
{
    public const ushort NotInstalledError = 13;
    public const ushort FullError = 0x801;
    public const int HeaderSize = 4;

    /// <summary>
    /// Head is the start of the oldest record and tail is where the next record is written. Both
    /// stay in the range 0 to Capacity minus one.
    /// </summary>
    private readonly byte[] _ring;
    private short _free;
    private short _head;
    private short _tail;

    public bool Installed { get; set; } = true;

    public byte[] Staged { get; } = new byte[64];

    public InputQueue(short capacity)
    {
        _ring = new byte[capacity];
        Capacity = capacity;
        _free = capacity;
    }

    public short Capacity { get; }
    public short Free => _free;
    public ushort Error { get; private set; }
    internal byte[] Ring => _ring;
    internal short Head => _head;
    internal short Tail => _tail;
    /// <summary>
    /// Sets the counters and the error code all at once, without any checks.
    /// </summary>
    internal void Restore(short free, short head, short tail, ushort error) =>
        (_free, _head, _tail, Error) = (free, head, tail, error);
    public bool IsEmpty => _free == Capacity;

    public void Flush()
    {
        _free = Capacity;
        _head = 0;
        _tail = 0;
    }

    public void FlushInput() => Flush();

    public short Append(ReadOnlySpan<byte> record)
    {
        if (!Installed)
        {
            Error = NotInstalledError;
            return -1;
        }

        // The length word comes from the record itself. The capacity check runs before the length
        // is checked against the span.
        short bytes = BinaryPrimitives.ReadInt16LittleEndian(record[2..]);
        if (_free < bytes)
        {
            Error = FullError;
            return -1;
        }
        if (bytes < 0 || bytes > record.Length)
            throw new ArgumentException("The record is shorter than its length word says.", nameof(record));

        int remaining = bytes;
        int chunk = remaining;
        // When the free space runs to the end of the ring, the first copy stops there and the rest
        // wraps to 0. Example: with capacity 64, tail 60 and 14 bytes, 4 bytes go to 60–63, 10 go
        // to 0–9, and tail ends at 10.
        if (_head <= _tail)
            chunk = Math.Min(chunk, Capacity - _tail);
        int source = 0;
        while (true)
        {
            record.Slice(source, chunk).CopyTo(_ring.AsSpan(_tail));
            source += chunk;
            _tail = unchecked((short)(_tail + chunk));
            _free = unchecked((short)(_free - chunk));
            remaining -= chunk;
            if (remaining == 0)
                break;

            _tail = 0;
            chunk = remaining;
        }
        // A record that ends exactly at the end of the ring moves tail back to 0.
        if (_tail == Capacity)
            _tail = 0;
        return 0;
    }

    public short AppendStaged() => Append(Staged);

    /// <summary>
    /// Returns 0 when the queue is empty, and the record's kind otherwise. The destination must be
    /// able to hold the whole record.
    /// </summary>
    public short Dequeue(Span<byte> destination)
    {
        if (!Installed)
        {
            Error = NotInstalledError;
            return -1;
        }
        if (IsEmpty)
            return 0;

        int head = _head;
        // The header is read byte by byte through Wrap because it can straddle the end of the
        // ring.
        for (int index = 0; index < HeaderSize; index++)
            destination[index] = _ring[Wrap(head + index)];

        short bytes = BinaryPrimitives.ReadInt16LittleEndian(destination[2..]);
        _free += bytes;
        short newHead = unchecked((short)(_head + bytes));
        _head = newHead < Capacity ? newHead : unchecked((short)(newHead - Capacity));

        short kind = BinaryPrimitives.ReadInt16LittleEndian(destination);
        for (int index = HeaderSize; index < bytes; index++)
            destination[index] = _ring[Wrap(head + index)];

        return kind;
    }

    /// <summary>
    /// Works only for indexes below twice the Capacity, which holds because a record never exceeds
    /// Capacity.
    /// </summary>
    private int Wrap(int index) => index >= Capacity ? index - Capacity : index;
}
