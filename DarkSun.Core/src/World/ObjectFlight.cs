using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// ovr141:283C PathReverbToObject: an actor flies along a line toward a target
/// point, drawn frame by frame into the flight screen.
/// </summary>
public sealed class ObjectFlight
{
    private GameWorld world;
    private AnimationStepping stepping;
    private IFlightScreen screen;

    /// <summary>WORLD_MAX_X and WORLD_MAX_Y.</summary>
    private const int LastX = 2047;

    /// <summary>WORLD_MAX_X and WORLD_MAX_Y.</summary>
    private const int LastY = 1567;

    /// <summary>var_3C6 is 600 words.</summary>
    private const int BufferBytes = 1200;

    /// <summary>var_3C0's stride.</summary>
    private const int DirectionShift = 4;

    /// <summary>_flags bit 4: owned by an area — bmp_NPC's gate in 283C.</summary>
    private const byte HiddenRecord = 16;

    /// <summary>_flags bit 7: reversed.</summary>
    private const byte MirroredRecord = 128;

    /// <summary>bMoveActors.</summary>
    private const byte MovedFlag = 32;

    /// <summary>Animate's rectangle index: the mover.</summary>
    private const int FirstRectangle = 0;

    private readonly LinePoints _lines;
    private readonly ushort[] _buffer;

    public ObjectFlight(GameWorld world, AnimationStepping stepping, IFlightScreen screen, LinePoints? lines = null)
    {
        this.world = world;
        this.stepping = stepping;
        this.screen = screen;
        _lines = lines ?? new LinePoints();
        // The buffer is 600 words, which is BufferBytes.
        _buffer = new ushort[600];                          // var_3C6
    }

    /// <summary>sub_34484 with an actor's sprite center.</summary>
    public void FlyToActor(int actor, int target, int scale)
    {
        (short originX, short originY) = world.Actors.SpriteOrigin(target);
        (sbyte width, sbyte height) = world.Actors.BitmapSize(target);
        // The target is the sprite's center, using integer halves; for example, width 15 adds 7.
        FlyTo(actor, (short)(originX + width / 2), (short)(originY + height / 2), scale);
    }

    /// <summary>sub_34484(actor, target x, target y, shift).</summary>
    public void FlyTo(int actor, int targetX, int targetY, int scale)
    {
        ActorTable actors = world.Actors;
        Viewport view = world.Engine.View;
        var multiplier = (byte)scale;

        // .text:2E8C: the target held inside the world.
        targetX = Hold((short)targetX, LastX);
        targetY = Hold((short)targetY, LastY);

        // 2B3F..2B66: the mover is made visible.
        SetRecordFlags(actor, flags => (byte)(flags | 16));

        // 2B68: an offscreen mover centers the view.
        (short originX, short originY) = actors.SpriteOrigin(actor);
        if (!Within(originX, originY, actors.BitmapSize(actor).Item1, actors.BitmapSize(actor).Item2, view))
        {
            view.CenterOn(actor, 1);
        }

        // The line between the positions in scaled units is walked toward the target.
        (ushort[] points, int x, int y, int destinationX, int destinationY) = Line(actor, targetX, targetY, multiplier);

        // .text:2CC7: the direction's angle picks the command.
        ActorAnimations animations = world.Engine.Animations;
        animations.Materialize(actor);
        // The angle shifted right by DirectionShift selects the command entry.
        animations.SetCommand(actor, (byte)Selector(actors.Animation(actor),
            world.Areas.Angle(x, y, destinationX, destinationY) >> DirectionShift));

        // If the screen does not open, the flight ends with the command set but without moving the
        // actor.
        screen.Present();
        if (!screen.Open())
        {
            screen.Close();
            return;
        }

        int walk = 0;
        var mirrored = false;
        do
        {
            // Flag 1 is set on the mover before every animation frame.
            actors.SetFlags(actor, (byte)(actors.Flags(actor) | 1));
            stepping.Animate(view.X, view.Y, (short)(view.X + 320), (short)(view.Y + 200), actor, 0);

            // .text:2D1B: the full-resolution position, cached and resorted into
            // the visible records (sub_38D1F).
            int grid = points[walk];
            // The points alternate x and y. An x of 999 ends the flight early, closing the screen
            // without the final redraw.
            y = points[walk + 1];
            x = grid;
            if (x == 999)
            {
                screen.Close();
                return;
            }
            // The points are in scaled units; for example, scale 4 turns point (10, 20) into
            // position (40, 80).
            actors.SetCachedPosition(actor, (ushort)(x * multiplier), (ushort)(y * multiplier));
            var slot = (ushort)actors.VisibleIndex(actor);
            // The visible record is placed again after each position change so that its sort order
            // follows the mover.
            world.Resolver.Visible.Set(slot, world.Placer.Resync(actor, world.Resolver.Visible.Get(slot)));

            bool shown = Show(actor, view, ref mirrored);
            if (shown)
            {
                // The walk advances only when a frame was drawn; otherwise Reposition restarts it
                // at 0 on a new line.
                walk += 2;
            }

            // .text:2DB4: an undrawn or offscreen mover rebuilds the line after
            // the camera follows.
            (originX, originY) = actors.SpriteOrigin(actor);
            (sbyte width, sbyte height) = actors.BitmapSize(actor);
            if (!shown || !Within(originX, originY, width, height, view))
            {
                (points, x, y, destinationX, destinationY) = Reposition(actor, view, targetX, targetY, multiplier);
                walk = 0;
            }
        } while (x != destinationX || y != destinationY);

        // 2F1C..2F27: redraw the screen and present it.
        view.Redraw();
        screen.Present();
        screen.Close();
    }

    private static int Hold(short value, int last)
    {
        return System.Math.Clamp(value, 0, last);      // 2E8A/2E94
    }

    private static bool Within(short originX, short originY, int extentX, int extentY, Viewport view)
    {
        return originX <= (short)(view.X + 320) && (short)(originX + extentX) >= view.X
            && originY <= (short)(view.Y + 200) && (short)(originY + extentY) >= view.Y;
    }

    private void SetRecordFlags(int actor, Func<byte, byte> change)
    {
        VisibleObjects visible = world.Resolver.Visible;
        var slot = (ushort)world.Actors.VisibleIndex(actor);
        VisibleRecord record = visible.Get(slot);
        visible.Set(slot, record with { Flags = change(record.Flags) });
    }

    private (ushort[] Points, int X, int Y, int DestinationX, int DestinationY) Line(int actor, int targetX, int targetY, byte multiplier)
    {
        // Only the low byte of the scale is used, so a scale of 256 also ends here.
        if (multiplier == 0)
        {
            throw new ScriptFatalException("The flight's scale divides by zero.");
        }
        (ushort positionX, ushort positionY) = world.Actors.CachedPosition(actor);
        // For example, position 1000 at scale 3 becomes 333; the remainder is dropped.
        int x = (ushort)(positionX / multiplier);
        int y = (ushort)(positionY / multiplier);
        int destinationX = (ushort)(targetX / multiplier);
        int destinationY = (ushort)(targetY / multiplier);
        _lines.SetBuffer(_buffer, BufferBytes);
        ushort[] points = _lines.Generate(x, y, destinationX, destinationY);
        return (points, x, y, destinationX, destinationY);
    }

    /// <summary>Animate's slot index.</summary>
    private ushort Selector(short slot, int direction)
    {
        AnimationCache? cache = world.Engine.Animations.Cache;
        // With no cache, or a slot outside 0 to 63, selector 0 is used.
        if (cache is null || (uint)slot >= 64)
        {
            return 0;
        }
        return cache.Selector(slot, direction);
    }

    /// <summary>Clips the union of the mover's old and new rectangles to the
    /// view and hands one frame to the screen; false when it lies outside.</summary>
    private bool Show(int actor, Viewport view, ref bool mirrored)
    {
        // .text:2F28: both sprite rectangles clipped to the view.
        ActorTable actors = world.Actors;
        (short originX, short originY) = actors.SpriteOrigin(actor);
        (sbyte width, sbyte height) = actors.BitmapSize(actor);
        UpdateRect rect = stepping.Rectangles[FirstRectangle];
        // The frame covers the union of Animate's old rectangle and the new sprite, relative to
        // the view.
        short x1 = (short)(System.Math.Min(originX, rect.X) - view.X);
        short y1 = (short)(System.Math.Min((short)rect.Y, originY) - view.Y);
        short x2 = (short)(System.Math.Max(originX + width, rect.X + rect.Width) - view.X);
        short y2 = (short)(System.Math.Max(originY + height, rect.Y + rect.Height) - view.Y);
        x1 = System.Math.Max(x1, (short)0);
        y1 = System.Math.Max(y1, (short)0);
        // The right and bottom edges are clipped to 319 and 199, and a union that starts past them
        // draws nothing.
        if (x2 > 319)
        {
            x2 = 319;
            if (x1 > 319)
            {
                return false;
            }
        }
        if (y2 > 199)
        {
            y2 = 199;
            if (y1 > 199)
            {
                return false;
            }
        }

        // .text:2FC3: the moved flag; .text:2FFA: the frame's mirroring flag.
        actors.SetFlags(actor, (byte)(actors.Flags(actor) | MovedFlag));
        // Mirroring is carried across frames, so once a frame is mirrored, every later frame of
        // this flight is mirrored too.
        mirrored |= (world.Resolver.Visible.Get((ushort)actors.VisibleIndex(actor)).Flags & MirroredRecord) != 0;

        screen.Frame(new FlightFrame(x1, y1, x2, y2, actor,
            (short)(originX - view.X), (short)(originY - view.Y),
            actors.BitmapSlot(actor), actors.BitmapFrame(actor), mirrored));
        return true;
    }

    /// <summary>Moves the camera to the target, holds the mover inside the
    /// view, places it again, redraws and presents, then rebuilds the line.</summary>
    private (ushort[] Points, int X, int Y, int DestinationX, int DestinationY) Reposition(
        int actor, Viewport view, int targetX, int targetY, byte multiplier)
    {
        ActorTable actors = world.Actors;
        // The camera moves to the target first, and the mover is then held inside that new view.
        view.SetCamera(targetX, targetY, 0);

        (ushort positionX, ushort positionY) = actors.CachedPosition(actor);

        // The mover is held into the visible picture.
        positionX = Between(positionX, (ushort)view.X, (ushort)(view.X + 320));
        positionY = Between(positionY, (ushort)view.Y, (ushort)(view.Y + 200));
        actors.SetCachedPosition(actor, positionX, positionY);
        world.Placer.Place(actor, positionX, positionY);

        actors.SetFlags(actor, (byte)(actors.Flags(actor) | MovedFlag));
        view.Redraw();
        screen.Present();
        // The line is rebuilt from the held position, so the walk starts again at 0.
        return Line(actor, targetX, targetY, multiplier);
    }

    private static ushort Between(ushort position, ushort low, ushort high)
    {
        // The high bound is tested first, so when low exceeds high, the result is high.
        return position > high ? high : (position < low ? low : position);
    }
}
