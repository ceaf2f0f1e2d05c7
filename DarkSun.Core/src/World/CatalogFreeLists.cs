using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>Which of the three free lists a routine works on.</summary>
public enum CatalogList
{
    OrderSlots,
    Actors,
    Reserved
}

/// <summary>
/// Keeps the three free lists of object handles: their heads and counts,
/// allocating and freeing handles, and rebuilding the lists from the store.
/// </summary>
public sealed class CatalogFreeLists(DarkSun.Core.Objects.ObjectStore objects)
{
    /// <summary>
    /// Handles 5 to 519 are listed: 5 to 47 on OrderSlots, 48 to 319 on Actors, and 320 to 519 on
    /// Reserved.
    /// </summary>
    private const int FirstListed = 5;
    private const int EndListed = 520;
    private const int OrderSlotEnd = 48;
    private const int FirstReserved = 320;
    /// <summary>
    /// This value ends a list, marks an empty head, and is what Pop returns from an empty list.
    /// </summary>
    private const short NoEntry = 9999;

    private readonly DarkSun.Core.Objects.ObjectStore objects = objects;
    private readonly short[] _heads = [NoEntry, NoEntry, NoEntry];
    private readonly short[] _counts = new short[3];

    /// <summary>Set once saved list heads and counts have been restored.</summary>
    public bool Restored { get; private set; }

    public short Head(CatalogList list) => this._heads[(int)list];

    public void SetHead(CatalogList list, int head) => this._heads[(int)list] = (short)head;

    public short Count(CatalogList list) => this._counts[(int)list];

    public void SetCount(CatalogList list, int count) => this._counts[(int)list] = (short)count;

    /// <summary>
    /// Applies saved list heads and counts and marks the lists restored.
    /// </summary>
    public void Restore(short orderSlots, short reserved, short actors, short reservedCount, short actorsCount)
    {
        this._heads[0] = orderSlots;
        this._heads[2] = reserved;
        this._heads[1] = actors;

        // The order-slot count is left as it was.
        this._counts[2] = reservedCount;
        this._counts[1] = actorsCount;

        this.Restored = true;
    }

    /// <summary>Takes the entry at the head of the named list, or no-entry when it is empty.</summary>
    public int Pop(CatalogList list)
    {
        short head = this._heads[(int)list];

        if (head == NoEntry)
        {
            return NoEntry;
        }

        // Counts track occupied handles in a list's range, so taking one raises its count. Order
        // slots are not counted.
        if (list != CatalogList.OrderSlots)
        {
            this._counts[(int)list]++;
        }

        // While a handle is free, its entry's Index links to the next free handle. It is cleared
        // to 0 once the handle is taken.
        this._heads[(int)list] = (short)this.objects.Entry(head).Index;
        this.objects.SetIndex(head, 0);

        return head;
    }

    /// <summary>
    /// Rebuilds the three lists from the store: every empty handle is linked
    /// into the list of its handle range and every occupied one is counted.
    /// The order-slot count is left at zero.
    /// </summary>
    public void Rebuild()
    {
        this.Restored = false;

        foreach (CatalogList list in new[] { CatalogList.OrderSlots, CatalogList.Reserved, CatalogList.Actors })
        {
            this._heads[(int)list] = NoEntry;
            this._counts[(int)list] = 0;
        }

        // Handles are walked upwards and each free one goes on the front, so every list starts at
        // its highest free handle.
        for (int handle = FirstListed; handle < EndListed; handle++)
        {
            CatalogList list = handle < OrderSlotEnd
                ? CatalogList.OrderSlots
                : (handle < FirstReserved ? CatalogList.Actors : CatalogList.Reserved);

            if (objects.Entry(handle).Kind != 0)
            {
                this._counts[(int)list]++;
                continue;
            }

            this.objects.SetIndex(handle, this._heads[(int)list]);
            this._heads[(int)list] = (short)handle;
        }

        this._counts[(int)CatalogList.OrderSlots] = 0;
    }

    public int Allocate(int kind, int index)
    {
        // Only the Reserved list is drawn from. On an empty list 9999 comes back and the store is
        // left unchanged.
        int handle = Pop(CatalogList.Reserved);
        if (handle != NoEntry)
        {
            this.objects.SetEntry(handle, (DarkSun.Core.Objects.ObjectKind)(byte)kind, index);
        }

        return handle;
    }

    public void Free(int handle)
    {
        if (handle >= FirstReserved && handle < EndListed)
        {
            Push(handle, CatalogList.Reserved);
        }
        else
        {
            // Handles outside 320 to 519 only have their kind cleared and go on no list.
            this.objects.ClearKind(handle);
        }
    }

    public void Push(int handle, CatalogList list)
    {
        // Handles outside 5 to 519 are ignored.
        if (handle < FirstListed || handle >= EndListed)
        {
            return;
        }

        // A handle already on the list is not pushed again; the walk is
        // bounded by the entry count, so a list that loops back on itself
        // is caught here.
        int count = 0;
        short entry = this._heads[(int)list];

        while (entry != NoEntry)
        {
            if (entry == handle)
            {
                return;
            }

            if (++count > this.objects.Count)
            {
                throw new ScriptFatalException("A catalog free list loops back on itself.");
            }

            entry = (short)this.objects.Entry(entry).Index;
        }

        if (list != CatalogList.OrderSlots)
        {
            this._counts[(int)list]--;
        }

        // The kind is cleared before linking, so the handle reads as empty the moment it is
        // listed.
        this.objects.ClearKind(handle);

        int previous = this._heads[(int)list];
        this._heads[(int)list] = (short)handle;
        this.objects.SetIndex(handle, previous);
    }
}
