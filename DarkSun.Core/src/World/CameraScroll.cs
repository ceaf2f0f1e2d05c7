namespace DarkSun.Core.World;

/// <summary>
/// Moves the viewport one step at a time over the 2048x1568 map, redrawing
/// the strips of the screen that a step opens up and walking the animation
/// slices in between.
/// </summary>
public sealed class CameraScroll(GameWorld world)
{
    /// <summary>The sentinel that stands for no direction.</summary>
    public const int NoDirection = 8;

    private const int ScrollStep = 32;
    private const int FollowStep = 16;
    private const int DrawStep = 4;
    private const int WindowWidth = 320;
    private const int WindowHeight = 200;

    /// <summary>The x and y offsets of the eight directions, with the no-direction sentinel last.</summary>
    private static readonly sbyte[] DirectionX = [0, 1, 1, 1, 0, -1, -1, -1, 0];
    /// <summary>
    /// The index is the direction, clockwise from up (0,-1) with y growing downwards. Index 8 is
    /// (0,0), so looking up NoDirection moves nowhere.
    /// </summary>
    private static readonly sbyte[] DirectionY = [-1, -1, 0, 1, 1, 1, 0, -1, 0];

    /// <summary>The strip a step puts up: 320 x 64 top and bottom, 64 x 200 at the sides.</summary>
    private const int StripLong = 320;
    private const int StripShort = 64;
    private const int StripTall = 200;

    private readonly GameWorld world = world;

    /// <summary>
    /// These accumulators track how far the slices have worked into the current strips. They are
    /// zeroed whenever the strips are redrawn.
    /// </summary>
    private ushort _verticalX;
    private ushort _verticalY;
    private ushort _horizontalX;
    private ushort _horizontalY;
    private ushort _cornerX;
    private ushort _cornerY;
    /// <summary>
    /// These are the increment and bound of the slice loop in Redraw, set by DrawStrips.
    /// </summary>
    private ushort _firstStep;
    private ushort _lastStep;

    /// <summary>
    /// The margins, relative to the window, that a followed point is kept
    /// within before the viewport steps.
    /// </summary>
    public short LeftMargin { get; set; } = 140;
    public short TopMargin { get; set; } = 70;
    public short RightMargin { get; set; } = 190;
    public short BottomMargin { get; set; } = 130;

    /// <summary>The distance the viewport moves per step.</summary>
    public short StepX { get; set; } = FollowStep;
    public short StepY { get; set; } = FollowStep;

    /// <summary>The distance each animation slice of a step covers.</summary>
    public short DrawStepX { get; set; } = DrawStep;
    public short DrawStepY { get; set; } = DrawStep;

    /// <summary>The slice stepper the strips go through; absent runs plain draws.</summary>
    public AnimationStepping? Stepping { get; set; }

    /// <summary>Told, with the direction of each step taken, after its strips and its last slice have gone up.</summary>
    public event Action<int>? Scrolled;

    /// <summary>Sets the steps the next scroll steps and strips are cut at.</summary>
    public void SetSteps(int drawStepX, int drawStepY, int stepX, int stepY)
    {
        DrawStepX = (short)drawStepX;
        DrawStepY = (short)drawStepY;
        StepX = (short)stepX;
        StepY = (short)stepY;
    }

    /// <summary>Whether the actor's cached position is on the screen right now.</summary>
    public bool Shows(int actor)
    {
        Viewport view = this.world.Engine.View;
        (ushort tileX, ushort tileY) = this.world.Actors.CachedPosition(actor);

        // The comparisons are strict, so a position exactly on an edge counts as off the screen.
        return tileX > (ushort)view.X
            && (ushort)(view.X + WindowWidth) > tileX
            && tileY > (ushort)view.Y
            && (ushort)(view.Y + WindowHeight) > tileY;
    }

    /// <summary>
    /// Scrolls in thirty-two-pixel steps until the actor sits in the middle of
    /// the screen, clamped to the map, then puts the camera back on its
    /// normal steps.
    /// </summary>
    public void ScrollToActor(int actor)
    {
        Viewport view = this.world.Engine.View;

        if (Shows(actor))
        {
            return;
        }

        (ushort actorX, ushort actorY) = this.world.Actors.CachedPosition(actor);

        // This centres the window and clears the low three bits. For example, actor x 1003 gives
        // 1003 - 160 = 843, which becomes 840.
        short x = (short)((short)(actorX - (WindowWidth / 2)) & ~7);
        short y = (short)((short)(actorY - (WindowHeight / 2)) & ~7);

        if (x < 0)
        {
            x = 0;
        }

        if (y < 0)
        {
            y = 0;
        }

        // 1728 is 2048 - 320 and 1368 is 1568 - 200: the last positions where the whole window
        // stays on the map.
        if ((short)(x + WindowWidth) > 2048)
        {
            x = 1728;
        }

        if ((short)(y + WindowHeight) > 1568)
        {
            y = 1368;
        }

        // Resetting ScrollStep makes the first Redraw see a change of direction and draw fresh
        // strips.
        SetSteps(ScrollStep, ScrollStep, ScrollStep, ScrollStep);
        view.ScrollStep = NoDirection;

        RouteBuilder builder = this.world.PathService.Builder;

        bool done;

        do
        {
            // Directions and the done test both work on the 32-pixel grid. The loop ends once the
            // viewport sits in the target's cell.
            int direction = builder.Direction(view.X / ScrollStep, view.Y / ScrollStep, x / ScrollStep, y / ScrollStep);

            if (Step(ref direction, x, y))
            {
                Redraw(direction);
                view.Pending = 0;
                done = x / ScrollStep == view.X / ScrollStep && y / ScrollStep == view.Y / ScrollStep;
            }
            else
            {
                // Step refuses when no step is needed or both axes are blocked at the map edge.
                // Stopping here keeps an unreachable target from looping forever.
                done = true;
            }
        }
        while (!done);

        // The viewport step goes back to 16. The draw steps become 16 in animation mode 0 and 4
        // otherwise.
        view.ScrollStep = NoDirection;
        SetSteps(
            this.world.CombatState.AnimationMode == 0 ? FollowStep : DrawStep,
            this.world.CombatState.AnimationMode == 0 ? FollowStep : DrawStep,
            FollowStep,
            FollowStep);
    }

    /// <summary>One scroll step towards the given map point: false when no step was needed.</summary>
    public bool Follow(ref int direction, int pixelX, int pixelY)
    {
        Viewport view = this.world.Engine.View;

        if (!Step(ref direction, pixelX, pixelY))
        {
            return false;
        }

        Redraw(direction);
        view.Pending = 0;

        return true;
    }

    /// <summary>
    /// One scroll step towards a point given relative to the viewport.
    /// </summary>
    public bool ScrollBy(int x, int y)
    {
        Viewport view = this.world.Engine.View;
        // The offsets are relative to the viewport and are turned into map coordinates for Follow.
        int direction = ScreenDirection.Of((short)x, (short)y);

        return Follow(ref direction, (short)(x + view.X), (short)(y + view.Y));
    }

    /// <summary>
    /// Moves the viewport one step in the direction given when the target
    /// needs it. The direction comes back trimmed to the axes that stay on
    /// the map; false when nothing moved.
    /// </summary>
    public bool Step(ref int direction, int targetX, int targetY)
    {
        Viewport view = this.world.Engine.View;

        if (!NeedsStep(direction, view.X, view.Y, (short)targetX, (short)targetY))
        {
            return false;
        }

        // Example with StepX 16: at view.X 1728 a rightward step gives right edge 2063. That axis
        // is dropped, so down-right (3) falls back to down (4), and right (2) falls back to 8,
        // which returns false.
        short x = (short)(view.X + (DirectionX[direction] * this.StepX));
        short y = (short)(view.Y + (DirectionY[direction] * this.StepY));

        // An axis that would take the window off the 2048x1568 map is
        // dropped, and the step falls back to the direction that is left.
        short right = (short)(x + (WindowWidth - 1));
        short bottom = (short)(y + (WindowHeight - 1));

        sbyte directionX = DirectionX[direction];
        sbyte directionY = DirectionY[direction];

        if ((directionX < 0 && x < 0) || (directionX > 0 && right >= 2048))
        {
            directionX = 0;
        }

        if ((directionY < 0 && y < 0) || (directionY > 0 && bottom >= 1568))
        {
            directionY = 0;
        }

        int fallback = 0;

        // All nine pairs of -1, 0 and 1 are in the table, so the search always ends at an index of
        // 8 or less.
        while (fallback < DirectionX.Length
            && (DirectionX[fallback] != directionX || DirectionY[fallback] != directionY))
        {
            fallback++;
        }

        if (fallback != direction)
        {
            direction = fallback;
            x = (short)(view.X + (DirectionX[fallback] * this.StepX));
            y = (short)(view.Y + (DirectionY[fallback] * this.StepY));
        }

        if (direction == NoDirection)
        {
            return false;
        }

        // The viewport is only written once the step is trimmed. A refused step leaves it
        // untouched.
        view.X = x;
        view.Y = y;

        return true;
    }

    /// <summary>
    /// Whether the point is off the window, or would come closer to a margin
    /// than allowed once a step in the given direction is taken.
    /// </summary>
    internal bool NeedsStep(int direction, short viewX, short viewY, short x, short y)
    {
        // A point outside the window always needs a step, whatever the direction.
        if (x < viewX || y < viewY || (short)(viewX + WindowWidth) < x || (short)(viewY + WindowHeight) < y)
        {
            return true;
        }

        // An out-of-range direction counts as no movement on both axes.
        sbyte directionX = (uint)direction < DirectionX.Length ? DirectionX[direction] : (sbyte)0;
        sbyte directionY = (uint)direction < DirectionY.Length ? DirectionY[direction] : (sbyte)0;

        // This is the point's position in the window as it would be after the step.
        short relativeX = (short)(x - viewX + (directionX * this.StepX));
        short relativeY = (short)(y - viewY + (directionY * this.StepY));

        // Each margin only triggers when the step is not already heading away from that side. With
        // the default margins, the point is kept within 140 to 190 across and 70 to 130 down.
        if (relativeX < this.LeftMargin && 1 > directionX)
        {
            return true;
        }

        if (relativeY < this.TopMargin && 1 > directionY)
        {
            return true;
        }

        if (relativeX > this.RightMargin && directionX > -1)
        {
            return true;
        }

        if (relativeY > this.BottomMargin && directionY > -1)
        {
            return true;
        }

        return relativeX < 0 || relativeX > WindowWidth || relativeY < 0 || relativeY > WindowHeight;
    }

    /// <summary>Whether the strip coordinates are adjusted for buffered drawing.</summary>
    public bool Buffers { get; set; } = true;

    /// <summary>Paints the strips the step opens up, then walks the slices it cut them into.</summary>
    private void Redraw(int direction)
    {
        Viewport view = this.world.Engine.View;

        // With animation resources disabled nothing is drawn and Scrolled is not raised.
        if (!this.world.Engine.Animations.ResourcesEnabled)
        {
            return;
        }

        // The buffer mask depends on the update mode.
        int buffers = this.world.Engine.Input.UpdateMode == 1 ? 6 : 7;

        // Strips are redrawn, and the accumulators zeroed, when the direction changes or an
        // accumulator would pass 64. Example with StepX 16 and DrawStepX 4: 52 gives 64 and is
        // kept, while 56 gives 68 and is redrawn.
        if (direction != view.ScrollStep
            || 64 < (ushort)(this._verticalX + this.StepX - this.DrawStepX)
            || 64 < (ushort)(this._horizontalY + this.StepY - this.DrawStepY))
        {
            view.ScrollStep = (short)direction;

            this._verticalX = this._verticalY = this._horizontalX = this._horizontalY = this._cornerX = this._cornerY = 0;

            DrawStrips(direction, view.X, view.Y, buffers);
        }

        AnimationStepping? stepping = this.Stepping;

        int released = 0;
        bool identify = this.world.Engine.Input.UpdateMode == 1;

        // Slices run from _firstStep to _lastStep in steps of _firstStep, so draw step 4 and step
        // 16 give four passes. A zero _firstStep skips the loop, which would otherwise never
        // advance.
        for (ushort slices = this._firstStep; slices <= this._lastStep && this._firstStep != 0; slices += this._firstStep)
        {
            // Each pass's released count is completed before the next pass. The last one is
            // completed after the loop.
            if (released > 0)
            {
                stepping?.Complete(released);
            }

            released = stepping?.Pass(view.X, view.Y, identify, out bool _, identify ? 1 : 0) ?? 0;

            this._horizontalX += (ushort)this.DrawStepX;
            this._horizontalY += (ushort)this.DrawStepY;
            this._verticalX += (ushort)this.DrawStepX;
            this._verticalY += (ushort)this.DrawStepY;
            this._cornerX += (ushort)this.DrawStepX;
            this._cornerY += (ushort)this.DrawStepY;

            // This stops the ushort counter from wrapping past 65535 and starting the loop over.
            if (slices + this._firstStep > ushort.MaxValue)
            {
                break;
            }
        }

        if (released > 0)
        {
            stepping?.Complete(released);
        }

        Scrolled?.Invoke(direction);
    }

    /// <summary>
    /// Draws the strips the step opens up: a horizontal strip for a vertical
    /// move, a vertical strip for a horizontal move and a corner for a diagonal.
    /// </summary>
    private void DrawStrips(int direction, short viewX, short viewY, int mask)
    {
        ViewportCaches? caches = this.world.Engine.View.Caches;

        int directionX = DirectionX[direction];
        int directionY = DirectionY[direction];

        // A vertical move opens a strip at the top when moving up, and at viewY + 200 - StepY when
        // moving down.
        if (directionY != 0)
        {
            short coordinateX = (short)(viewX - (directionX * this.StepX));
            short coordinateY = (short)(directionY < 1 ? viewY : viewY + WindowHeight - this.StepY);

            AdjustY(ref coordinateY, ref this._horizontalY, directionY);

            this._horizontalY += (ushort)this.DrawStepY;
            this._horizontalX += (ushort)this.DrawStepX;

            caches?.Draw(coordinateX, coordinateY, coordinateX + (StripLong - 1), coordinateY + (StripShort - 1), mask);

            // The last branch to run sets the slice bounds. A diagonal takes the larger draw step
            // and the larger step.
            this._firstStep = (ushort)this.DrawStepY;
            this._lastStep = (ushort)this.StepY;
        }

        if (directionX != 0)
        {
            short coordinateX = (short)(directionX < 1 ? viewX : viewX + WindowWidth - this.StepX);
            short coordinateY = (short)(viewY - (directionY * this.StepY));

            AdjustX(ref coordinateX, ref this._verticalX, directionX);

            this._verticalX += (ushort)this.DrawStepX;
            this._verticalY += (ushort)this.DrawStepY;

            caches?.Draw(coordinateX, coordinateY, coordinateX + (StripShort - 1), coordinateY + (WindowHeight - 1), mask);

            this._firstStep = (ushort)this.DrawStepX;
            this._lastStep = (ushort)this.StepX;

            if (directionY != 0)
            {
                short coordinateX3 = (short)(directionX < 1 ? viewX : viewX + WindowWidth - this.StepX);
                short coordinateY3 = (short)(directionY < 1 ? viewY : viewY + WindowHeight - this.StepY);

                AdjustX(ref coordinateX3, ref this._cornerX, directionX);
                AdjustY(ref coordinateY3, ref this._cornerY, directionY);

                this._cornerX += (ushort)this.DrawStepX;
                this._cornerY += (ushort)this.DrawStepY;

                caches?.Draw(coordinateX3, coordinateY3, coordinateX3 + (StripShort - 1), coordinateY3 + (StripShort - 1), mask);

                this._firstStep = Math.Max((ushort)this.DrawStepX, (ushort)this.DrawStepY);
                this._lastStep = Math.Max((ushort)this.StepX, (ushort)this.StepY);
            }
        }
    }

    /// <summary>
    /// Adjusts a strip coordinate and its accumulator through the strip
    /// helper, with the step of the axis.
    /// </summary>
    private void AdjustX(ref short coordinate, ref ushort accumulator, int direction)
    {
        Adjust(ref coordinate, ref accumulator, direction, this.StepX);
    }

    private void AdjustY(ref short coordinate, ref ushort accumulator, int direction)
    {
        Adjust(ref coordinate, ref accumulator, direction, this.StepY);
    }

    private void Adjust(ref short coordinate, ref ushort accumulator, int direction, short step)
    {
        // The accumulator travels through a short, and the casts keep its 16-bit pattern both
        // ways.
        short move = (short)accumulator;

        ScrollStrip.Adjust(this.Buffers, step, (sbyte)direction, ref coordinate, ref move);

        accumulator = (ushort)move;
    }
}
