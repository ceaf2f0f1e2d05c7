/*
 * Plans a body's walk across the region grid inside a shared RouteFrame. Build runs the steps in
 * order: Walk lays a straight route one stop at a time, and Compress reduces it to plan nodes
 * where the body passes into or out of points it does not fit. Expand then links those nodes,
 * either straight or by following walls on two sides, and Trace walks the links back into the
 * route. Shorten, Line and Orient work on the frame's output, finding a straight fitting line to
 * the route. Every fit test uses the footprint from SetFootprint and the grid fetched from the
 * delegate each time.
 */
using System;

namespace DarkSun.Core.World;

public sealed class RouteBuilder
{
    public RouteBuilder(RouteFrame frame, Func<RegionGrid> map)
    {
        mw = frame;
        mx = map;
        // Diagonal 1 allows all eight headings; any other value limits Direction to the four axes.
        Diagonal = 1;
    }

    public short Diagonal { get; set; }

    /// <summary>
    /// When non-zero, Step tries turning half a turn back toward the wall before turning further.
    /// </summary>
    public short Attempts { get; set; }

    public void SetFootprint(int half, int depth)
    {
        int x = half, y = depth;
        _half = x;
        _depth = y;
    }

    public (int Half, int Depth) Footprint => (_half, _depth);

    /// <summary>
    /// Returns 0 when PlacementSearch.Fits accepts the footprint at the point and -1 otherwise; the
    /// map delegate is called on every test.
    /// </summary>
    public int Fit(int x, int y)
    {
        return PlacementSearch.Fits(mx(), x, y, _half, _depth) ? 0 : -1;
    }

    /// <summary>
    /// Walks the straight run from where the body stands to its destination and pulls back to the last stop along it
    /// that fits. -1 where none of those stops fit.
    /// </summary>
    public int Build(int fromX, int fromY, int destX, int destY, int planCapacity, short diagonal, int routeCapacity, int walked)
    {
        // Find stops at the first node whose x is -1, so the plan must be cleared before Compress
        // fills it.
        ClearPlan(planCapacity);
        Diagonal = diagonal;
        int count = Walk(fromX, fromY, destX, destY, routeCapacity);
        // Counts back from the last stop. Stop 0 is never tested, so a route whose only fitting
        // stop is the start fails.
        for (; count > 0 && Fit(mw.Route(count, 0), mw.Route(count, 1)) != 0; count--)
        {
        }
        if (count <= 0)
        {
            return -1;
        }
        // The original destination is kept so that Trace goes on heading toward it on straight
        // stretches.
        short bestX = (short)destX, bestY = (short)destY;
        (destX, destY) = (mw.Route(count, 0), mw.Route(count, 1));
        // Ends the route just past the chosen stop, so Compress sees only the stops up to it.
        mw.Route(count + 1, 2) = -1;
        if (Compress(planCapacity) == -1)
        {
            return -1;
        }
        int status = Expand(destX, destY);
        if (status == 0)
        {
            // Lifts that end mark and places one in the last slot, letting Trace write up to the
            // whole capacity.
            mw.Route(count + 1, 2) = 0;
            mw.Route(routeCapacity - 1, 2) = -1;
            status = Trace(destX, destY, bestX, bestY, walked);
        }
        return status;
    }

    internal void ClearPlan(int count)
    {
        for (int index = 0; index < count; index++)
        {
            mw.Plan(index, 0) = -1;
        }
    }

    internal int RouteLength()
    {
        int index = 0;
        while (mw.Route(index, 2) != -1)
        {
            index++;
        }
        return index;
    }

    /// <summary>
    /// The route - one <c>(x, y, heading)</c> triple per stop, headings 0 through 7; the stops it closes with -1.
    /// </summary>
    public int Walk(int fromX, int fromY, int destX, int destY, int capacity)
    {
        // Every heading is zeroed and the last slot is marked -1, so later passes stop there.
        for (int stop = 0; stop < capacity; stop++)
        {
            mw.Route(stop, 2) = 0;
        }
        mw.Route(capacity - 1, 2) = -1;
        short x = (short)fromX, y = (short)fromY;
        (mw.Route(0, 0), mw.Route(0, 1)) = (x, y);
        mw.Route(0, 2) = Direction(x, y, destX, destY);
        int index = 1;
        // Each stop moves one point along the previous stop's heading, then the heading is
        // recomputed; from (0,0) to (2,0) this writes (0,0), (1,0) and (2,0) and returns 2.
        while (x != (short)destX || y != (short)destY)
        {
            Advance(mw.Route(index - 1, 2), ref x, ref y);
            (mw.Route(index, 0), mw.Route(index, 1)) = (x, y);
            mw.Route(index, 2) = Direction(x, y, destX, destY);
            if (++index >= capacity)
            {
                // When room runs out, the result is two short of the capacity.
                return index - 2;
            }
        }
        // The index of the last stop written.
        return index - 1;
    }

    /// <summary>
    /// Turns the route into plan nodes wherever it passes into or out of a stretch the body does not fit. 0; -1 once the
    /// plan is full.
    /// </summary>
    public int Compress(int capacity)
    {
        int nodes = 0;
        int blocked = 0;
        // The start is always node 0.
        Initialise(nodes++, mw.Route(0, 0), mw.Route(0, 1), mw.Route(0, 2));
        int index = 1;
        while (mw.Route(index, 2) != -1)
        {
            short x = mw.Route(index, 0), y = mw.Route(index, 1);
            int fits = Fit(x, y);
            // On entering a blocked stretch, the last fitting stop before it becomes a node unless
            // one is already there.
            if (fits != 0)
            {
                int previous = Find(mw.Route(index - 1, 0), mw.Route(index - 1, 1));
                if (blocked == 0 && previous == -1)
                {
                    Initialise(nodes++, mw.Route(index - 1, 0), mw.Route(index - 1, 1), mw.Route(index - 1, 2));
                }
            }
            else if (blocked != 0)
            {
                // On leaving a blocked stretch, the first stop that fits again becomes a node.
                Initialise(nodes++, x, y, mw.Route(index, 2));
            }

            index++;
            // blocked carries this stop's fit into the next step.
            blocked = fits;
            // Filling the last slot counts as full, so the closing node below always has room.
            if (nodes >= capacity)
            {
                return -1;
            }
        }
        index--;
        // The final stop becomes a node if it is not one already.
        int final = Find(mw.Route(index, 0), mw.Route(index, 1));
        if (final == -1)
        {
            Initialise(nodes, mw.Route(index, 0), mw.Route(index, 1), mw.Route(index, 2));
        }
        return 0;
    }

    /// <summary>
    /// Words 0 to 2 hold the position and heading, words 3 to 6 start at 0, and words 7 and 8 start
    /// at -1. Expand and Trace use word 3 as the turn, 4 as the straight link, 5 and 6 as the two
    /// wall-following links, 7 as the parent and 8 as the link taken.
    /// </summary>
    private void Initialise(int node, short x, short y, short heading)
    {
        (mw.Plan(node, 0), mw.Plan(node, 1), mw.Plan(node, 2)) = (x, y, heading);
        (mw.Plan(node, 3), mw.Plan(node, 4), mw.Plan(node, 5), mw.Plan(node, 6)) = (0, 0, 0, 0);
        (mw.Plan(node, 8), mw.Plan(node, 7)) = (-1, -1);
    }

    /// <summary>
    /// Returns the node's index plus one, so Step can use 0 for "no node"; returns -1 when no node
    /// sits at the point.
    /// </summary>
    private int Find(int x, int y)
    {
        for (int index = 0; mw.Plan(index, 0) != -1; index++)
        {
            if ((short)x == mw.Plan(index, 0) && (short)y == mw.Plan(index, 1))
            {
                return index + 1;
            }
        }
        return -1;
    }

    /// <summary>
    /// Grows the plan from node to node, following the walls both ways round where the straight step is blocked. 0 on
    /// reaching the destination, -1 otherwise.
    /// </summary>
    public int Expand(int destX, int destY)
    {
        short active = 0;
        short status = 0;
        var previous = new short[3];
        var prevY = new short[3];
        var prevDirection = new short[3];
        var attachments = new short[3];
        var attachmentDirections = new short[3];
        while (true)
        {
            // Stops on an empty node, on failure, or on reaching the destination node.
            if (mw.Plan(active, 0) < 0 || status != 0 || (mw.Plan(active, 0) == (short)destX && mw.Plan(active, 1) == (short)destY))
            {
                return status;
            }
            int links = active, child;
            // A straight link is tried first. If the next point along the node's heading fits, the
            // node links to the next plan node (its index plus one, hence active + 2), and that
            // node records it as its parent.
            if (mw.Plan(links, 4) != -1 && Free(mw.Plan(links, 0), mw.Plan(links, 1), mw.Plan(links, 2)) == 0)
            {
                short node = (short)(active + 2);
                mw.Plan(links, 4) = node;
                if (mw.Plan(active + 1, 0) >= 0)
                {
                    mw.Plan(links, 8) = node;
                }
                mw.Plan(links, 3) = 0;
                active++;
                mw.Plan(active, 7) = (short)(active - 1);
                continue;
            }
            // Otherwise both wall followers start from the node, side 1 turning by -2 and side 2
            // by +2.
            mw.Plan(links, 4) = -1;
            for (int side = 1; side <= 2; side++)
            {
                (previous[side], prevY[side], prevDirection[side], attachments[side]) = (mw.Plan(links, 0), mw.Plan(links, 1), mw.Plan(links, 2), 0);
            }
            bool stopped = false;
            int rounds = 0;
            while (status != -1 && !stopped)
            {
                // After 500 rounds the expansion fails, though the round in progress still
                // finishes.
                if (rounds++ >= ExpandRounds)
                {
                    status = -1;
                }
                for (int side = 1; side <= 2; side++)
                {
                    int link = 4 + side;
                    if (mw.Plan(links, link) != -1)
                    {
                        // Step's result replaces the link: -1 stops this side, 0 keeps following,
                        // and anything higher names the node reached plus one.
                        mw.Plan(links, link) = (short)Step(ref prevDirection[side], ref previous[side], ref prevY[side], Turns[side], out _);
                        if (mw.Plan(links, link) > 0)
                        {
                            short reached = (short)(mw.Plan(links, link) - 1);
                            // Back on its own node, the side has looped without progress, so it
                            // stops.
                            if (reached == active)
                            {
                                mw.Plan(links, link) = -1;
                            }
                            else if (reached < active)
                            {
                                // On reaching an earlier node, this side stops if that node's
                                // matching side is dead; otherwise the node is remembered as an
                                // attachment point.
                                if (mw.Plan(reached, link) == -1)
                                {
                                    mw.Plan(links, link) = -1;
                                }
                                else
                                {
                                    (attachments[side], attachmentDirections[side]) = (reached, prevDirection[side]);
                                }
                            }
                            else
                            {
                                // On reaching a later node, the link moves to the remembered
                                // attachment, which takes the recorded heading. The expansion then
                                // jumps to the reached node with its parent, turn and taken link
                                // set.
                                if (attachments[side] != 0)
                                {
                                    mw.Plan(attachments[side], link) = mw.Plan(links, link);
                                    links = attachments[side];
                                    mw.Plan(links, 2) = attachmentDirections[side];
                                    int literal = 7 - side;
                                    if (mw.Plan(links, literal) != -1)
                                    {
                                        mw.Plan(links, literal) = 0;
                                        mw.Plan(links, 4) = -1;
                                    }
                                    active = attachments[side];
                                }
                                stopped = true;
                                mw.Plan(reached, 7) = active;
                                active = (short)(mw.Plan(links, link) - 1);
                                mw.Plan(links, 3) = Turns[side];
                                mw.Plan(links, 8) = mw.Plan(links, link);
                            }
                        }
                    }
                }
                // While either side still runs, another round follows.
                if (mw.Plan(links, 5) != -1 || mw.Plan(links, 6) != -1)
                {
                    continue;
                }
                mw.Plan(links, 8) = -1;
                // When both sides are dead, the expansion falls back to the parent. It fails when
                // there is no parent or when the parent's turn is 0.
                int parent = mw.Plan(links, 7);
                if (parent == -1)
                {
                    status = -1;
                    continue;
                }
                if (mw.Plan(parent, 3) == 0)
                {
                    return -1;
                }
                // Clears the parent's links that point at this node.
                for (child = 4; child < 7; child++)
                {
                    if (mw.Plan(parent, child) == active + 1)
                    {
                        mw.Plan(parent, child) = -1;
                    }
                }
                active = mw.Plan(links, 7);
                stopped = true;
            }
        }
    }

    /// <summary>
    /// Takes one step along a wall, turning by the given amount until a way is free. The plan node the step lands on,
    /// plus one; 0 where it lands on none; -1 where no way is free.
    /// </summary>
    private int Step(ref short direction, ref short x, ref short y, int turn, out short taken)
    {
        // A diagonal heading is first turned half a turn onto an axis.
        int deviations = 0, heading = direction;
        taken = 0;
        if ((heading & 1) == 1)
        {
            heading = Rotate(turn / 2, heading);
        }
        // Turns while blocked; four turns without a free way give -1.
        while (Free(x, y, heading) != 0)
        {
            // With Attempts set, after a first turn it tries half a turn back toward the wall, and
            // otherwise turns one and a half turns further.
            if (Attempts != 0 && deviations > 0)
            {
                heading = Rotate(-turn / 2, heading);
                if (Free(x, y, heading) == 0)
                {
                    deviations = 0;
                }
                else
                {
                    heading = Rotate((turn / 2) * 3, heading);
                }
            }
            else
            {
                heading = Rotate(turn, heading);
            }
            deviations++;
            if (deviations >= 4)
            {
                return -1;
            }
        }
        Advance(heading, ref x, ref y);
        taken = (short)heading;
        // The new heading is turned back by the full turn, toward the wall: with turn 2 and
        // heading 0 blocked, the body steps along heading 2 and leaves heading 0.
        direction = (short)Rotate(-turn, heading);
        int existing = Find(x, y);
        return existing != -1 ? existing : 0;
    }

    private int Free(int x, int y, int direction)
    {
        short destinationX = (short)x, destinationY = (short)y;
        // Returns 0 when the neighbouring point in that heading fits and -1 otherwise; x and y
        // themselves are not moved.
        return Advance(direction, ref destinationX, ref destinationY) != -1 ? Fit(destinationX, destinationY) : -1;
    }

    /// <summary>
    /// Follows the plan from its first node to the destination, writing the stops past the first <c>walked</c> ones
    /// into the route.
    /// </summary>
    private int Trace(int destX, int destY, int finalX, int finalY, int walked)
    {
        int written = 0;
        short x = -1, y = 0, direction = 0;
        short link = 0;
        bool read = false;
        int distance = 0, turn = 0;
        while (true)
        {
            if (!read)
            {
                (x, y, direction) = (mw.Plan(link, 0), mw.Plan(link, 1), mw.Plan(link, 2));
                turn = mw.Plan(link, 3);
                read = true;
            }
            // The first walked stops are counted off without being written: with walked 2, the
            // third position lands in route slot 0.
            if (distance >= walked)
            {
                (mw.Route(written, 0), mw.Route(written, 1)) = (x, y);
                // Stops when the next slot holds the end mark.
                if (mw.Route(++written, 2) == -1)
                {
                    return 0;
                }
            }
            else
            {
                distance++;
            }
            if (x == (short)destX && y == (short)destY)
            {
                // Reaching the destination marks the end just after the last stop written.
                mw.Route(written, 2) = -1;
                return 0;
            }
            // Turn 0 means the node was left straight, heading toward the final point; otherwise
            // the wall is followed with the node's turn.
            if (turn == 0)
            {
                Advance(direction, ref x, ref y);
                direction = Direction(x, y, finalX, finalY);
            }
            else if (Step(ref direction, ref x, ref y, turn, out _) == -1)
            {
                return -1;
            }
            var next = (short)(Find(x, y) - 1);
            // The trace moves on to a node only when it lies later in the plan; that node's
            // heading and turn are then read.
            if (next > link)
            {
                link = next;
                read = false;
            }
        }
    }

    /// <summary>
    /// The heading from one point toward another, treating equal components as diagonal.
    /// </summary>
    public short Direction(int fromX, int fromY, int toX, int toY)
    {
        short dx = (short)(toX - fromX), dy = (short)(toY - fromY);
        short ax = Math.Abs(dx), ay = Math.Abs(dy);
        // With Diagonal off, the larger component wins and ties go horizontal, so (3, -3) gives 2.
        if (Diagonal != 1)
        {
            return ax >= ay ? (short)(dx < 0 ? 6 : 2) : (short)(dy > 0 ? 4 : 0);
        }
        // The sector packs the signs and the non-zero flags. Any two non-zero components give a
        // diagonal, so (5, 1) gives 3 and (-3, -3) gives 7.
        int sector = (dx >= 0 ? 1 : 0) + (dy >= 0 ? 2 : 0) + (ax != 0 ? 4 : 0) + (ay != 0 ? 8 : 0);
        return DirectionOf[sector];
    }

    public int Advance(int direction, ref short x, ref short y)
    {
        // Headings run clockwise from 0 (y minus one) through 2 (x plus one) to 7; the return
        // value is the fit of the new point.
        x = (short)(x + StepX[direction]);
        y = (short)(y + StepY[direction]);
        return Fit(x, y);
    }

    private static int Rotate(int amount, int direction)
    {
        // Wraps sums from -8 to 15 into 0 to 7, so Rotate(-2, 1) gives 7.
        short turned = (short)(amount + direction);
        if (turned < 0)
        {
            return turned + 8;
        }
        return turned <= 7 ? turned : turned - 8;
    }

    public int Shorten(int x, int y)
    {
        (mw.Output(0, 0), mw.Output(0, 1), mw.Output(0, 2)) = ((short)x, (short)y, 0);
        for (int index = RouteLength() - 1; index >= 0; index--)
        {
            short fromX = mw.Route(index, 0), fromY = mw.Route(index, 1);
            if ((short)x == fromX && (short)y == fromY)
            {
                // When the point is already on the route, the output holds just that point.
                mw.Output(1, 2) = -1;
                return index;
            }
            if (Line((short)x, (short)y, fromX, fromY))
            {
                return index;
            }
        }
        // No route stop can be reached in a straight line.
        return -1;
    }

    private bool Line(short fromX, short fromY, short targetX, short targetY)
    {
        short x = fromX, y = fromY;
        int count = 0;
        do
        {
            Advance(Direction(x, y, targetX, targetY), ref x, ref y);
            // Allows at most 78 steps; any point that does not fit ends the attempt.
            if (count >= LineCapacity || Fit(x, y) != 0)
            {
                return false;
            }
            (mw.Output(1 + count, 0), mw.Output(1 + count, 1), mw.Output(1 + count, 2)) = (x, y, 0);
            count++;
        }
        while (x != targetX || y != targetY);
        // The end mark follows the last step.
        mw.Output(1 + count, 2) = -1;
        return true;
    }

    /// <summary>
    /// Each stop's heading to the next; the final one, 8.
    /// </summary>
    public void Orient()
    {
        for (int index = 0; mw.Output(index, 2) != -1; index++)
        {
            // Each heading reads the next stop's end mark before that stop is changed, so the -1
            // after the last stop survives.
            mw.Output(index, 2) = mw.Output(index + 1, 2) != -1
                ? Direction(mw.Output(index, 0), mw.Output(index, 1), mw.Output(index + 1, 0), mw.Output(index + 1, 1))
                : (short)NoStep;
        }
    }

    private static readonly short[] StepX = new short[Directions] { 0, 1, 1, 1, 0, -1, -1, -1 };
    private static readonly short[] StepY = new short[Directions] { -1, -1, 0, 1, 1, 1, 0, -1 };

    /// <summary>
    /// Indexed by the components' signs and whether each is non-zero.
    /// </summary>
    private static readonly byte[] DirectionOf =
    {
        0, 0, 0, 0, 0, 0, 6, 2, 0, 0, 0, 4, 7, 1, 5, 3,
    };

    private readonly RouteFrame mw;
    private readonly Func<RegionGrid> mx;
    private const int Blocked = -1, EndOfRoute = -1, NoStep = 8, Directions = 8, LineCapacity = 78;
    private const int FollowerTurns = 4, ExpandRounds = 500, Turn = 3, StraightLink = 4, Parent = 7, BestLink = 8;
    private int _half, _depth;

    /// <summary>
    /// Index 1 turns back by two headings and index 2 turns forward by two; index 0 is not used.
    /// </summary>
    private static readonly short[] Turns = { 0, -2, 2 };
}
