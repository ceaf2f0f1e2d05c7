namespace DarkSun.Core.World;

/// <summary>
/// sub_3E252 (ovr122): which object a reference point is in, scanning the visible
/// records front to back, first match.
/// </summary>
public sealed class ObjectAtPoint
{
    private GameWorld world;
    private IBitmapData bitmaps;

    /// <summary>Nothing.</summary>
    public const int None = -1;

    /// <summary>Rec_Visible._flags bit 4: hidden, not drawn (as the renderer and the view caches read it).</summary>
    private const byte Hidden = 16;

    /// <summary>Rec_Visible._flags bit 7: reversed, for the mirrored attributes.</summary>
    private const byte Mirrored = 128;

    /// <summary>image_dir_type.bitmap_slot_number when there is no bitmap.</summary>
    private const short NoBitmap = -1;

    /// <summary>view_type, ovr141: whole-view frame size.</summary>
    private const short FullView = 3;

    /// <summary>VIEW_WIDTH and VIEW_HEIGHT.</summary>
    private const int Width = 320;

    /// <summary>VIEW_WIDTH and VIEW_HEIGHT.</summary>
    private const int Height = 200;

    public ObjectAtPoint(GameWorld world, IBitmapData data)
    {
        this.world = world;
        bitmaps = data;
    }

    /// <summary>
    /// sub_3E252(viewport, x, y): the object whose sprite rectangle contains the
    /// point; None when there is none, when animation commands are disabled, or
    /// when the bitmap resource is missing.
    /// </summary>
    public int Find(int viewX, int viewY, int x, int y)
    {
        ActorAnimations animations = world.Engine.Animations;
        if (!animations.CommandsEnabled)
        {
            return None;
        }

        ActorTable actors = world.Actors;
        VisibleObjects visible = world.Resolver.Visible;
        (int lowest, int highest, int left, int right) = visible.InView(
            viewX, viewY, (short)(viewX + Width), (short)(viewY + Height)); // .text:E383
        visible.ScanCursor = (short)highest;

        short pointX = (short)x;                        // unk_2FC90
        short pointY = (short)y;                        // unk_2FC8E

        // Records scanned front (high index) to back.
        for (int index = highest - 1; index >= lowest; index--)
        {
            VisibleRecord record = visible.Get(index);
            if (record.Owner < 0)                       // Rec_Visible._object_index
            {
                continue;
            }
            // Records whose X lies outside the left-to-right range that InView returns are skipped
            // without a lookup.
            if ((short)record.X < left || (short)record.X > right)
            {
                continue;
            }
            int actor = record.Owner;
            if ((record.Flags & Hidden) != 0 || actors.BitmapSlot(actor) == NoBitmap)
            {
                continue;
            }
            (sbyte width, sbyte height) = actors.BitmapSize(actor);
            (short originX, short originY) = actors.SpriteOrigin(actor);
            short spriteX = (short)(originX - viewX);                   // word_2FC92
            // Z is subtracted so that a raised sprite is hit where it is drawn.
            short spriteY = (short)(originY - viewY - actors.Z(actor)); // word_2FC94

            // Both edges are inclusive; for example, spriteX 0 with width 10 accepts x values from
            // 0 to 10.
            if (spriteX > pointX || (short)(spriteX + width) < pointX
                || spriteY > pointY || (short)(spriteY + height) < pointY)
            {
                continue;
            }
            // With resources disabled or update mode 3, the rectangle alone decides the hit.
            if (!animations.ResourcesEnabled || world.Engine.Input.UpdateMode == 3)
            {
                return actor;
            }

            int bitmapIndex = world.Bitmaps.BitmapOf(actors.BitmapSlot(actor));
            byte[]? data;
            // A missing bitmap ends the whole search with None instead of moving on to the next
            // record.
            if (bitmapIndex < 0 || (data = bitmaps.Resource(bitmapIndex)) is null)
            {
                return None;
            }
            // bMirageSet: mirror the pixel before the hit test.
            short testX = pointX;
            if ((record.Flags & Mirrored) != 0)
            {
                // The point is mirrored about the sprite's center; for example, spriteX 100 and
                // width 20 give center 110, and point 105 becomes 114.
                short center = (short)(spriteX + width / 2);
                testX = (short)(center + (short)(center - pointX) - 1);
            }
            if (SpriteHit.Test(data, actors.BitmapFrame(actor), spriteX, spriteY,
                testX, pointY))
            {
                return actor;
            }
        }
        return None;
    }

    /// <summary>sub_3E252 with the viewport registers.</summary>
    public int FindInView(int point)
    {
        // point packs x in the low and y in the high word.
        Viewport view = world.Engine.View;
        // For example, the packed value 0x00640032 gives x 50 and y 100.
        return Find(view.X, view.Y, (short)point, (short)(point >> 16));
    }
}
