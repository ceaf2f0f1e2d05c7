/*
 * Finds a rest position for a dropped item by binary-searching the visible objects, expected
 * sorted by Y then X, for one standing exactly on the target. When one is found, the target is
 * moved toward smaller X and Y by a growing offset and searched again. The first unoccupied target
 * is returned, or the asked-for one when nothing is visible.
 */
namespace DarkSun.Core.World;

/// Where a dropped item must rest: the first position, stepped away from
/// the asked-for one, that no visible object occupies.
public static class ItemRestPosition
{
    private const int Step = 4;

    public static (int X, int Y) Find(VisibleObjects visible, int x, int y)
    {
        ushort PeerX(int part) => visible.Get(part).X;
        ushort PeerY(int part) => visible.Get(part).Y;

        var targetX = (ushort)x;
        var targetY = (ushort)y;

        // The offsets grow by Step on X and Y in turn and accumulate: from (x, y) the targets
        // tried are (x-4, y), (x-8, y-4), (x-16, y-8), (x-24, y-16).
        short stackX = 0, stackY = 0;

        // Each round searches the sorted visible objects for one at the
        // target; an occupied target is nudged further and tried again.
        while (visible.Count > 0)
        {
            ushort low = 0;
            ushort high = (ushort)(visible.Count - 1);
            var pivot = (ushort)(high >> 1);

            while (true)
            {
                var pivotY = PeerY(pivot);
                var pivotX = PeerX(pivot);
                var peerY = pivotY;
                var peerX = pivotX;

                if (peerY == targetY && peerX == targetX || low >= high)
                {
                    break;
                }

                if (peerY < targetY || peerY == targetY && peerX < targetX)
                {
                    // With low already at pivot the halving would stall, so the upper end is tried
                    // directly.
                    if (low == pivot)
                    {
                        pivot = high;
                        continue;
                    }

                    low = pivot;
                }
                else
                {
                    if (peerY <= targetY && (peerY != targetY || peerX <= targetX))
                    {
                        break;
                    }

                    if (high == pivot)
                    {
                        // Moving low up to high ends the search at the next low >= high check.
                        low = high;
                        continue;
                    }

                    high = pivot;
                }

                pivot = (ushort)((high + low) >> 1);
            }

            if (PeerY(pivot) != targetY || PeerX(pivot) != targetX)
            {
                return (targetX, targetY);
            }

            if (stackX == stackY)
            {
                stackX -= Step;
            }
            else
            {
                stackY -= Step;
            }

            targetX = (ushort)(targetX + stackX);
            targetY = (ushort)(targetY + stackY);
        }

        return (targetX, targetY);
    }
}
