using System;
using System.Collections.Generic;
using System.Linq;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World;

/// <summary>The outline points drawn for each shape, the shape-table walk that
/// fills them, and the order the points are drawn in.</summary>
/// <param name="world">The world, whose areas give the angle table and distances.</param>
/// <param name="rotate">Rotates a point about a centre by a turn.</param>
/// <param name="random">Draws a value from the range given.</param>
public sealed class EffectOutlines(GameWorld world, PointRotation rotate, Func<int, int, int> random)
{
    private readonly GameWorld _world = world;
    private readonly PointRotation _rotate = rotate;
    private readonly Func<int, int, int> _random = random;

    /// <summary>Rotates each shape point about the shape's centre to
    /// <paramref name="turn"/>, counting down from the last point.</summary>
    public void RotatePoints(short centreX, short centreY, Span<OutlinePoint> points, int turn, short count)
    {
        // Counting down from count - 1 means a count of zero or less rotates nothing.
        for (short y = (short)(count - 1); 0 <= y; y--)
            _rotate(centreX, centreY, ref points[y].X, ref points[y].Y, turn);
    }

    /// <summary>Walks one edge of a shape in steps, rotated about
    /// <paramref name="pivot"/>, into consecutive points.</summary>
    public int EdgePoints(int turn, short length, short pivot, short offsetX, short offsetY, short step, Span<OutlinePoint> points)
    {
        int count = 0;
        // The walk runs from 0 down by step while above -length, so length 10 at step 4 gives 0,
        // -4 and -8: three points. The buffer's length also ends it.
        for (short space = 0; (short)-length < space && count < points.Length;
             space = (short)(space - step), count++)
        {
            short x = 0;
            short y = space;
            _rotate(0, pivot, ref x, ref y, turn);
            points[count] = new OutlinePoint((short)(x + offsetX), (short)(y + offsetY));
        }
        return count;
    }

    /// <summary>Walks the four edges of the shape's outline into consecutive
    /// points and rotates them to <paramref name="turn"/>.</summary>
    public int RectangleOutline(int turn, short width, short height, short offsetX, short offsetY, short step, Span<OutlinePoint> points)
    {
        // Halves truncate: width 5 gives left -2 and right 2 before the offset is taken off.
        short left = (short)(-(width / 2) - offsetX);
        short top = (short)(-(height / 2) - offsetY);
        short right = (short)(width / 2 - offsetX);
        short bottom = (short)(height / 2 - offsetY);
        // Each edge starts at a corner and runs a quarter further round the 256-step turn, so the
        // four edges close the rectangle.
        int count = EdgePoints(0x40, width, 0, left, top, step, points);
        // Each edge writes after the last; a full buffer leaves an empty slice that adds nothing.
        count += EdgePoints(0x80, height, 0, right, top, step, points[count..]);
        count += EdgePoints(0xC0, width, 0, right, bottom, step, points[count..]);
        count += EdgePoints(0x00, height, 0, left, bottom, step, points[count..]);
        RotatePoints(0, 0, points, turn, (short)count);
        return count;
    }

    /// <summary>Walks one arc of the spell's ellipse, stepping
    /// <paramref name="stepRate"/> of the arc scaled by its perimeter into
    /// <paramref name="points"/>.</summary>
    public int ArcPoints(short first, short last, short width, short height,
        short offsetX, short offsetY, short stepRate, short spread, Span<OutlinePoint> points)
    {
        GameWorld world = _world;
        IReadOnlyList<(short X, short Y)> angles = world.Areas.AngleTable;
        // Three times the mean of width and height: 40 by 60 gives 150.
        short perimeter = (short)((short)((width + height) / 2) * 3);
        // 71,680,000 over the perimeter squared: 150 gives 3,185.
        int circle = ((70 * 1024) * 1000) / (perimeter * perimeter);
        // An 8.8 fraction of an angle per point: rate 16 with 3,185 gives 199, just under one
        // angle.
        short step = (short)(((long)stepRate * circle) >> 8);
        // A zero step would never move the ramp.
        if (step == 0)
            step = 1;
        // Half the width, truncated: (40 << 8) / 512 is 20.
        int widthScale = (width << 8) / 512;
        int heightScale = (height << 8) / 512;
        // Angles from first to last inclusive, wrapping at 256: 0 to 255 is 256, 250 to 5 is 12.
        short remaining = (short)(((last - first) & 255) + 1);
        short offset = (short)world.Areas.PixelDistance(0, 0, offsetX, offsetY);
        // The ramp is the angle in 8.8; its top byte, wrapped to 0-255, indexes the angle table.
        long ramp = ((long)first) << 8;
        short current = first;
        int count = 0;
        for (; 0 < remaining && count < points.Length; count++)
        {
            short previous = current;
            current = (short)(ramp >> 8 & 255);
            // Only angles passed since the last point count down the arc, so points can share an
            // angle when the step is under 256.
            if (previous != current)
                remaining -= (short)((current - previous) & 255);
            short pointX = (short)(((long)angles[current].X * widthScale) >> 8);
            short pointY = (short)(((long)angles[current].Y * heightScale) >> 8);
            short distance = (short)world.Areas.PixelDistance(0, 0, pointX, pointY);
            // The point is pulled in by a random share of its distance, scaled by 32 over a random
            // 32 to 48, then divided by a random spread over 256.
            short delta = (short)_random(0, distance);
            short scale = (short)_random(32, 48);
            delta = (short)((short)(delta << 5) / scale);
            delta = (short)(distance - delta);
            short spareness = (short)_random(0x100, spread);
            delta = (short)((delta << 8) / spareness);
            // Pulled-in length over the full one, in 8.8: half the distance gives 128.
            int ratio = (delta << 8) / distance;
            pointX = (short)(((long)pointX * ratio) >> 8);
            pointY = (short)(((long)pointY * ratio) >> 8);
            // How far the point was pulled in, scaled by the offset's share of the distance, then
            // pushed along the offset's direction.
            short radius = (short)(distance - (short)world.Areas.PixelDistance(0, 0, pointX, pointY));
            int sweep = (offset << 8) / distance;
            radius = (short)(((long)radius * sweep) >> 8);
            int angle = world.Areas.Angle(0, 0, offsetX, offsetY);
            pointX = (short)(pointX + (((long)angles[angle].X * radius) >> 8));
            pointY = (short)(pointY + (((long)angles[angle].Y * radius) >> 8));
            points[count] = new OutlinePoint(pointX, pointY);
            ramp = ramp + step;
        }
        return count;
    }

    /// <summary>Builds a whole spell shape into <paramref name="points"/>, rotates
    /// it to <paramref name="turn"/> and orders it from the centre.</summary>
    public int ShapePoints(byte shape, short stepRate, short spread, short turn,
        short width, short height, short offsetX, short offsetY, byte mode,
        Span<OutlinePoint> points, short room)
    {
        short left = (short)(-(width / 2) - offsetX);
        short top = (short)(-(height / 2) - offsetY);
        short right = (short)(width / 2 - offsetX);
        short bottom = (short)(height / 2 - offsetY);
        int count = 0;
        switch ((AreaShape)shape)
        {
            // Modes other than 0 and 1, and unlisted shapes, give no points.
            case AreaShape.Rectangle:
                if (mode == 0)
                {
                    // The corners take a quarter turn and the final turn loses one, so the box
                    // ends at turn overall.
                    _rotate(0, 0, ref left, ref top, 0x40);
                    _rotate(0, 0, ref right, ref bottom, 0x40);
                    (right, left) = (left, right);
                    count = ScatteredEdge(left, top, right, bottom, stepRate, spread, points, room);
                    turn = (short)(turn - 0x40 & 255);
                }
                else if (mode == 1)
                {
                    count = ScatteredEdge(left, top, right, bottom, stepRate, spread, points, room);
                }
                break;
            case AreaShape.Ring:
                count = ArcPoints(0, 255, width, height, offsetX, offsetY, stepRate, spread,
                    Room(points, room));
                break;
            case AreaShape.Sector:
            {
                // The arc runs from 256 - export through 0 to export, with width and height
                // swapped: export 32 gives 224 to 32, 65 angles.
                short export = (short)_world.Areas.Angle((short)(height / 2), width, height, 0);
                count = ArcPoints((short)(256 - export), export, height, width,
                    offsetX, offsetY, stepRate, spread, Room(points, room));
                break;
            }
        }
        // Points turn about the origin, then sort by distance from the offset.
        RotatePoints(0, 0, points, turn, (short)count);
        OrderFromCentre(offsetX, offsetY, points, (short)count);
        return count;
    }

    /// <summary>Scatters points along the edge of a shape, from the left point to
    /// the right point, with the vertical jitter spread.</summary>
    public int ScatteredEdge(short left, short top, short right, short bottom,
        short stepRate, short spread, Span<OutlinePoint> points, short room)
    {
        // 100 in 8.8 over the height: 64 gives 400.
        long edge = 25600 / (short)(bottom - top);
        // X step in 1/256 pixels: rate 32 with 400 gives 50.
        long step = (stepRate * edge) >> 8;
        long current = ((long)left) << 8;
        int count = 0;
        // With a zero step only room ends the walk.
        for (; count < room && current >> 8 < right; count++)
        {
            int x = _random(0, (short)(step >> 8));
            int y = _random(top, bottom);
            int spareness = _random(0x100, spread);
            // Y is divided by a random spread over 256; a draw of 0x100 leaves it unchanged.
            y = (short)((y << 8) / (short)spareness);
            points[count] = new OutlinePoint((short)((current >> 8) + x), (short)y);
            current = current + step;
        }
        return count;
    }

    /// <summary>Walks a ring around the shape by the angle table, rotates it to
    /// <paramref name="turn"/>, and offsets it onto the shape.</summary>
    public int RingPoints(short first, short last, short turn, short width, short height,
        short offsetX, short offsetY, short spacing, Span<OutlinePoint> points, short room)
    {
        short remaining = (short)(((last - first) & 255) + 1);
        // Mean diameter times 804/256 (about pi), plus half a spacing to round, over the spacing:
        // 40 by 60 at spacing 10 gives 162 / 10, 16 points.
        short ring = (short)((short)((short)(((short)((short)(width + height + 1) / 2) * 804) >> 8) + (short)(spacing / 2)) / spacing);
        // Angle step per point in 8.8: 16 points gives 4,096, sixteen angles apiece.
        int angle = 0x10000 / ring;
        int ramp = remaining << 8;
        // The arc's share of the ring: 256 angles gives all 16, 128 gives 8.
        short count = (short)(ring * (ramp / 256) >> 8);
        IReadOnlyList<(short X, short Y)> angles = _world.Areas.AngleTable;
        EffectGeometry geometry = new(_world);
        int index = 0;
        for (; 0 != count && room > 0; count--, room--)
        {
            int current = (short)((short)(index * angle >> 8) + first) & 255;
            (short px, short py) = geometry.EllipsePoint(angles[current].X, angles[current].Y, width, height);
            _rotate(0, 0, ref px, ref py, turn);
            points[index] = new OutlinePoint(
                (short)(px + offsetX),
                (short)(py + offsetY));
            index += 1;
        }
        return index;
    }

    /// <summary>Walks the whole 256-angle ring around the shape into points.</summary>
    public int FullRingPoints(short turn, short width, short height,
        short offsetX, short offsetY, short spacing, Span<OutlinePoint> points, short room)
        => RingPoints(0, 0xFF, turn, width, height, offsetX, offsetY, spacing, points, room);

    /// <summary>Sorts the points by their distance from the centre, nearest
    /// first.</summary>
    public void OrderFromCentre(short centreX, short centreY, Span<OutlinePoint> points, short count)
    {
        // Zero or one point is already in order.
        if (count <= 1)
            return;
        for (int filled = 1; filled < count; filled++)
        {
            OutlinePoint candidate = points[filled];
            int distance = _world.Areas.PixelDistance(centreX, centreY, candidate.X, candidate.Y);
            // Binary insertion over the points before filled, which are already sorted.
            int lower = 0, upper = filled;
            int position;
            do
            {
                position = (lower + upper) / 2;
                int ranked = _world.Areas.PixelDistance(centreX, centreY,
                    points[position].X, points[position].Y);
                // With adjacent bounds the midpoint equals lower, so lower steps past it or the
                // search would repeat forever.
                if (ranked < distance)
                {
                    if (lower == position)
                        position = ++lower;
                    else
                        lower = position;
                }
                else
                {
                    // Equal distances move the upper bound, so a point goes before earlier points
                    // at the same distance.
                    upper = position;
                }
            } while (lower != upper);
            if (position != filled)
            {
                // Span CopyTo copes with the overlap, shifting the tail up one.
                points.Slice(position, filled - position).CopyTo(points.Slice(position + 1, filled - position));
                points[position] = candidate;
            }
        }
    }

    /// <summary>The points buffer cut to the room given, within its length.</summary>
    private static Span<OutlinePoint> Room(Span<OutlinePoint> points, short room)
        => points[..Math.Clamp(room, 0, points.Length)];
}
