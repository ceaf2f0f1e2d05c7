namespace DarkSun.Presentation;

/// <summary>
/// The surface table: 256 slots, each either an image of its own with
/// an allocation in a paragraph arena, or a window onto another surface
/// that owns no memory. A handle is the index of its slot; 65535 is the
/// invalid handle.
/// </summary>
public sealed class GraphicsSurfaces
{
    public const int SlotCount = 256;

    private const ushort FreeFlag = 0x80;
    private const ushort SubSurfaceFlag = 0x40;
    private const ushort ReservedFlag = 0x20;

    // The largest image, in bytes, a create accepts.
    private const ushort MaxPlanarBytes = 0x3E80;

    private readonly ushort[] _base = new ushort[SlotCount];
    private readonly ushort[] _size = new ushort[SlotCount];
    private readonly short[] _left = new short[SlotCount];
    private readonly short[] _top = new short[SlotCount];
    private readonly short[] _right = new short[SlotCount];
    private readonly short[] _bottom = new short[SlotCount];
    private readonly ushort[] _flags = new ushort[SlotCount];

    /// <summary>
    /// The optional move callback is told whenever an allocation slides
    /// down in the arena, as old base, new base and paragraphs.
    /// </summary>
    public GraphicsSurfaces(
        ushort arenaNext,
        ushort arenaLimit,
        Action<ushort, ushort, ushort>? move = null)
    {
        ArenaNext = arenaNext;
        ArenaLimit = arenaLimit;
        Move = move;
        Array.Fill(_flags, FreeFlag);

        // Handles 0 and 1 start out allocated.
        _flags[0] = _flags[1] = 0;
    }

    /// <summary>
    /// The next free paragraph of the arena. A create advances it; a
    /// delete takes the freed paragraphs back and slides the allocations
    /// that followed down over them.
    /// </summary>
    public ushort ArenaNext { get; private set; }

    /// <summary>The ceiling creates check before advancing the floor to it.</summary>
    public ushort ArenaLimit { get; }

    private Action<ushort, ushort, ushort>? Move { get; }

    /// <summary>
    /// Creates a surface of its own over freshly allocated arena. The
    /// left and right edges are in columns, four to a byte. Returns the
    /// invalid handle when no slot is free, the image is too large or
    /// the arena cannot hold it.
    /// </summary>
    public ushort Create(short left, short top, short right, short bottom)
    {
        int slot = FreeSlot();
        if (slot < 0)
        {
            return ushort.MaxValue;
        }

        // Width in bytes; columns are shifted down by two because four share a byte.
        ushort width = (ushort)(((ushort)right >> 2) - ((ushort)left >> 2) + 1);
        ushort rows = (ushort)(bottom - top + 1);
        uint bytes = (uint)width * rows;
        // The high half is checked first. Without it, a product over 65535 would be truncated and
        // could slip under the limit.
        if (bytes >> 16 != 0 || (ushort)bytes > MaxPlanarBytes)
        {
            return ushort.MaxValue;
        }

        ushort paragraphs = (ushort)(((ushort)bytes + 15) >> 4);
        ushort end = (ushort)(ArenaNext + paragraphs);
        if (end > ArenaLimit)
        {
            return ushort.MaxValue;
        }

        // The arena is a bump allocator. Each create takes the paragraphs directly above the
        // previous one.
        _base[slot] = ArenaNext;
        ArenaNext = end;
        _size[slot] = paragraphs;
        _left[slot] = left;
        _top[slot] = top;
        _right[slot] = right;
        _bottom[slot] = bottom;
        _flags[slot] = 0;
        return (ushort)slot;
    }

    /// <summary>
    /// Creates a window surface nested inside the given surface. Its base
    /// records the root's handle doubled, and its bounds are the caller's
    /// own. Returns the invalid handle when no slot is free or the
    /// rectangle reaches outside the parent.
    /// </summary>
    public ushort CreateSub(ushort parent, short left, short top, short right, short bottom)
    {
        int slot = FreeSlot();
        if (slot < 0)
        {
            return ushort.MaxValue;
        }

        // The base holds the root handle doubled, not an address, and Root halves it back. Because
        // the root is recorded, a nested window needs only one hop.
        _base[slot] = (ushort)(Root(parent) * 2);
        _size[slot] = 0;

        // Bounds are checked against the given parent, not its root.
        if (left < _left[parent]) { return ushort.MaxValue; }
        _left[slot] = left;

        if (top < _top[parent]) { return ushort.MaxValue; }
        _top[slot] = top;

        if (right > _right[parent]) { return ushort.MaxValue; }
        _right[slot] = right;

        if (bottom > _bottom[parent]) { return ushort.MaxValue; }
        _bottom[slot] = bottom;

        _flags[slot] = SubSurfaceFlag;
        return (ushort)slot;
    }

    /// <summary>
    /// Follows a window back to the slot that owns its pixels.
    /// </summary>
    public ushort Root(ushort handle)
    {
        while ((_flags[handle] & SubSurfaceFlag) != 0)
        {
            handle = (ushort)(_base[handle] >> 1);
        }

        return handle;
    }

    /// <summary>
    /// Makes the given surface the active one and its root the backing
    /// one, and returns the backing surface's base.
    /// </summary>
    public ushort Select(ushort handle)
    {
        Active = ViewOf(handle);
        Backing = ViewOf(Root(handle));
        return Backing.Base;
    }

    public readonly record struct SurfaceView(
        ushort Base,
        ushort Aux,
        short Left,
        short Top,
        short Right,
        short Bottom,
        ushort Pitch,
        ushort Height,
        ushort Flags);

    // The last surface selected, and its root.
    public SurfaceView Active { get; private set; }

    public SurfaceView Backing { get; private set; }

    private SurfaceView ViewOf(ushort handle) =>
        new(
            Base: _base[handle],
            Aux: _size[handle],
            Left: _left[handle],
            Top: _top[handle],
            Right: _right[handle],
            Bottom: _bottom[handle],
            Pitch: (ushort)((ushort)_right[handle] / 4 - (ushort)_left[handle] / 4 + 1),
            Height: (ushort)(_bottom[handle] - _top[handle] + 1),
            Flags: _flags[handle]);

    public short Left(ushort handle) => _left[handle];

    public short Right(ushort handle) => _right[handle];

    public short Top(ushort handle) => _top[handle];

    public short Bottom(ushort handle) => _bottom[handle];

    /// <summary>
    /// Moves one edge of a surface's bounds without touching its
    /// allocation.
    /// </summary>
    public void SetLeft(ushort handle, short value) => _left[handle] = value;

    public void SetRight(ushort handle, short value) => _right[handle] = value;

    public void SetTop(ushort handle, short value) => _top[handle] = value;

    public void SetBottom(ushort handle, short value) => _bottom[handle] = value;

    public bool IsAllocated(ushort handle) => (_flags[handle] & FreeFlag) == 0;

    public ushort Paragraphs(ushort handle) => _size[handle];

    public ushort Base(ushort handle) => _base[handle];

    /// <summary>
    /// Releases a surface. Handles 0 and 1 are kept and returned as
    /// given; any other handle is deleted and -1 comes back.
    /// </summary>
    public int Release(short handle)
    {
        // Negative handles, such as -1 for a page never opened, come back unchanged.
        if (handle <= 1)
        {
            return handle;
        }

        Delete((ushort)handle);
        return -1;
    }

    /// <summary>
    /// Frees a slot that is neither free already nor reserved. A surface
    /// of its own also gives its paragraphs back to the arena, and every
    /// allocation that followed it slides down to close the gap.
    /// </summary>
    public void Delete(ushort handle)
    {
        // Makes a second delete a no-op, so paragraphs are never returned twice.
        if ((_flags[handle] & (FreeFlag | ReservedFlag)) != 0)
        {
            return;
        }

        _flags[handle] |= FreeFlag;
        // A window owns no paragraphs, so the arena is untouched.
        if ((_flags[handle] & SubSurfaceFlag) != 0)
        {
            return;
        }

        ushort paragraphs = _size[handle];
        // Example: A at 100 with 10 paragraphs, B at 110 with 5, next 115. Deleting A sets next to
        // 105. B then slides to 100, ending at 105.
        ArenaNext -= paragraphs;
        ushort end = (ushort)(_base[handle] + paragraphs);

        bool found;
        // The scan restarts from slot 0 after every slide. The allocation that follows is found by
        // address, not by slot order.
        do
        {
            found = false;
            for (var slot = 0; slot < SlotCount; slot++)
            {
                // Windows are skipped because their base holds a handle, not an address.
                if ((_flags[slot] & (FreeFlag | SubSurfaceFlag | ReservedFlag)) == 0
                    && _base[slot] == end)
                {
                    ushort start = _base[slot];
                    _base[slot] = (ushort)(start - paragraphs);
                    // Runs after the base is updated. Slides happen in rising address order, and
                    // each new base is below the old one.
                    Move?.Invoke(start, _base[slot], _size[slot]);
                    end = (ushort)(start + _size[slot]);
                    found = true;
                    break;
                }
            }
        } while (found);
    }

    /// <summary>
    /// Always the lowest free slot.
    /// </summary>
    private int FreeSlot()
    {
        for (var slot = 0; slot < SlotCount; slot++)
        {
            if ((_flags[slot] & FreeFlag) != 0)
            {
                return slot;
            }
        }

        return -1;
    }
}
