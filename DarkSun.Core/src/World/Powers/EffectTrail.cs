namespace DarkSun.Core.World.Powers;

/// <summary>
/// Plays a trail effect from within effect resolution.
/// </summary>
public sealed class EffectTrail
{
    /// <summary>Word 2 of the visual record: the kind's placement bits.</summary>
    private const int RowType = 2;

    /// <summary>Set when the kind's objects block the cells they lie on.</summary>
    private const int MarksBlockedBit = 4;

    /// <summary>Set when the kind's points mark their cells as walls.</summary>
    private const int MarksWallBit = 5;

    /// <summary>The rectangle group the redraws are unioned into.</summary>
    private const int FirstRectangle = 0;

    /// <summary>The queue the lifetime record is scheduled on.</summary>
    private const int Queue = 0;

    /// <summary>The height that asks the object to be parked off the map.</summary>
    private const byte Height = 0xFF;

    private readonly GameWorld _world;
    private readonly AnimationStepping _stepping;
    private readonly IHoverHost _host;
    private readonly QueuedEffectVisuals _visuals;
    private readonly EffectObjects _objects;
    private readonly VisualRecords _records;

    public EffectTrail(
        GameWorld world,
        AnimationStepping stepping,
        IHoverHost host,
        QueuedEffectVisuals visuals,
        EffectObjects objects,
        VisualRecords records)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _stepping = stepping ?? throw new ArgumentNullException(nameof(stepping));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _visuals = visuals ?? throw new ArgumentNullException(nameof(visuals));
        _objects = objects ?? throw new ArgumentNullException(nameof(objects));
        _records = records ?? throw new ArgumentNullException(nameof(records));
    }

    /// <summary>
    /// Walks up to <paramref name="count"/> points outward from the
    /// source, adds a visual record for each reachable one, and redraws
    /// the view every few points.
    /// </summary>
    public void Play(
        short x,
        short y,
        IReadOnlyList<(short X, short Y)> points,
        short count,
        short frames,
        int damage,
        short gate,
        byte kind,
        byte level,
        byte allegiance)
    {
        ArgumentNullException.ThrowIfNull(points);

        PowerGateTables tables = _world.Powers.GateTables
            ?? throw new Scripting.ScriptUnsupportedException(
                "The power gate tables are not loaded.");

        // The added one keeps the duration at least 1 when the rest are zero. Damage 5, frames -3
        // and gate 2 give 11.
        int duration = damage + Absolute(frames) + Absolute(gate) + 1;
        // Coordinates of -1 with height 0xFF park the object off the map. The points below carry
        // the visuals.
        short handle = (short)_objects.Create(
            kind, duration, -1, -1, Height, level, allegiance, Queue,
            _world.Time.DividedClock(0));

        // When no object is made, nothing is drawn, but the view is still redrawn and released
        // below.
        if (handle >= 0)
        {
            byte placement = tables.VisualByte(kind, RowType);
            int drawn = 0;

            // Bounded by count, not the list. A count above points.Count throws at the indexer.
            for (int i = 0; i < count; i++)
            {
                // Points are offsets from the source, and the sum is cut to 16 bits.
                short pointX = (short)(points[i].X + x);
                short pointY = (short)(points[i].Y + y);

                if (!Reachable(x, y, pointX, pointY))
                {
                    continue;
                }

                int record = _records.Add(handle, pointX, pointY, 0, 0);
                if (record == -1)
                {
                    continue;
                }

                if (((placement >> MarksWallBit) & 1) != 0)
                {
                    VisibleRecord made = _world.Resolver.Visible.Get(record);
                    RegionGrid.SetFlag(_world.Map, made.X >> 4, made.Y >> 4, 0x40);
                }

                _visuals.ContactPass(record, false);

                // Redraws on every frames+2 added records. With frames 2, that is the 4th, 8th and
                // so on. A negative frames redraws after every record, and skipped points do not
                // count.
                if (drawn > frames)
                {
                    _stepping.Union(FirstRectangle, handle);

                    Viewport view = _world.Engine.View;
                    if (_host.RedrawView(view.X, view.Y) == 0)
                    {
                        _host.DrawPanels();
                    }

                    drawn = 0;
                }
                else
                {
                    drawn = unchecked((short)(drawn + 1));
                }
            }

            // Checked after the loop, so every record the object owns is marked, not only this
            // trail's.
            if (((placement >> MarksBlockedBit) & 1) != 0)
            {
                MarkRecords(handle);
            }
        }

        // Always runs, even when no object could be made.
        _world.Engine.View.Redraw();
        _world.Engine.Host.ReleaseView();
    }

    /// <summary>
    /// Whether a trail point can be struck from the source.
    /// </summary>
    private bool Reachable(short x, short y, short pointX, short pointY)
    {
        int cellX = pointX / 16;
        int cellY = pointY / 16;

        // A cell with the 0x40 flag is reachable only when its 0x20 flag reads 1.
        if (RegionGrid.GetFlag40(_world.Map, cellX, cellY) != 0
            && RegionGrid.GetFlag20(_world.Map, cellX, cellY) != 1)
        {
            return false;
        }

        return !_world.Obstructed(x / 16, y / 16, cellX, cellY);
    }

    /// <summary>
    /// Blocked-marks the cell of every visible record the new object owns.
    /// </summary>
    private void MarkRecords(short handle)
    {
        VisibleObjects visible = _world.Resolver.Visible;
        // The count is compared unsigned.
        for (int i = 0; (ushort)i < (ushort)visible.Count; i++)
        {
            VisibleRecord record = visible.Get(i);
            if (record.Owner != handle)
            {
                continue;
            }

            RegionGrid.SetFlag(_world.Map, record.X >> 4, record.Y >> 4, 0x80);
        }
    }

    /// <summary>
    /// The cast keeps -32768 negative: Absolute(-32768) returns -32768.
    /// </summary>
    private static int Absolute(short value) => value < 0 ? (short)-value : value;
}
