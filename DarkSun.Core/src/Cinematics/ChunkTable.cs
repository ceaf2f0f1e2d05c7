namespace DarkSun.Core.Cinematics;

/// <summary>
/// The length and the frame count of each chunk of a resource.
/// </summary>
public sealed class ChunkTable
{
    public const int Entries = 256;

    /// <summary>
    /// One slot past Entries, so index 256 is kept. Indexes outside 0 to 256 read 0 and ignore
    /// writes.
    /// </summary>
    private readonly ushort[] _sizes = new ushort[257];
    private readonly ushort[] _frames = new ushort[257];

    public ushort Size(int index) => (uint)index < _sizes.Length ? _sizes[index] : (ushort)0;

    public ushort Frames(int index) => (uint)index < _frames.Length ? _frames[index] : (ushort)0;

    public void Set(int index, ushort size, ushort frames)
    {
        if ((uint)index < _sizes.Length)
        {
            _sizes[index] = size;
            _frames[index] = frames;
        }
    }
}
