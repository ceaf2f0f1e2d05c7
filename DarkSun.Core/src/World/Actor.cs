/*
 * Bit flags and byte offsets for an actor record, plus an interface that prepares an actor's
 * bitmaps.
 */
namespace DarkSun.Core.World;

/// <summary>
/// Each flag is one bit, so 0x01 | 0x20 marks an actor as both Pending and Moving.
/// </summary>
public static class ActorFlags
{
    public const byte Pending = 0x01, Alternate = 0x04,
        Moving = 0x20, Hidden = 0x80;
}

public static class ActorRecordLayout
{
    public const int
        Flags = 0x00, VisibleIndex = 0x01, SpriteX = 0x03, SpriteY = 0x05,
        AnchorX = 0x07, AnchorY = 0x08, CachedX = 0x09, CachedY = 0x0b,
        Height = 0x0d, State = 0x0e, BitmapIndex = 0x0f, BitmapFrame = 0x11,
        AnimationState = 0x14, Command = 0x17, BitmapId = 0x18, Tick = 0x1c;
}

public interface IActorBitmaps
{
    void Prepare(int actor, bool noAnimation, int actorFlag4);
}
