namespace DarkSun.Core.World;

/// <summary>
/// The bitmap cache over the view, which only works within the view.
/// </summary>
public sealed class ViewportCaches {
    private readonly ActorBuilder _builder;
    private readonly VisibleObjects _visible;
    private readonly ActorTable _actors;
    private readonly IActorBitmaps _bitmaps;

    /// <summary>
    /// The 0x10 hide bit of a record's flags.
    /// </summary>
    private const byte HiddenFlag = 0x10;

    /// <summary>
    /// The 7 class bits.
    /// </summary>
    private const int ClassMask = 0x07;

    /// <summary>
    /// The 7 bits passed to every build.
    /// </summary>
    private const int BuildFlags = 0x07;

    /// <summary>
    /// The handle no bitmap slot uses.
    /// </summary>
    private const int NoHandle = -1;

    /// <summary>
    /// The 4 bit of the actor's flags carried down as the image's bitmap alternate.
    /// </summary>
    private const byte AlternateBitmapFlag = 0x04;

    /// <summary>
    /// The owner no image uses.
    /// </summary>
    private const int NoOwner = -1;

    /// <summary>
    /// The flags bit a hidden image carries.
    /// </summary>
    private const byte HiddenSprite = 0x80;

    /// <summary>
    /// The flags bits an object acts or moves with, which decide what to mark and what
    /// to leave.
    /// </summary>
    private const byte ActiveOrMoving = 0x21;

    /// <summary>
    /// The flags bit the caller may mark a drawn image with.
    /// </summary>
    private const byte DrawnMark = 0x08;

    /// <summary>
    /// The mask bit for the active objects.
    /// </summary>
    private const int MaskActive = 0x01;

    /// <summary>
    /// The mask bit for the others.
    /// </summary>
    private const int MaskStationary = 0x02;

    /// <summary>
    /// The mask bit for drawn images.
    /// </summary>
    private const int MaskMark = 0x04;

    /// <summary>
    /// Initializes an acquirer and painter over an engine's image builder, ordered
    /// view, actors and bitmap slots.
    /// </summary>
    /// <param name="builder">The image builder, which creates owners and rebuilds bitmaps.</param>
    /// <param name="visible">The ordered records the viewport is read through.</param>
    /// <param name="actors">The actors, which hold the slots the caller owns.</param>
    /// <param name="bitmaps">The renderer's bitmap slots.</param>
    public ViewportCaches(
        ActorBuilder builder,
        VisibleObjects visible,
        ActorTable actors,
        IActorBitmaps bitmaps) {
        _builder = builder;
        _visible = visible;
        _actors = actors;
        _bitmaps = bitmaps;
    }

    /// <summary>
    /// Builds images for what a viewport contains and ensures their bitmaps, and so
    /// decides in one pass what to acquire but never what to draw.
    /// </summary>
    /// <param name="viewX">The viewport's x-origin.</param>
    /// <param name="viewY">The viewport's y-origin.</param>
    /// <returns>The number of images newly built.</returns>
    public int Acquire(int viewX, int viewY) {
        (int start, int end, int left, int right) =
            _visible.InView(viewX, viewY, viewX + Viewport.Width - 1, viewY + Viewport.Height - 1);

        int built = 0;

        // Only records whose Y falls in the bracket are walked. InView also stores that bracket as
        // the Window, from viewX - 65 to viewX + 384 across.
        for (int index = start; index < end; index++) {
            ActorInView(index, left, right, ref built);
        }

        return built;
    }

    /// <summary>
    /// Builds the image of one entry when it lies in the bracket, ensures its bitmap,
    /// and so is the one per-entry decision the two passes share.
    /// </summary>
    private int ActorInView(int index, int left, int right, ref int built) {
        // Returns the owner whose bitmap is ensured, or NoOwner when the entry is out of the
        // bracket, hidden, not buildable or owned at 320 or above. X must be at least left and
        // below right, as 16-bit values.
        VisibleRecord record = _visible.Get(index);

        // An undisplayed image is neither bitmapped nor part of any frame.
        if ((short)record.X < left
            || (short)record.X >= right
            || (record.Flags & HiddenFlag) != 0) {
            return NoOwner;
        }

        int owner = record.Owner;

        // A negative owner is a record with no image yet. Its negation is the template Build gets,
        // as VisibleDropper stores it.
        if (owner < 0) {
            owner = _builder.Build(-owner, index, NoHandle, record.Flags & ClassMask, BuildFlags);

            // A failed build skips the entry without counting it.
            if ((short)owner < 0) {
                return NoOwner;
            }

            built++;
        } else if (owner >= 320) {
            return NoOwner;
        }

        // The bitmap is prepared only for an empty slot, so repeated passes over the same view do
        // not redo it.
        if (_actors.BitmapSlot(owner) == NoHandle) {
            _bitmaps.Prepare(
                owner,
                false,
                _actors.Flags(owner) & AlternateBitmapFlag);
        }

        return owner;
    }

    /// <summary>
    /// Walks the viewport the way the composed frame does, marking what is to be
    /// painted and clearing the mark on what is skipped, and ensures the bitmaps of
    /// each entry once.
    /// </summary>
    /// <param name="left">The viewport's left edge.</param>
    /// <param name="top">The viewport's top edge.</param>
    /// <param name="right">The viewport's right edge.</param>
    /// <param name="bottom">The viewport's bottom edge.</param>
    /// <param name="mask">1 paints the active objects, 2 the others, 4 marks what it paints and clears what it skips.</param>
    /// <returns>The number of images newly built.</returns>
    public int Draw(int left, int top, int right, int bottom, int mask) {
        (int start, int end, int bracketLeft, int bracketRight) =
            _visible.InView(left, top, right, bottom);

        // Draw only sets and clears marks and ensures bitmaps, and it builds images just as
        // Acquire does.
        int built = 0;

        for (int index = start; index < end; index++) {
            int owner = ActorInView(index, bracketLeft, bracketRight, ref built);

            if (owner == NoOwner) {
                continue;
            }

            // Flags are read after the build, so a newly built image counts too.
            byte flags = _actors.Flags(owner);

            // A hidden image is skipped with its mark left as it was.
            if ((flags & HiddenSprite) != 0) {
                continue;
            }

            // Mask 6 marks the stationary images and clears the mark on the active ones. Mask 1
            // sets and clears no mark.
            if ((flags & ActiveOrMoving) != 0) {
                if ((mask & MaskActive) == 0) {
                    if ((mask & MaskMark) != 0) {
                        _actors.SetFlags(owner, (byte)(flags & ~DrawnMark));
                    }

                    continue;
                }
            } else if ((mask & MaskStationary) == 0) {
                // A stationary image outside the mask keeps its mark.
                continue;
            }

            if ((mask & MaskMark) != 0) {
                _actors.SetFlags(owner, (byte)(flags | DrawnMark));
            }
        }

        return built;
    }
}
