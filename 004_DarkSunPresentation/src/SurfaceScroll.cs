namespace DarkSun.Presentation;

/// <summary>
/// Scrolls by copying between sub-surfaces: one starting at the move's source corner is copied onto
/// one starting at its destination corner, and the vacated band is then filled or refilled.
/// </summary>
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
        // Branch-free absolute value. For -5, value >> 15 is -1, -5 ^ -1 is 4, and 4 - (-1) is 5.
        short num = Abs(dx);
        short num2;
        short num3 = Abs(dy);
        num2 = num;
        // A zero move on both axes returns here, which also keeps the Plans index below within
        // 0..7.
        if ((num2 | num3) == 0)
        {
            return;
        }
        short num4 = active.Left;
        short num5 = active.Top;
        short num6 = active.Right;
        short num7 = active.Bottom;
        short num8 = num6;
        short num9 = num5;
        short num10 = num4;
        // Entries 1 to 8 are band edges, and index 0 is a placeholder no plan uses. With Left 0,
        // Right 319 and |dx| 8, entry 3 starts a band at column 312, and entry 1 of array3 ends
        // one at column 7.
        short[] array = new short[9] { 0, num10, (short)(num10 + num2), (short)(num8 - num2 + 1), (short)(num8 - num2 + 1), (short)(num8 - num2 + 1), (short)(num10 + num2), num10, num10 };
        short[] array2 = new short[9] { 0, num9, num9, num9, (short)(num9 + num3), (short)(num7 - num3 + 1), (short)(num7 - num3 + 1), (short)(num7 - num3 + 1), (short)(num9 + num3) };
        short[] array3 = new short[9] { 0, (short)(num10 + num2 - 1), (short)(num8 - num2), num8, num8, num8, (short)(num8 - num2), (short)(num10 + num2 - 1), (short)(num10 + num2 - 1) };
        short[] array4 = new short[9] { 0, (short)(num9 + num3 - 1), (short)(num9 + num3 - 1), (short)(num9 + num3 - 1), (short)(num7 - num3), num7, num7, num7, (short)(num7 - num3) };
        (int, short, short) tuple = Axis(dx, num10);
        int item = tuple.Item1;
        short item2 = tuple.Item2;
        short item3 = tuple.Item3;
        (int, short, short) tuple2 = Axis(dy, num9);
        int item4 = tuple2.Item1;
        short item5 = tuple2.Item2;
        short item6 = tuple2.Item3;
        // Both subs extend to the window's Right and Bottom, so source and destination start
        // |move| apart on each moved axis.
        ushort num11 = surfaces.CreateSub(surface, item2, item5, num8, num7);
        ushort num12 = surfaces.CreateSub(surface, item3, item6, num8, num7);
        (int, int)[] array5 = Plans[item + 3 * item4 - 1];
        // In each pair, the first number picks the left and top edges and the second the right and
        // bottom edges. The first pair is the band saved, and the second is the band it is written
        // back into.
        ushort num13 = Temporary(array5[0], array, array2, array3, array4);
        ushort handle = Sub(surface, array5[0], array, array2, array3, array4);
        ushort handle2 = Sub(surface, array5[1], array, array2, array3, array4);
        ushort handle3 = ushort.MaxValue;
        ushort handle4 = ushort.MaxValue;
        ushort handle5 = ushort.MaxValue;
        ushort handle6 = ushort.MaxValue;
        ushort handle7 = ushort.MaxValue;
        ushort handle8 = ushort.MaxValue;
        bool flag = array5.Length > 2;
        if (flag)
        {
            handle3 = Temporary(array5[2], array, array2, array3, array4);
            handle4 = Sub(surface, array5[2], array, array2, array3, array4);
            handle5 = Sub(surface, array5[3], array, array2, array3, array4);
            handle6 = Temporary(array5[4], array, array2, array3, array4);
            handle7 = Sub(surface, array5[4], array, array2, array3, array4);
            handle8 = Sub(surface, array5[5], array, array2, array3, array4);
        }
        // Bands are saved into temporaries before the main copy, because that copy overwrites
        // them.
        if (wrap)
        {
            if (flag)
            {
                canvases.CopyPixels((short)handle7, (short)handle6);
                canvases.CopyPixels((short)handle4, (short)handle3);
            }
            canvases.CopyPixels((short)handle, (short)num13);
        }
        // The main move always happens; only the refilling of vacated bands depends on wrap.
        canvases.CopyPixels((short)num11, (short)num12);
        if (flag)
        {
            Refill(wrap, handle6, handle8, colour);
            Release(handle8, handle7, handle6);
            Refill(wrap, handle3, handle5, colour);
            Release(handle5, handle4, handle3);
        }
        Refill(wrap, num13, handle2, colour);
        // Handles are released newest first, the reverse of creation order, and slots left at
        // 65535 are skipped.
        Release(handle2, handle, num13, num12, num11);
    }

    private static short Abs(short value)
    {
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
        foreach (ushort num in handles)
        {
            if (num != ushort.MaxValue)
            {
                surfaces.Delete(num);
            }
        }
    }
}
