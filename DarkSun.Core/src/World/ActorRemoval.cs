using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// Takes an actor out of the world.  <see cref="Remove"/> drops a visible
/// record and, for an actor's own record, its overlay records and the actor
/// itself, repainting the covered area when the flags ask for it.
/// <see cref="Reclaim"/> frees an actor's record directly, without touching
/// the visible records.
/// </summary>
public sealed class ActorRemoval
{
    public const uint RepaintFlags = 0x00010001u;

    public const int WithEffects = 1;

    private const byte OverlayRecord = 0x20;
    private const byte HasExtraRecords = 2;
    private const byte AtAnimationEnd = 0x02;
    private const byte NoOrdersMark = 0x20;
    private const byte ClearBlocksSightBit = 0x10;
    private const byte ClearBlockedBit = 0x20;
    private const ushort NoAnimationEntry = 0xFF;
    private const int CommandSize = 8;
    private const int CommandFlags = 2;
    private const int CommandDeltaX = 3;
    private const int CommandDeltaY = 4;
    private const int FirstParameterMark = 138;
    private const int NoBitmap = -1;
    private const int NoType = -1;
    private const int ScreenRight = 319;
    private const int ScreenBottom = 199;
    private const int SceneDrawMask = 3;
    private const byte BeingRemoved = 0x02;
    private const int ClassLimit = 6;

    private readonly ObjectStore _objects;
    private readonly ActorTable _actors;
    private readonly OrderSlotResolver _resolver;
    private readonly ActorPlacer _placer;
    private readonly Func<EngineServices> _engine;
    private readonly Func<RegionGrid> _map;
    private readonly Func<ActorEffects?> _effects;
    private readonly Func<IRemovalServices> _services;
    private ObjectGraphs? _graphs;

    public ActorRemoval(
        ObjectStore objects, ActorTable actors, OrderSlotResolver resolver,
        ActorPlacer placer, Func<EngineServices> engine, Func<RegionGrid> map,
        Func<ActorEffects?> effects, Func<IRemovalServices> services)
    {
        this._objects = objects;
        this._actors = actors;
        this._resolver = resolver;
        this._placer = placer;
        this._engine = engine;
        this._map = map;
        this._effects = effects;
        this._services = services;
    }

    private VisibleObjects Visible => this._resolver.Visible;

    /// <summary>
    /// Removes the visible record in one slot.  An overlay record is repainted
    /// when the flags' low word is 1; an actor's own record takes the actor's
    /// overlay records and the actor itself with it.
    /// </summary>
    public void Remove(int visibleIndex, int mode, uint flags)
    {
        // Both words are read as signed 16-bit values. RepaintFlags gives low 1 (repaint) and high
        // 1, which is passed on as the repaint mode.
        int low = unchecked((short)flags);
        int high = unchecked((short)(flags >> 16));
        mode = unchecked((short)mode);
        visibleIndex = unchecked((short)visibleIndex);
        // A negative index or one past the end removes nothing.
        if (visibleIndex < 0 || (ushort)visibleIndex >= this.Visible.Count)
        {
            return;
        }

        Viewport view = this._engine().View;
        VisibleRecord record = this.Visible.Get(visibleIndex);
        int owner = record.Owner;
        // Owners below 320 are actor records. Any other owner only loses its visible record.
        bool isActor = (uint)owner < ActorTable.Capacity;
        bool isOverlay = (record.Flags & OverlayRecord) != 0;
        // The type is the actor's state byte minus one, so state 0 means no type.
        int type = isActor ? this.TypeOf(owner) : -1;
        byte typeFlags = type < 0 ? (byte)0 : this._services().EffectTypeFlags(type);

        // The overlay's rectangle is taken before its record goes.
        ValueTuple<int, int, int, int> area = default;
        if (isOverlay && low != 0 && isActor)
        {
            area = this.Area(record, owner, view);
        }

        this.ClearTypeFlags(typeFlags, type, record);
        this.RemoveRecord(visibleIndex);

        if (!isActor)
        {
            return;
        }

        if (isOverlay)
        {
            // Any non-zero low word flushes and measures the overlay, but only exactly 1 repaints
            // it.
            if (low == 1)
            {
                this.Repaint(view, high, area);
            }

            return;
        }

        // Only an actor flagged as holding extra records has its overlay records searched.
        if ((this._actors.Flags(owner) & HasExtraRecords) != 0)
        {
            this.RemoveOverlayRecords(owner, low, high, type, typeFlags);
        }

        this.ReleaseActor(owner, mode, low, high);
    }

    /// <summary>
    /// Removes every overlay record the owner holds, repainting each one's
    /// rectangle when <paramref name="low"/> is set.  The count is read again
    /// on every step, and a removed slot is read again since the tail moves up.
    /// </summary>
    private void RemoveOverlayRecords(int owner, int low, int high, int type, byte typeFlags)
    {
        Viewport view = this._engine().View;
        int i = 0;
        while ((ushort)i < this.Visible.Count)
        {
            VisibleRecord record = this.Visible.Get(i);
            if ((record.Flags & OverlayRecord) == 0 || record.Owner != owner)
            {
                i++;
                continue;
            }

            ValueTuple<int, int, int, int> area = default;
            if (low != 0)
            {
                area = this.Area(record, owner, view);
            }

            this.ClearTypeFlags(typeFlags, type, record);
            this.RemoveRecord(i);
            if (low != 0)
            {
                this.Repaint(view, high, area);
            }
        }
    }

    private void RemoveRecord(int index)
    {
        this.Visible.RemoveAt(index, this._actors);
        // The slot vacated at the new end has its flags cleared. The scan cursor is pulled back so
        // it never points past the last record.
        this.Visible.ClearFlags(this.Visible.Count);
        if ((ushort)this.Visible.ScanCursor > (ushort)this.Visible.Count)
        {
            this.Visible.ScanCursor = (short)this.Visible.Count;
        }
    }

    /// <summary>
    /// Clears the map flags the record's type sets on the tile under it:
    /// bit 4 of the type flags clears flag 0x80, bit 5 flag 0x40.
    /// </summary>
    internal void ClearTypeFlags(byte typeFlags, int type, VisibleRecord record)
    {
        if (type == NoType)
        {
            return;
        }

        if ((typeFlags & ClearBlocksSightBit) != 0)
        {
            // Record coordinates are pixels and tiles are 16 pixels wide, so X 37 lies on tile 2.
            RegionGrid.ClearFlag(this._map(), record.X >> 4, record.Y >> 4, 0x80);
        }

        if ((typeFlags & ClearBlockedBit) != 0)
        {
            RegionGrid.ClearFlag(this._map(), record.X >> 4, record.Y >> 4, 0x40);
        }
    }

    private int TypeOf(int owner)
    {
        int type = this._actors.State(owner) - 1;
        return type < 0 ? -1 : type;
    }

    private ValueTuple<int, int, int, int> Area(VisibleRecord record, int owner, Viewport view)
    {
        // Pending drawing is flushed before the rectangle is measured.
        this.Flush(view);
        var (anchorX, anchorY) = this._actors.Anchor(owner);
        var (width, height) = this._actors.BitmapSize(owner);
        // The rectangle is relative to the view, and Z lifts it upwards. With X 200, anchor 8 and
        // view X 100, left is 92; a width of 16 then gives right 108.
        short left = (short)(record.X - anchorX - view.X);
        short top = (short)(record.Y - anchorY - record.Z - view.Y);
        return (left, top, (short)(left + width), (short)(top + height));
    }

    /// <summary>Flushes the back buffer when the view has pending work.</summary>
    private void Flush(Viewport view)
    {
        if (view.Pending != 0)
        {
            this._services().FlushBackBuffer();
            view.Pending = 0;
        }
    }

    private void ReleaseActor(int owner, int mode, int low, int high)
    {
        switch (this._objects.Entry(owner).Item1)
        {
            case ObjectKind.Item:
                // A portal icon's map footprint is cleared before the item is freed.
                if (Portals.IsPortalIcon(this._actors.Template(owner)))
                {
                    this._engine().Portals.Footprint(this._map(), owner, 0);
                }

                break;
            case ObjectKind.Combatant:
                this._placer.ResetPartyTile(owner);
                // The animation runs to its end first, so the footprint is cleared at the actor's
                // final position.
                if ((this._actors.Flags(owner) & NoOrdersMark) != 0)
                {
                    this._engine().Animations.Materialize(owner);
                    this.RunAnimationToEnd(owner);
                }

                (ushort px, ushort py) = this._actors.CachedPosition(owner);
                this._placer.ClearFootprint(owner, (px >> 4, py >> 4));
                break;
        }

        this.FreeActor(owner, mode, low, high);
    }

    /// <summary>
    /// Runs the actor's command cursor to the animation's end, moving its
    /// cached position by every step's deltas.
    /// </summary>
    private void RunAnimationToEnd(int owner)
    {
        short animation = this._actors.Animation(owner);
        if (animation == NoAnimationEntry)
        {
            return;
        }

        // Negative entries have no command stream to run.
        if (animation < 0)
        {
            return;
        }

        byte[] commands = this.Commands(animation);
        // Each pass moves the cursor first and then applies that command's signed deltas (−128 to
        // 127). The deltas of the starting command are never applied.
        while ((Command(commands, this._actors.Command(owner))[CommandFlags] & AtAnimationEnd) == 0)
        {
            this._actors.SetCommand(owner, (byte)(this._actors.Command(owner) + 1));
            ReadOnlySpan<byte> step = Command(commands, this._actors.Command(owner));
            (ushort x, ushort y) = this._actors.CachedPosition(owner);
            this._actors.SetCachedPosition(
                owner,
                (ushort)(x + (sbyte)step[CommandDeltaX]),
                (ushort)(y + (sbyte)step[CommandDeltaY]));
        }
    }

    private byte[] Commands(int animation)
    {
        AnimationCache cache = this._engine().Animations.Cache
            ?? throw new ScriptUnsupportedException(
                "The animation cache is not held by this world.");
        byte[]? commands =
            animation >= 0 && animation < 64
                ? cache.Commands(animation)
                : null;
        return commands
            ?? throw new ScriptFatalException(
                $"Animation {animation} has no command stream to run to its end.");
    }

    private static ReadOnlySpan<byte> Command(byte[] commands, int index)
    {
        // Commands are 8 bytes each, so command 3 needs a stream of at least 32 bytes.
        if ((index + 1) * CommandSize > commands.Length)
        {
            throw new ScriptFatalException(
                $"Animation command {index} lies outside the stream.");
        }

        return commands.AsSpan(index * CommandSize, CommandSize);
    }

    private void FreeActor(int owner, int mode, int low, int high)
    {
        EngineServices engine = this._engine();
        // With animation commands disabled the actor record is kept, even though Remove has
        // already dropped its visible record.
        if (!engine.Animations.CommandsEnabled)
        {
            return;
        }

        var (kind, _) = this._objects.Entry(owner);

        // A combatant removed in a non-zero mode loses its effects and timed events.
        if (kind == ObjectKind.Combatant && mode != 0)
        {
            this.RemoveEffects(owner);
            this._services().CancelTimedEvents(owner);
        }

        Viewport view = engine.View;

        // The sprite's rectangle is read before the record is wiped.
        (int left, int top, int right, int bottom) = (0, 0, 0, 0);
        if (low != 0)
        {
            var (originX, originY) = this._actors.SpriteOrigin(owner);
            var (width, height) = this._actors.BitmapSize(owner);
            short left16 = (short)(originX - view.X);
            short top16 = (short)(originY - view.Y);
            (left, top, right, bottom) = (left16, top16, (short)(left16 + width), (short)(top16 + height));
        }

        short animation = this._actors.Animation(owner);
        // Animation 0 is never dropped from the cache.
        if (animation > 0)
        {
            (engine.Animations.Cache
                ?? throw new ScriptUnsupportedException(
                    "The animation cache is not held by this world.")).Drop(animation);
        }

        // The record is filled with 255 last, because the steps above still read fields from it.
        // After the fill the visible index, bitmap slot and animation all read as −1.
        this._actors.SetBitmapSlot(owner, NoBitmap);
        this.Graphs().Free(owner);
        this._resolver.Release(owner);
        this._actors.Fill(owner, 255);

        if (low != 0)
        {
            this.Flush(view);
            this.Repaint(view, high, (left, top, right, bottom));
        }
    }

    /// <summary>
    /// Hands the rectangle to the repaint service, then redraws the scene
    /// caches up to its on-screen right and bottom edges.
    /// </summary>
    private void Repaint(Viewport view, int mode, ValueTuple<int, int, int, int> area)
    {
        // The service gets the unclipped rectangle. Clipping to the 320×200 screen only limits the
        // cache redraw below.
        this._services().Repaint(view.X, view.Y, mode, area.Item1, area.Item2, area.Item3, area.Item4);
        (int left, int top, int right, int bottom) = area;
        if (left > ScreenRight || top > ScreenBottom)
        {
            return;
        }

        if (right > ScreenRight)
        {
            right = ScreenRight;
        }
        else if (right < 0)
        {
            return;
        }

        if (bottom > ScreenBottom)
        {
            bottom = ScreenBottom;
        }
        else if (bottom < 0)
        {
            return;
        }

        // The right edge is rounded up to the next multiple of 4, and the draw ends one pixel
        // before it. A right of 101 becomes 104, so drawing reaches view X + 103.
        right = (right + 4) & -4;
        view.Caches?.Draw(view.X, view.Y, view.X + right - 1, view.Y + bottom, SceneDrawMask);
    }

    /// <summary>
    /// Frees an actor's record without touching its visible records.  Fails
    /// when the actor is already being removed or its visible record's class
    /// is at or past the limit.
    /// </summary>
    public bool Reclaim(int actor, int repaint, int mode)
    {
        EngineServices engine = this._engine();
        if (!engine.Animations.CommandsEnabled)
        {
            return false;
        }

        // The low three flag bits are the record's class. Classes 6 and 7 refuse reclaiming.
        byte visibleFlags = this.Visible.Get(this._actors.VisibleIndex(actor)).Flags;
        short slot = this._actors.BitmapSlot(actor);
        if ((this._actors.Flags(actor) & BeingRemoved) != 0 || (visibleFlags & 7) >= ClassLimit)
        {
            return false;
        }

        Viewport view = engine.View;
        ValueTuple<int, int, int, int> area = default;
        if (repaint != 0)
        {
            var (originX, originY) = this._actors.SpriteOrigin(actor);
            var (width, height) = this._actors.BitmapSize(actor);
            short left = (short)(originX - view.X);
            short top = (short)(originY - view.Y);
            area = (left, top, (short)(left + width), (short)(top + height));
        }

        // The animation is dropped only while the actor holds a bitmap slot.
        if (slot != NoBitmap)
        {
            short animation = this._actors.Animation(actor);
            if (animation > 0)
            {
                (engine.Animations.Cache
                    ?? throw new ScriptUnsupportedException(
                        "The animation cache is not held by this world.")).Drop(animation);
            }

            this._actors.SetBitmapSlot(actor, NoBitmap);
        }

        // Unlike Remove, a combatant always loses its effects and timed events here, whatever the
        // mode.
        if (this._objects.Entry(actor).Item1 == ObjectKind.Combatant)
        {
            this.RemoveEffects(actor);
            this._services().CancelTimedEvents(actor);
        }

        this.Graphs().Free(actor);
        this._resolver.Release(actor);
        this._actors.Fill(actor, 255);

        if (repaint != 0)
        {
            this.Flush(view);
            this.Repaint(view, mode, area);
        }

        return true;
    }

    /// <summary>
    /// Removes every effect the owner holds, clearing the party mark of each
    /// one whose parameter is a mark and whose source is a party slot.
    /// </summary>
    private void RemoveEffects(int owner)
    {
        ActorEffects? effects = this._effects();
        if (effects == null)
        {
            return;
        }

        EffectTable table = effects.Table;
        int index = table.LowerBound((short)owner);
        while (index < table.Count && table.Owner(index) == owner)
        {
            // Parameters from 138 up are party marks, and sources 0 to 3 are party slots.
            if (table.Parameter(index) >= FirstParameterMark && table.Source(index) < 4)
            {
                this._services().ClearPartyMark(table.Source(index), table.Parameter(index));
            }

            // A successful removal moves the next entry into this index, so the index advances
            // only when removal fails.
            if (!effects.RemoveSerial((short)owner, table.Serial(index)))
            {
                index++;
            }
        }
    }

    private ObjectGraphs Graphs()
        => this._graphs ??= new ObjectGraphs(this._objects, this._resolver.FreeLists, new RecordPools(this._objects));
}
