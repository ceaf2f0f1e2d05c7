namespace DarkSun.Core.World.Inventory;

/// <summary>Reads piece bitmaps by resource id.</summary>
public interface IPieceBitmapResources
{
    IPieceBitmap Read(int resourceId, bool firstFrameOnly);
    int ObjectBitmap(int objectId);
}

/// <summary>Reads piece bitmaps by index.</summary>
public interface IPieceBitmapSource
{
    /// <summary>
    /// Takes an index, not a resource id, and has no first-frame option.
    /// </summary>
    IPieceBitmap Read(int index);
}
