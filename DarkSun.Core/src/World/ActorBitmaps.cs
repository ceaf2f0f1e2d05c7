namespace DarkSun.Core.World;

/// <summary>
/// The bitmap slots the actors draw from. An actor's slot (record bytes
/// 15-16, -1 for none) indexes this table, which holds the bitmap id each
/// slot was loaded for; frame counts and sizes come from the installed
/// <see cref="IBitmapSizes"/>. Nothing loads while resources are disabled.
/// </summary>
public sealed class ActorBitmaps(ActorTable actors, Func<IBitmapSizes> sizes, Func<uint> clock, Func<bool> resourcesEnabled)
    : IActorBitmaps
{
    private const short NoSlot = -1;
    private readonly List<int> _bitmaps = [];
    private int _walls = NoSlot;

    /// <summary>
    /// Gives the actor the slot of its bitmap, the next id when the alternate flag is passed, or
    /// no slot when the bitmap is missing. Unless an animation command sets them, the current
    /// frame and its size are taken from the bitmap too.
    /// </summary>
    public void Prepare(int actor, bool noAnimation, int actorFlag4)
    {
        if (!resourcesEnabled()) return;
        int slot = Load(actors.BitmapId(actor) + (actorFlag4 != 0 ? 1 : 0));
        actors.SetBitmapSlot(actor, (short)slot);
        if (slot == NoSlot || noAnimation) return;
        // A frame past the bitmap's own falls back to the first.
        byte frame = actors.BitmapFrame(actor) < FrameCount(slot) ? actors.BitmapFrame(actor) : (byte)0;
        actors.SetBitmapFrame(actor, frame);
        var (width, height) = FrameBytes(slot, frame);
        actors.SetBitmapSize(actor, width, height);
    }

    /// <summary>The frames of a slot's bitmap, 0 for no slot.</summary>
    public int FrameCount(int slot) => sizes().FrameCount(BitmapOf(slot)) ?? 0;

    /// <summary>A frame's width and height as the actor record's bytes hold them.</summary>
    public (byte Width, byte Height) FrameBytes(int slot, int frame)
        => sizes().FrameSize(BitmapOf(slot), frame) is { } size ? ((byte)size.Width, (byte)size.Height) : ((byte)0, (byte)0);

    /// <summary>The bitmap id a slot holds, -1 for none.</summary>
    public int BitmapOf(int slot) => (uint)slot < (uint)_bitmaps.Count ? _bitmaps[slot] : NoSlot;

    /// <summary>Empties every slot; the actors' slot words are the caller's to reset.</summary>
    public void Clear()
    {
        _bitmaps.Clear();
        _walls = NoSlot;
    }

    /// <summary>Takes the region's wall copies when the image source holds them.</summary>
    public void LoadRegionWalls(int region)
    {
        if (resourcesEnabled() && sizes().WallSize(region) is not null) _walls = region;
    }

    /// <summary>
    /// Loads the bitmap of every visible record: the built actors still without a slot, and for
    /// an unbuilt record the bitmap of its template.
    /// </summary>
    public void LoadVisible(VisibleObjects visible, Func<int, int?> templateBitmap)
    {
        for (int index = 0; index < visible.Count; index++)
        {
            short owner = visible.Owner(index);
            if (owner >= ActorTable.Capacity) continue;
            if (owner >= 0)
            {
                if (actors.BitmapSlot(owner) == NoSlot) Prepare(owner, false, actors.Flags(owner) & ActorFlags.Alternate);
            }
            else if (resourcesEnabled() && templateBitmap(-owner) is { } bitmap) Load(bitmap);
        }
    }

    /// <summary>The slot holding the bitmap, loading it into a new one; no slot when it is missing.</summary>
    private int Load(int bitmap)
    {
        int slot = _bitmaps.IndexOf(bitmap);
        if (slot >= 0) return slot;
        if (sizes().FrameCount(bitmap) is null) return NoSlot;
        _bitmaps.Add(bitmap);
        return _bitmaps.Count - 1;
    }
}
