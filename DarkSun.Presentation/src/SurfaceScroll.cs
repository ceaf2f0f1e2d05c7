/*
 * Scrolls a surface's active window by dx and dy. The overlapping area is copied between two
 * offset sub-surfaces. The strip or strips the move uncovers are either filled with a colour or,
 * when wrap is set, refilled with the pixels that moved off the opposite edge. Edge bands are
 * built as sub-surfaces and temporary surfaces through GraphicsSurfaces, and pixels move through
 * SurfaceCanvases. Bands that wrap are saved into temporaries before the main copy writes over
 * them and are written back after it, and every surface created during a scroll is deleted at its
 * end.
 */
namespace DarkSun.Presentation;

public sealed class SurfaceScroll
{
    private GraphicsSurfaces surfaces;

    private SurfaceCanvases canvases;

    /// <summary>The handle that marks an unused slot.</summary>
    private const ushort None = ushort.MaxValue;

    /// <summary>The band plans for each combination of horizontal and vertical move.</summary>
    private static readonly (int X, int Y)[][] Plans =
    [
        [(3, 5), (1, 7)],
        [(1, 7), (3, 5)],
        [(7, 5), (1, 3)],
        [
            (7, 6), (2, 3), (5, 5), (1, 1),
            (3, 4), (8, 7),
        ],
        [
            (1, 8), (4, 5), (7, 7), (3, 3),
            (6, 5), (1, 2),
        ],
        [(1, 3), (7, 5)],
        [
            (4, 5), (1, 8), (3, 3), (7, 7),
            (1, 2), (6, 5),
        ],
        [
            (2, 3), (7, 6), (1, 1), (5, 5),
            (8, 7), (3, 4),
        ],
    ];

    public SurfaceScroll(GraphicsSurfaces surfaces, SurfaceCanvases canvases)
    {
        this.surfaces = surfaces;
        this.canvases = canvases;
    }

    public void Scroll(ushort surface, short dx, short dy, bool wrap, ushort colour)
    {
        surfaces.Select(surface);
        GraphicsSurfaces.SurfaceView active = surfaces.Active;
        short absDx = Abs(dx);
        short moveX;
        short moveY = Abs(dy);
        moveX = absDx;
        // A zero move returns after the selection but before any surface is created.
        if ((moveX | moveY) == 0)
        {
            return;
        }
        short activeLeft = active.Left;
        short activeTop = active.Top;
        short activeRight = active.Right;
        short windowBottom = active.Bottom;
        short windowRight = activeRight;
        short windowTop = activeTop;
        short windowLeft = activeLeft;
        // Entries 1 to 8 are band edges, and index 0 is a placeholder no plan uses. With Left 0,
        // Right 319 and |dx| 8, entry 3 starts a band at column 312, and entry 1 of bandRights ends
        // one at column 7.
        short[] bandLefts = new short[9] { 0, windowLeft, (short)(windowLeft + moveX), (short)(windowRight - moveX + 1), (short)(windowRight - moveX + 1), (short)(windowRight - moveX + 1), (short)(windowLeft + moveX), windowLeft, windowLeft };
        short[] bandTops = new short[9] { 0, windowTop, windowTop, windowTop, (short)(windowTop + moveY), (short)(windowBottom - moveY + 1), (short)(windowBottom - moveY + 1), (short)(windowBottom - moveY + 1), (short)(windowTop + moveY) };
        short[] bandRights = new short[9] { 0, (short)(windowLeft + moveX - 1), (short)(windowRight - moveX), windowRight, windowRight, windowRight, (short)(windowRight - moveX), (short)(windowLeft + moveX - 1), (short)(windowLeft + moveX - 1) };
        short[] bandBottoms = new short[9] { 0, (short)(windowTop + moveY - 1), (short)(windowTop + moveY - 1), (short)(windowTop + moveY - 1), (short)(windowBottom - moveY), windowBottom, windowBottom, windowBottom, (short)(windowBottom - moveY) };
        (int, short, short) horizontal = Axis(dx, windowLeft);
        int caseX = horizontal.Item1;
        short sourceX = horizontal.Item2;
        short destinationX = horizontal.Item3;
        (int, short, short) vertical = Axis(dy, windowTop);
        int caseY = vertical.Item1;
        short sourceY = vertical.Item2;
        short destinationY = vertical.Item3;
        // Both rectangles run to the window's right and bottom, so the one starting further in is
        // smaller by the move; with dx 8 and Left 0 the source starts at column 0 and the
        // destination at 8.
        ushort sourceSub = surfaces.CreateSub(surface, sourceX, sourceY, windowRight, windowBottom);
        ushort destinationSub = surfaces.CreateSub(surface, destinationX, destinationY, windowRight, windowBottom);
        (int, int)[] plan = Plans[caseX + 3 * caseY - 1];
        ushort firstTemporary = Temporary(plan[0], bandLefts, bandTops, bandRights, bandBottoms);
        ushort firstSaved = Sub(surface, plan[0], bandLefts, bandTops, bandRights, bandBottoms);
        ushort firstVacated = Sub(surface, plan[1], bandLefts, bandTops, bandRights, bandBottoms);
        // Unused handles stay at ushort.MaxValue, which Release skips.
        ushort secondTemporary = ushort.MaxValue;
        ushort secondSaved = ushort.MaxValue;
        ushort secondVacated = ushort.MaxValue;
        ushort thirdTemporary = ushort.MaxValue;
        ushort thirdSaved = ushort.MaxValue;
        ushort thirdVacated = ushort.MaxValue;
        bool hasThreeBands = plan.Length > 2;
        if (hasThreeBands)
        {
            secondTemporary = Temporary(plan[2], bandLefts, bandTops, bandRights, bandBottoms);
            secondSaved = Sub(surface, plan[2], bandLefts, bandTops, bandRights, bandBottoms);
            secondVacated = Sub(surface, plan[3], bandLefts, bandTops, bandRights, bandBottoms);
            thirdTemporary = Temporary(plan[4], bandLefts, bandTops, bandRights, bandBottoms);
            thirdSaved = Sub(surface, plan[4], bandLefts, bandTops, bandRights, bandBottoms);
            thirdVacated = Sub(surface, plan[5], bandLefts, bandTops, bandRights, bandBottoms);
        }
        if (wrap)
        {
            // Saved bands are copied out before the main copy writes over them; without wrap the
            // temporaries are created but never written.
            if (hasThreeBands)
            {
                canvases.CopyPixels((short)thirdSaved, (short)thirdTemporary);
                canvases.CopyPixels((short)secondSaved, (short)secondTemporary);
            }
            canvases.CopyPixels((short)firstSaved, (short)firstTemporary);
        }
        canvases.CopyPixels((short)sourceSub, (short)destinationSub);
        if (hasThreeBands)
        {
            // Each vacated band is refilled, and then its three surfaces are released.
            Refill(wrap, thirdTemporary, thirdVacated, colour);
            Release(thirdVacated, thirdSaved, thirdTemporary);
            Refill(wrap, secondTemporary, secondVacated, colour);
            Release(secondVacated, secondSaved, secondTemporary);
        }
        Refill(wrap, firstTemporary, firstVacated, colour);
        Release(firstVacated, firstSaved, firstTemporary, destinationSub, sourceSub);
    }

    private static short Abs(short value)
    {
        // Sign-mask absolute value: for -5, value >> 15 is -1, -5 ^ -1 is 4, and 4 - (-1) is 5;
        // -32768 wraps back to -32768.
        return (short)((value ^ (value >> 15)) - (value >> 15));
    }

    /// <summary>One axis's case (none, forward, backward) and the start of the copy's source and destination.</summary>
    private static (int Case, short From, short To) Axis(short move, short low)
    {
        if (move == 0)
        {
            return (0, low, low);
        }
        if (move < 0)
        {
            // A negative move copies from low - move toward low: with move -8 and low 0 the source
            // starts at 8 and the destination at 0.
            return (2, (short)(low - move), low);
        }
        return (1, low, (short)(low + move));
    }

    private ushort Temporary(
        (int X, int Y) pair,
        short[] x0,
        short[] y0,
        short[] x1,
        short[] y1)
    {
        // The new surface takes left and top from band pair.X and right and bottom from band
        // pair.Y, like Sub, but through Create rather than CreateSub on the scrolled surface.
        return surfaces.Create(x0[pair.X], y0[pair.X], x1[pair.Y], y1[pair.Y]);
    }

    private ushort Sub(
        ushort surface,
        (int X, int Y) pair,
        short[] x0,
        short[] y0,
        short[] x1,
        short[] y1)
    {
        return surfaces.CreateSub(surface, x0[pair.X], y0[pair.X], x1[pair.Y], y1[pair.Y]);
    }

    /// <summary>A wraparound refills the vacated band from the temporary it was saved into;
    /// otherwise the band is filled with the colour.</summary>
    private void Refill(bool wrap, ushort saved, ushort vacated, ushort colour)
    {
        if (wrap)
        {
            canvases.CopyPixels((short)saved, (short)vacated);
            return;
        }
        canvases.Fill((short)vacated, (byte)colour);
    }

    /// <summary>Deletes each handle that is in use.</summary>
    private void Release(params ushort[] handles)
    {
        foreach (ushort handle in handles)
        {
            if (handle != ushort.MaxValue)
            {
                surfaces.Delete(handle);
            }
        }
    }
}
