/*
 * Creates fixed-size and sized GUI lists. Each creator computes a byte size, asks the optional
 * allocate callback to approve it, and yields the list or null. Every creator returns 0 whether or
 * not allocation succeeded, so callers must test the out value.
 */
namespace DarkSun.Core.Frontend;

public abstract class GuiList
{
    public int Capacity { get; protected set; }
    public int Count { get; protected set; }
    public uint AllocatedBytes { get; protected init; }
    /// <summary>
    /// Reset and restore change only Count; stored cells are left as they are.
    /// </summary>
    internal void ResetCount() => Count = 0;
    internal void RestoreCount(int count) => Count = count;
}

public sealed class PairList : GuiList
{
    public const int FixedCapacity = 64;
    private readonly (short First, short Second)[] _pairs = new (short, short)[FixedCapacity];

    internal PairList(uint allocatedBytes)
    {
        AllocatedBytes = allocatedBytes;
        Capacity = FixedCapacity;
        Count = 0;
        _pairs[0] = (0, 0);
    }

    /// <summary>
    /// Reads two shorts per pair for all 64 pairs, so values must hold at least 128 entries or
    /// indexing throws.
    /// </summary>
    internal void RestoreCells(ReadOnlySpan<short> values)
    {
        for (int i = 0; i < FixedCapacity; i++)
        {
            _pairs[i] = (values[i * 2], values[i * 2 + 1]);
        }
    }

    public (short First, short Second) this[int index] => _pairs[index];

    /// <summary>
    /// An index at or past Capacity returns -1 without storing. Otherwise value fills both halves
    /// and Count rises to index+1: setting index 5 on an empty list gives Count 6, with cells 0 to
    /// 4 untouched.
    /// </summary>
    public int Set(ushort index, short value)
    {
        if (Capacity <= index) return -1;
        _pairs[index] = (value, value);
        if (Count < index + 1) Count = index + 1;
        return 0;
    }
}

public sealed class RecordList : GuiList
{
    internal RecordList(int capacity, uint allocatedBytes)
    {
        Capacity = capacity;
        AllocatedBytes = allocatedBytes;
    }
}

public sealed class PointList : GuiList
{
    internal PointList(int capacity, uint allocatedBytes)
    {
        Capacity = capacity;
        AllocatedBytes = allocatedBytes;
    }
}

public static class GuiLists
{
    public static int CreatePairList(out PairList? list, int requestedCapacity, Func<uint, bool>? allocate = null)
    {
        // The size is fixed at 260 and requestedCapacity is ignored.
        list = Allocate(260, allocate) ? new PairList(260) : null;
        return 0;
    }

    public static int CreateRecordList(out RecordList? list, ushort capacity, Func<uint, bool>? allocate = null)
    {
        // Arithmetic wraps to 16 bits: capacity 10 gives 9*14+18 = 144, while capacity 0 wraps to
        // 65535 and yields 4.
        uint size = (ushort)((ushort)(capacity - 1) * 14 + 18);
        list = Allocate(size, allocate) ? new RecordList(capacity, size) : null;
        return 0;
    }

    public static int CreatePointList(out PointList? list, ushort capacity, Func<uint, bool>? allocate = null)
    {
        // Same shape as the record size with 4-byte cells: capacity 10 gives 9*4+8 = 44.
        uint size = (ushort)((ushort)(capacity - 1) * 4 + 8);
        list = Allocate(size, allocate) ? new PointList(capacity, size) : null;
        return 0;
    }

    private static bool Allocate(uint size, Func<uint, bool>? allocate) =>
        allocate is null || allocate(size);
}

public sealed class WordList : GuiList
{
    public const int FixedCapacity = 64;
    private readonly short[] _values = new short[FixedCapacity];

    public static int Create(out WordList? list, int requestedCapacity, Func<uint, bool>? allocate = null)
    {
        list = allocate is null || allocate(132) ? new WordList() : null;
        return 0;
    }

    private WordList()
    {
        AllocatedBytes = 132;
        Capacity = FixedCapacity;
        Count = 0;
        _values[0] = 0;
    }

    /// <summary>
    /// values must have at least 64 entries, and only the first 64 are copied.
    /// </summary>
    internal void RestoreCells(ReadOnlySpan<short> values) =>
        values[..FixedCapacity].CopyTo(_values);

    public short this[int index] => _values[index];

    public int Set(ushort index, short value)
    {
        if (Capacity <= index) return -1;
        _values[index] = value;
        if (Count < index + 1) Count = index + 1;
        return 0;
    }
}
