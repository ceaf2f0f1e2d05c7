/*
 * Keeps a fixed block of up to 84 three-byte records, each an owner word in little-endian order
 * followed by a kind byte, packed at the front in the order they were added. A non-negative kind
 * marks a live effect. HoldBack rewrites an owner's kinds into the negative form -(kind + 2); Find
 * still matches that form against the original kind, and Release turns it back before handing it
 * to the host and dropping the record. Removal shifts later records down, so the first Count
 * records stay contiguous.
 */
using System.Buffers.Binary;

namespace DarkSun.Core.World.Time;

/// <summary>Up to eighty-four queued effects, three bytes each: owner word and kind.</summary>
public sealed class QueuedEffectPool
{
    public const int Capacity = 84;
    public const int RecordSize = 3;
    public const int BlockSize = Capacity * RecordSize;

    private readonly byte[] _records;

    public QueuedEffectPool(byte[]? records = null, int count = 0)
    {
        if (records != null && records.Length != BlockSize)
            throw new ArgumentException($"The pool block is {BlockSize} bytes.", nameof(records));
        _records = records ?? new byte[BlockSize];
        Count = (short)count;
    }

    /// <summary>The number of queued effects.</summary>
    public short Count { get; set; }

    public byte[] ToBlock() => (byte[])_records.Clone();

    public short Owner(int index) => BinaryPrimitives.ReadInt16LittleEndian(_records.AsSpan(index * RecordSize));
    public sbyte Kind(int index) => (sbyte)_records[index * RecordSize + 2];

    /// <summary>FUN_2838_018d, by owner and kind.</summary>
    public int Find(short owner, byte kind)
    {
        for (int i = 0; i < Count; i++)
            if (Owner(i) == owner)
            {
                sbyte k = Kind(i);
                // A held-back kind is decoded before comparing: kind 5 is stored as byte 0xF9
                // (sbyte -7), and -(-7) - 2 gives 5 again.
                if (k >= 0 ? k == kind : (short)(-k - 2) == kind) return i;
            }
        return -1;
    }

    /// <summary>FUN_2838_040c: at most one timed effect per owner and kind.</summary>
    public void Add(short owner, byte kind)
    {
        // A duplicate, held back or not, is ignored, and so is any add to a full pool of 84.
        if (Find(owner, kind) != -1 || Count >= Capacity) return;
        BinaryPrimitives.WriteInt16LittleEndian(_records.AsSpan(Count * RecordSize), owner);
        _records[Count * RecordSize + 2] = kind;
        Count++;
    }

    /// <summary>FUN_2838_03ee.</summary>
    public void Remove(short owner, byte kind)
    {
        int index = Find(owner, kind);
        if (index != -1) RemoveAt(index);
    }

    /// <summary>FUN_28df_175c: stops each of the owner's queued effects.</summary>
    public void HoldBack(short owner)
    {
        for (int i = 0; i < Count; i++)
            if (Owner(i) == owner)
                _records[i * RecordSize + 2] = unchecked((byte)-(_records[i * RecordSize + 2] + 2));
    }

    /// <summary>FUN_2838_0453: each of the owner's stopped effects is shown and dropped.</summary>
    public void Release(short owner, int flag, ITimeHost host)
    {
        // The index only advances when nothing is removed, because RemoveAt shifts the next record
        // into slot i.
        for (int i = 0; i < Count;)
            if (Owner(i) == owner && Kind(i) < 0)
            {
                // Undoes HoldBack's encoding: for sbyte -7, 7 + 0xFE is 261, which wraps to byte
                // 5, the kind the host then receives.
                _records[i * RecordSize + 2] = unchecked((byte)(-(sbyte)_records[i * RecordSize + 2] + 0xfe));
                host.QueuedEffectVisual(owner, _records[i * RecordSize + 2], flag);
                RemoveAt(i);
            }
            else i++;
    }

    private void RemoveAt(int index)
    {
        if (index < Count)
        {
            // Limits the copy to the end of the block, so removing the last record of a full pool
            // copies nothing.
            int bytes = Math.Min((Count - index) * RecordSize, BlockSize - (index + 1) * RecordSize);
            if (bytes > 0) Array.Copy(_records, (index + 1) * RecordSize, _records, index * RecordSize, bytes);
        }
        Count--;
    }
}
