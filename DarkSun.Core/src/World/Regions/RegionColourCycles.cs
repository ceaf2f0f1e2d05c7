namespace DarkSun.Core.World.Regions;

/// <summary>One three-byte entry of a region's 49-byte colour-cycle block.</summary>
public readonly record struct ColourCycle(byte Start, byte Count, byte Speed);

/// <summary>A region's colour-cycle block (298:13BA..3F07).</summary>
public sealed class RegionColourCycles
{
    public const int BlockSize = 49;
    public const int MusicSlotAt = 47;

    public void Read(byte[]? resource)
    {
        // A null resource clears the block. A short one overwrites only its own length, and the
        // rest keeps the earlier bytes.
        if (resource is null) Array.Clear(Block);
        else resource.AsSpan(0, Math.Min(resource.Length, BlockSize)).CopyTo(Block);
    }

    public byte[] Block { get; } = new byte[BlockSize];
    /// <summary>
    /// Cycle entry n spans bytes 3n to 3n+2, so entry 15 reaches into the music slot at 47 and
    /// entry 16 or higher runs past the block and throws.
    /// </summary>
    public byte MusicSlot => Block[MusicSlotAt];

    /// <summary>Cycle entries are zero-based, three bytes each.</summary>
    public ColourCycle Cycle(int index) => new(Block[index * 3], Block[index * 3 + 1],
        Block[index * 3 + 2]);
}

/// <summary>No display subsystem: the colours do not move.</summary>
public sealed class NullColourCycleService : IColourCycleService
{
    public static NullColourCycleService Instance { get; } = new();
    public void Start(int slot, byte first, byte count, ushort rate) { }
    public void Stop(int slot) { }
}
