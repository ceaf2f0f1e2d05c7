using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World;

// The per-frame animation pass: the command-stream walk that steps every visible actor, moves
// its sprite across the tile map and collects the rectangles to redraw.
public sealed class AnimationStepping
{
    GameWorld world;
    IWorldUpdateHost host;
    System.Func<short> activeActor;
    System.Action<short> setActiveActor;
    private const byte Redraw = 64;
    private const byte VisibleHidden = 128;
    private const int Actors = 320;
    private const int NoActor = 9999;
    public AnimationStepping(GameWorld world, IWorldUpdateHost host, System.Func<short> activeActor, System.Action<short> setActiveActor)
    {
        this.world = world;
        this.host = host;
        this.activeActor = activeActor;
        this.setActiveActor = setActiveActor;
        // The array holds one rectangle per actor plus one.
        _rectangles = new UpdateRect[320 + 1];
    }
    ActorTable Table => world.Actors;

    // Set when a tick arrived; the pass clears it.
    public bool TickPending { get; set; }
    // While off, a combatant's moving command walks through the combat move step.
    public bool CommandMovement
    {
        get => world.CombatState.AnimationMode != 0;
        set => world.CombatState.AnimationMode = (short)(value ? 1 : 0);
    }
    // Only the rows the last pass wrote are current; the rest hold what earlier passes left.
    readonly UpdateRect[] _rectangles;
    internal void LoadRectangle(int index, UpdateRect rectangle) => _rectangles[index] = rectangle;
    public System.Collections.Generic.IReadOnlyList<UpdateRect> Rectangles => _rectangles;

    // The command pass over the visible actors. Returns the number of rectangles written.
    public int Pass(short viewX, short viewY, bool includeMoving, out bool changed, int mode)
    {
        changed = false;
        var anims = world.Engine.Animations;
        // With the gates closed or no tick, nothing steps and TickPending stays set.
        if (!anims.CommandsEnabled || !TickPending || !anims.ResourcesEnabled)
            return 0;
        // The view is 320 by 200 pixels.
        short right = (short)(viewX + 320);
        short bottom = (short)(viewY + 200);
        short cornerX = right, cornerY = bottom;
        int count = 0;
        for (int i = 0; i < 320; i++)
        {
            if (Table.VisibleIndex(i) < 0) continue;
            if ((Table.Flags(i) & 32) != 0 && !includeMoving && !(mode == -1 && ((Table.Flags(i) & 8) == 0))) continue; // mode -1 collects every stepping actor
            int result = Animate(viewX, viewY, cornerX, cornerY, i, count);
            // Bit 0 means Animate wrote its rectangle at count, so the count moves on.
            if ((result & 1) != 0)
                count++;
            else if (mode != 0)
            {
                // The fallback runs only for a nonzero mode. It also writes at count, but the
                // count advances only when the rectangle meets the view.
                result = OnScreen(viewX, viewY, cornerX, cornerY, i, count);
                if ((result & 2) != 0) count++;
            }
            if ((result & 2) != 0) changed = true;
        }
        // The tick is consumed only after a full walk; the early return keeps it pending.
        TickPending = false;
        return count;
    }
    // Ends the walk step of every collected actor that moved.
    public void Complete(int count)
    {
        for (int index = 0; index < count; index++)
        {
            int actor = _rectangles[index].Actor;
            byte flags = Table.Flags(actor);
            // This applies to an actor whose command stopped running (bit 0 clear) while its walk
            // flag (32) is still set.
            if ((flags & 1) == 0 && (flags & 32) != 0)
            {
                var slot = world.Resolver.Visible.Owner(Table.VisibleIndex(actor));
                Table.SetFlags(actor, (byte)(flags & ~32));
                // When the owner is the active actor, the path run's result becomes the new active
                // actor.
                if (slot == activeActor()) setActiveActor((short)EndStep(slot));
                else EndStep(slot);
            }
        }
    }
    int EndStep(int actor)
    {
        host.Introduced(actor);
        if (world.Registers.InCombat)
            world.CombatMove.Permissions.Refresh(actor);
        if ((short)actor != NoActor) Table.SetFlags(actor, (byte)(Table.Flags(actor) & ~32));
        return world.PathService.Run(actor, false);
    }
    // One actor's frame pass: its rectangle is written at `index`. Returns bit 0 while the pass
    // holds, bit 1 when the rectangle meets the view.
    internal int Animate(short viewX, short viewY, short right, short bottom, int actor, int index)
    {
        var anims = world.Engine.Animations;
        var visible = world.Resolver.Visible;
        if (!anims.CommandsEnabled || !TickPending)
            return 0;
        byte flags = Table.Flags(actor);
        // Flag 0x80 ends the actor's command run without drawing anything.
        if ((flags & 0x80) != 0) { Table.SetFlags(actor, (byte)(flags & ~1)); return 0; }
        // The frame clock against the next step's delay.
        byte state = Table.AnimationState(actor);
        // States above 99 count in tens; 120 waits 1200 ticks, while 99 waits 99.
        short scale = state > 99 ? (short)(state * 10) : state;
        if ((uint)(Table.AnimationTick(actor) + scale) > anims.Clock) return 0;
        VisibleRecord cell;
        if ((flags & 1) == 0)
        {
            cell = visible.Get(Table.VisibleIndex(actor));
            if ((cell.Flags & Redraw) == 0) return 0;
        }
        var (width, height) = Table.BitmapSize(actor);
        if (width < 0 || height < 0)
            world.Bitmaps.Prepare(actor, false, flags & 4);
        // Flag 2 draws the union of the actor's marked cells; otherwise only the current frame is
        // drawn.
        if ((flags & 2) != 0)
        {
            Union(index, actor);
        }
        else
            _rectangles[index] = Current(actor);
        // The rectangle is kept from before the step, so the view test covers both the old and the
        // new place.
        UpdateRect current = _rectangles[index];
        anims.Materialize(actor);
        if (Table.Animation(actor) <= -1)
            Table.SetFlags(actor, (byte)(Table.Flags(actor) & ~1));
        else
        {
            cell = visible.Get(Table.VisibleIndex(actor));
            // A command runs only while the cell's redraw mark is clear, as Union leaves it.
            if ((cell.Flags & Redraw) == 0) RunCommand(actor);
        }
        short slot = Table.VisibleIndex(actor);
        cell = visible.Get(slot);
        // The redraw mark is cleared after every frame pass.
        cell.Flags &= unchecked((byte)~Redraw);
        visible.Set(slot, cell);
        return ((Meets(current, viewX, viewY, right, bottom)
            || Meets(Current(actor), viewX, viewY, right, bottom))
            ? 2 : 0) | 1;
    }
    // Runs one command of the actor's stream and advances the stream.
    private void RunCommand(int actor)
    {
        var cache = world.Engine.Animations.Cache
            ?? throw new DarkSun.Core.Scripting.ScriptUnsupportedException("The animation cache is not attached to the actor animations.");
        short slot = Table.Animation(actor);
        int command = Table.Command(actor);
        // Past the stream's end the running bit clears, but command 0 still runs this frame.
        if (command >= cache.CommandCount(slot)) { Table.SetFlags(actor, (byte)(Table.Flags(actor) & ~1)); command = 0; }
        byte[] header = Command(cache, slot, command);
        // Movement bytes 3 and 4 decide whether a combatant's command counts as a move.
        if (!CommandMovement && world.Objects.Entry(actor).Item1 == ObjectKind.Combatant && (header[3] != 0 || header[4] != 0))
        {
            // The combat move step owns the walk.
            world.CombatMove.Step.Move(actor, CombatFacing(actor), 16);
        }
        else Step(actor, header);
        if ((header[2] & 2) == 0)       // bit 1 clear: go on to the next command
        {
            Table.SetCommand(actor, (byte)(Table.Command(actor) + 1));
            // The repeat bit below is read from the record just moved to, not from the one that
            // ran.
            header = Command(cache, slot, Table.Command(actor));
        }
        if ((header[2] & 1) != 0)       // bit 0: the command cycle repeats
            Table.SetCommand(actor, header[0]);
    }
    // The 8-byte command record at the index, or zeros past the stream's end.
    internal static byte[] Command(AnimationCache cache, int slot, int index)
    {
        var stream = cache.Commands(slot);
        var record = new byte[8];
        // A record is copied only when all 8 of its bytes lie inside the stream.
        if (stream != null && (index + 1) * 8 <= stream.Length)
            System.Array.Copy(stream, index * 8, record, 0, 8);
        return record;
    }
    // The facing word of a combat creature's record.
    private short CombatFacing(int actor)
    {
        var (kind, record) = world.Objects.Entry(actor);
        return System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian((world.Objects.Pool(kind)
            ?? throw new DarkSun.Core.Scripting.ScriptUnsupportedException("The Combatant pool is not loaded.")).AsSpan(record *
            world.Objects.Layout.Stride(kind) + 56));
    }
    // The current frame's pixel rectangle.
    UpdateRect Current(int actor)
    {
        var (x, y) = Table.SpriteOrigin(actor);
        var (width, height) = Table.BitmapSize(actor);
        return new UpdateRect(x, y, width, height, actor);
    }
    public void MarkRectangle(int actor, int index)
    {
        var anims = world.Engine.Animations;
        if (!anims.CommandsEnabled || !TickPending || (ushort)actor >= 320 || Table.VisibleIndex(actor) < 0)
            return;
        if ((uint)index >= (uint)_rectangles.Length)
            throw new Scripting.ScriptFatalException($"The update rectangle {index} lies outside the list.");
        _rectangles[index] = Current(actor);
    }
    // The on-screen bounds test.
    static bool Meets(UpdateRect r, short viewX, short viewY, short right, short bottom) => (r.X <= right && r.X + r.Width >= viewX && r.Y <= bottom && r.Y + r.Height >= viewY);
    // The visible test of an actor without a running command.
    private int OnScreen(short viewX, short viewY, short right, short bottom, int actor, int index)
    {
        if (!world.Engine.Animations.CommandsEnabled || !TickPending
            || (Table.Flags(actor) & 8) != 0)
            return 0;
        var (width, height) = Table.BitmapSize(actor);
        if (width < 0 || height < 0)
            world.Bitmaps.Prepare(actor, false, Table.Flags(actor) & 4);
        _rectangles[index] = Current(actor);
        return Meets(_rectangles[index], viewX, viewY, right, bottom) ? 2 : 0;
    }
    // The union of the actor's marked visible cells at `index`; each cell's marker clears as the
    // walk passes it.
    internal void Union(int index, int actor)
    {
        var visible = world.Resolver.Visible;
        // With no marked cell the sentinels stay, giving a rectangle at 20000,20000 whose width
        // and height are -20001.
        int left = 20000, top = 20000, right = -1, bottom = -1;
        var (anchorX, anchorY) = Table.Anchor(actor);
        var (bitmapWidth, bitmapHeight) = Table.BitmapSize(actor);
        for (int index2 = 0; index2 < visible.Count; index2++)
        {
            var cell = visible.Get(index2);
            if (cell.Owner != actor || (cell.Flags & Redraw) == 0) continue;
            short cellX = (short)(cell.X - anchorX);
            // The cell's Z lifts the sprite by that many pixels.
            short cellY = (short)(cell.Y - anchorY - cell.Z);
            left = System.Math.Min(left, cellX);
            top = System.Math.Min(top, cellY);
            right = System.Math.Max(right, (short)(cellX + bitmapWidth));
            bottom = System.Math.Max(bottom, (short)(cellY + bitmapHeight));
            var mark = cell;
            mark.Flags &= unchecked((byte)~Redraw);
            visible.Set(index2, mark);
        }
        _rectangles[index] = new UpdateRect(
            left, top, right - left, bottom - top, actor);
    }
    // Applies one command record: frame, anchor and position moves, the timing state, a sound,
    // and the visible cell's hidden bit (header byte 2, bit 2).
    internal void Step(int actor, byte[] c)
    {
        var anims = world.Engine.Animations;
        var visible = world.Resolver.Visible;
        var bitmaps = world.Bitmaps;
        bool falling = false;
        if (!anims.CommandsEnabled) return;
        if (c[0] != 0xFF)
        {
            short cachedSlot = visible.Owner(Table.VisibleIndex(actor));
            byte flags = Table.Flags(actor);
            // Bit 5 selects the large bitmap (flag 4); a bitmap is prepared only when that choice
            // changes.
            if ((c[2] & 32) != 0) { if ((flags & 4) == 0) { bitmaps.Prepare(cachedSlot, true, 1); Table.SetFlags(actor, (byte)(Table.Flags(actor) | 4)); } }
            // The large bitmap stays until a command without bit 5 arrives.
            else if ((flags & 4) != 0) { bitmaps.Prepare(cachedSlot, true, 0); Table.SetFlags(actor, (byte)(Table.Flags(actor) & ~4)); }
            // An actor without a bitmap slot falls back to the normal bitmap.
            if (Table.BitmapSlot(actor) == -1) { bitmaps.Prepare(cachedSlot, true, 0); Table.SetFlags(actor, (byte)(Table.Flags(actor) & ~4)); }
            if (Table.BitmapSlot(actor) != -1)
            {
                short bitmapSlot = Table.BitmapSlot(actor);
                // A frame beyond the list stops the command before any timing or position changes.
                if (c[0] >= bitmaps.FrameCount(bitmapSlot)) // past the loaded frame list
                {
                    Table.SetFlags(actor, (byte)(Table.Flags(actor) & ~1));
                    return;
                }
                Table.SetBitmapFrame(actor, c[0]);
                var (bmpWidth, bmpHeight) = bitmaps.FrameBytes(bitmapSlot, c[0]);
                Table.SetBitmapSize(actor, bmpWidth, bmpHeight);
            }
            var (anchorX, anchorY) = Table.Anchor(actor);
            if (c[3] != 0 || c[4] != 0 || c[5] != (byte)anchorX || c[6] != (byte)anchorY)
            {
                // A combat creature that is not hasted anchors at its bitmap's bottom centre.
                var (kind, record) = world.Objects.Entry(visible.Owner(Table.VisibleIndex(actor)));
                if (kind == ObjectKind.Combatant && !world.ConditionsOf(cachedSlot).Has(EffectKind.Hasted) && Table.BitmapSlot(actor) != -1)
                {
                    var (bmpWidth, bmpHeight) = Table.BitmapSize(actor);
                    Table.SetAnchor(actor, (sbyte)(bmpWidth / 2), bmpHeight);
                }
                else
                    Table.SetAnchor(actor, (sbyte)c[5], (sbyte)c[6]);
                var (positionX, positionY) = Table.CachedPosition(actor);
                // The move bytes are signed, so 0xFE moves two sixteenths of a tile back.
                Table.SetCachedPosition(actor, (ushort)(positionX + (sbyte)c[3]), (ushort)(positionY + (sbyte)c[4]));
                falling = c[3] != 0 || c[4] != 0;
                // The moved sprite is placed again in the visible set.
                short occSlot = Table.VisibleIndex(actor);
                var cell = world.Placer.Resync(actor, visible.Get(occSlot));
                // Placing can move the cell to another index, so the new index is stored back.
                Table.SetVisibleIndex(actor, (short)visible.Place(occSlot, cell, visible.Count, Table));
                var (x, y) = Table.SpriteOrigin(actor);
                // A sprite origin outside -64..2048 by -64..1568 stops the command.
                if (x < -64 || y < -64 || x > 2048 || y > 1568)
                {
                    Table.SetFlags(actor, (byte)(Table.Flags(actor) & ~1));
                    return;
                }
                // Flag 32 marks a walk step for Complete to finish.
                if (c[3] != 0 || c[4] != 0 || (c[2] & 16) != 0) Table.SetFlags(actor, (byte)(Table.Flags(actor) | 32));
            }
        }
        // In combat a moving command gets delay 0, so the next step comes on the next tick.
        Table.SetAnimationState(actor, falling && world.Registers.InCombat ? (byte)0 : c[1]);
        // The next step waits until this tick plus the scaled state.
        Table.SetAnimationTick(actor, anims.Clock);
        if (c[7] != 0)
            host.PlaySound(c[7]);
        // Header bit 1 ends the running command after this step.
        if ((c[2] & 2) != 0) Table.SetFlags(actor, (byte)(Table.Flags(actor) & ~1));
        short visibleSlot = Table.VisibleIndex(actor);
        var visibleCell = visible.Get(visibleSlot);
        visibleCell.Flags = (byte)((c[2] & 4) != 0 ? visibleCell.Flags | VisibleHidden : visibleCell.Flags & ~VisibleHidden);
        visible.Set(visibleSlot, visibleCell);
    }
}
