namespace DarkSun.Core.World;

/// <summary>
/// The sizes of the loaded image resources: frames of a bitmap, a frame's
/// pixel size, a bitmap's byte size and a wall copy's byte size; null where
/// the resource is missing.
/// </summary>
public interface IBitmapSizes
{
    int? FrameCount(int bitmap);

    (int Width, int Height)? FrameSize(int bitmap, int frame);

    int? ResourceSize(int bitmap);

    int? WallSize(int wall);
}

/// <summary>Sizes before any image source is installed: every resource is missing.</summary>
public sealed class NoBitmapSizes : IBitmapSizes
{
    public static NoBitmapSizes Instance { get; } = new();

    public int? FrameCount(int bitmap) => null;

    public (int Width, int Height)? FrameSize(int bitmap, int frame) => null;

    public int? ResourceSize(int bitmap) => null;

    public int? WallSize(int wall) => null;
}
