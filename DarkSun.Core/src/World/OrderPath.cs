/*
 * Moves one actor a step along a stored path or plans a fresh route for it, working on tile
 * coordinates that are cached positions shifted right by four. Run resolves the actor to an order
 * slot and clears the area flags under its footprint through Snapshot. It then either plays out
 * the next stored step with NextStep or calls Plan, which turns the order kind into a destination
 * and retries Build until it gets a route, a reached goal or a cancel. Every exit except the 9999
 * combat outcome goes through Leave, which may put the cleared flags back. The RouteFrame holds
 * the route, output and snapshot tables and is shared by all these methods.
 */
using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World;

/// <summary>
/// Runs one actor's planned path through the moving-object phase.
/// </summary>
public sealed class OrderPath
{
    /// <summary>
    /// Action value granted to an adjacent combatant just before CombatReactions resolves its free
    /// attack.
    /// </summary>
    private const int FreeAttackStatus = 1023;
    private const byte BusyFlag = 32;
    /// <summary>
    /// Tile distance above which a plan counts as far. Such a plan stamps LastFarPlan, and within
    /// FarPlanTicks of that stamp a farther destination decays the order.
    /// </summary>
    private const int FarDistance = 24;
    private const int FarPlanTicks = 32;
    private const int PlanNodes = 30;
    private const int RouteNodes = 80;
    /// <summary>
    /// Stored in the direction and step bytes to mean no step. Read as sbyte it is -1, which the
    /// negative checks in Run and Plan rely on.
    /// </summary>
    private const int NoDirection = 255;
    private const int Unlimited = 999;
    /// <summary>
    /// Moved value reported for actors in slots 4 and above; party slots report 1, or 0 for the
    /// selected slot.
    /// </summary>
    private const int MovedDefault = 2;
    private readonly ObjectStore objects;
    private readonly ActorTable actors;
    private readonly OrderTable orders;
    private readonly PathTable paths;
    private readonly OrderSlotResolver slots;
    private readonly WorldRegisters registers;
    private readonly DistanceWork distance;
    private readonly Func<RegionGrid> map;
    private readonly Func<uint> clock;
    private readonly Func<IMovementHost> host;
    private readonly Func<GameWorld?>? game;
    private readonly RouteFrame _frame;
    private RouteBuilder? _builder;
    /// <summary>
    /// Set by the far-plan throttle and never cleared here, so once set it takes precedence over
    /// UnknownDistance as Plan's starting distance in later calls.
    /// </summary>
    private int? _staleFarDistance;

    public OrderPath(ObjectStore objects, ActorTable actors, OrderTable orders, PathTable paths,
        OrderSlotResolver resolver, WorldRegisters registers, DistanceWork distance,
        Func<RegionGrid> map, Func<uint> clock, Func<IMovementHost> host,
        Func<GameWorld?>? game = null)
    {
        this.objects = objects;
        this.actors = actors;
        this.orders = orders;
        this.paths = paths;
        slots = resolver;
        this.registers = registers;
        this.distance = distance;
        this.map = map;
        this.clock = clock;
        this.host = host;
        this.game = game;
        _frame = new RouteFrame();
        // One reaction byte per combatant record, indexed by the record index, not by the actor
        // slot.
        Reactions = new byte[42];
    }

    public RouteFrame Frame => _frame;

    /// <summary>
    /// The builder is given the map getter, not a grid, and is created on first use around the
    /// shared frame.
    /// </summary>
    public RouteBuilder Builder => _builder ??= new RouteBuilder(_frame, map);

    public uint LastFarPlan { get; set; }

    public short SelectedDirection { get; set; }

    public int UnknownDistance { get; set; }

    public int? FieldResidue { get; set; }

    public (short X, short Y) UnknownDestination { get; set; }

    /// <summary>Attack reactions of the combatant records, one per record.</summary>
    public byte[] Reactions { get; }

    /// <summary>Runs one actor's path. Returns the result handle the caller should take.</summary>
    public int Run(int actor, bool initialize)
    {
        int slot = slots.Resolve(actor);
        // A slot past the table means no free slot could be had. Such an actor, or one whose flags
        // byte has bit 32 set, leaves with no snapshot and no known path.
        if (slot >= OrderTable.Slots || (actors.Flags(slot) & 32) != 0)
            return Leave(slot, 0, false);
        (ushort posX, ushort posY) = actors.CachedPosition(slot);
        // Positions are held in sixteenths of a tile; for example, 165 >> 4 gives tile 10.
        short x = (short)(posX >> 4);
        short y = (short)(posY >> 4);
        var (width, height) = ActorFootprint.Of(objects, slot);
        // The footprint must be set before Snapshot, which reads Builder.Footprint.
        Builder.SetFootprint(width, height);

        int snapshot = 0;
        // A direction byte of 128 or more, NoDirection included, reads as negative. An actor
        // without a pending step is therefore snapshotted fresh rather than reported as moved.
        if (initialize || (sbyte)paths.Direction(slot) < 0)
        {
            paths.SetDirection(slot, NoDirection);
            snapshot = Snapshot(slot, x, y);
        }
        else
        {
            int moved = slot < 4
                ? registers.SelectedActor != slot ? 1 : 0
                : MovedDefault;
            registers.Target = (short)slot;
            // Target is set to the slot before the host hears of the move.
            host().Moved(slot, x, y, moved);
            snapshot = Snapshot(slot, x, y);
            // Free attacks are checked only in combat and after the snapshot, so a return through
            // Leave can still restore it.
            if (registers.InCombat && CombatReactions(slot, out int outcome))
            {
                paths.SetDirection(slot, NoDirection);
                // Outcome 9999 is handed back as it is, skipping Leave; any other outcome leaves
                // normally and returns the slot.
                return outcome != 9999
                    ? Leave(slot, snapshot, true) : outcome;
            }
        }

        // A stored step takes precedence; Plan runs only when no step from 0 to 7 is left at the
        // cursor.
        if (NextStep(slot))
            return Leave(slot, snapshot, true);

        Plan(slot, x, y);
        return Leave(slot, snapshot, true);
    }

    /// <summary>Advances along the remaining planned steps, if any.</summary>
    private bool NextStep(int slot)
    {
        if (paths.Direction(slot) == NoDirection)
            return false;
        // The cursor indexes 16 step bytes, so a value of 16 or more means the stored steps are
        // used up.
        sbyte cursor = (sbyte)paths.Cursor(slot);
        if (cursor >= 16)
            return false;
        sbyte step = (sbyte)paths.Step(slot, cursor);
        // Only directions 0 to 7 are steps. The NoDirection that CopySteps writes after the last
        // copied step ends the walk.
        if (step < 0 || step >= 8)
            return false;
        paths.SetDirection(slot, (byte)step);
        paths.SetCursor(slot, (byte)(paths.Cursor(slot) + 1));
        return true;
    }

    /// <summary>Plans a route to the destination of the order, where one was asked for.</summary>
    private void Plan(int slot, short x, short y)
    {
        bool replanned = false;
        bool unreachable = false;
        // Starting distance for the far-plan stamp at the end, taken from the first of these three
        // that is set.
        int distance = FieldResidue
            ?? _staleFarDistance
            ?? UnknownDistance;
        short kind = orders.Kind(slot);
        (short destX, short destY) = UnknownDestination;
        // Kinds not listed here keep UnknownDestination as the goal.
        switch (kind)
        {
            case 1:
            case 10:
            case 11:
            case 13:
            case 18:
            case 19:
                short target = orders.Target(slot);
                // Kind 1 always uses the target's own tile, as the threat to flee from. The other
                // kinds try a free tile beside the target and fall back to the target's tile when
                // none fits.
                if (kind == 1 || !BestTileNear(target, slot, out destX, out destY))
                {
                    (ushort targetX, ushort targetY) = actors.CachedPosition(target);
                    short tileX = (short)(targetX >> 4);
                    destY = (short)(targetY >> 4);
                    destX = tileX;
                }
                if (kind == 1)
                {
                    Flee(x, y, ref destX, ref destY);
                    // A destination X of -1 never matches, so the loop below always stores a new
                    // start at the current tile and resets the walked count for a flee.
                    paths.SetDestination(slot, -1, paths.Destination(slot).Y);
                }
                break;
            case 15:
                short fixedTarget = orders.Target(slot);
                ReadOnlySpan<byte> record = orders.Record(slot);
                // A coordinate order keeps X in the target word and Y in the second word, at
                // record offset 2.
                destY = BinaryPrimitives.ReadInt16LittleEndian(record[2..]);
                destX = fixedTarget;
                break;
            case 17:
                paths.SetDirection(slot, NoDirection);
                return;
        }

        // This also covers a flee with no farther free tile, because Flee then returns the mover's
        // own tile.
        if (destX == x && destY == y)
        {
            paths.SetDirection(slot, NoDirection);
            return;
        }
        bool reject;
        bool reached;
        do
        {
            reject = false;
            reached = false;
            var previous = paths.Destination(slot);
            (short previousX, short previousY) = (previous.X, previous.Y);
            (short wantedX, short wantedY) = (destX, destY);
            // A changed destination restarts the route from the current tile. After a failed Build
            // the destination X is -1, so this branch runs again. If the start already is the
            // current tile, the order is cancelled; otherwise the route is retried from here.
            if (previousX != wantedX || previousY != wantedY)
            {
                if (replanned)
                {
                    var start = paths.Start(slot);
                    if (start.X == x && start.Y == y)
                    {
                        Cancel(slot, kind);
                        return;
                    }
                }
                paths.SetDestination(slot, destX, destY);
                paths.SetStart(slot, x, y);
                paths.SetWalked(slot, 0);
            }

            // Only non-party slots outside combat are throttled, measured in clock ticks since
            // LastFarPlan.
            if (!registers.InCombat && slot >= 4
                && clock() - LastFarPlan < FarPlanTicks)
            {
                // Within a few ticks of the last far plan, a far destination
                // decays the order instead of planning it again.
                _staleFarDistance = distance = GameWorld.Distance(x, y, destX, destY, this.distance);
                if (_staleFarDistance > FarDistance)
                {
                    paths.SetDirection(slot, NoDirection);
                    // With the kind negated, the switch above matches none of its cases on later
                    // calls.
                    orders.SetKind(slot, (short)-kind);
                    return;
                }
            }

            // Build returns 0 on success. Any other value invalidates the destination and loops
            // back to the retry check.
            if (Build(slot, destX, destY) != 0)
            {
                paths.SetDestination(slot, -1, paths.Destination(slot).Y);
                reject = true;
                replanned = true;
            }
            else
            {
                // Shorten gives the index of a route node, and 0 or less means no usable route
                // from the current tile. The first such failure retries from a reset start; a
                // second one cancels.
                int shortened = Builder.Shorten(x, y);
                if (shortened > 0)
                {
                    Builder.Orient();
                }
                else if (unreachable)
                {
                    Cancel(slot, kind);
                    return;
                }
                else
                {
                    unreachable = reject = true;
                    paths.SetDestination(slot, -1, paths.Destination(slot).Y);
                }
                // When the shortened node is the current tile, the walked count grows by that
                // index. The goal counts as reached only when the order's target and second words
                // equal this tile; otherwise the route is built again from the same start.
                if (!reject && _frame.Route(shortened, 0) == x && _frame.Route(shortened, 1) == y)
                {
                    paths.SetWalked(slot, (short)(paths.Walked(slot) + shortened));
                    if (orders.Target(slot) == x
                        && BinaryPrimitives.ReadInt16LittleEndian(orders.Record(slot)[2..]) == y)
                    {
                        reached = true;
                        paths.SetDirection(slot, NoDirection);
                    }
                    else
                    {
                        reject = true;
                    }
                }
                if (!reject && !reached)
                {
                    // The first planned steps are copied.
                    CopySteps(slot, destX, destY);
                }
            }
        } while (reject && !reached);

        // Directions 8 to 127 are not steps, so they are cleared; values of 128 and above already
        // read as negative.
        if ((sbyte)paths.Direction(slot) >= 8)
            paths.SetDirection(slot, NoDirection);
        // Example: a non-party actor given a route to a goal 30 tiles away stamps LastFarPlan. For
        // the next 32 ticks it then plans no destination farther than 24 tiles.
        if ((sbyte)paths.Direction(slot) > -1 && slot >= 4 && distance > FarDistance)
            LastFarPlan = clock();
    }

    /// <summary>Stops the plan; a coordinate order also has its kind cleared.</summary>
    private void Cancel(int slot, int kind)
    {
        paths.SetDirection(slot, NoDirection);
        // Clearing kind 15 drops a coordinate order whose route cannot be built. Other kinds keep
        // their order and only lose the direction.
        if (kind == 15)
            orders.SetKind(slot, 0);
    }

    private int Build(int slot, short destX, short destY)
    {
        // Attempts starts at 1 and drops after each call, so unless Builder.Build changes it the
        // loop makes at most two builds. It stops as soon as one build returns 0, and each build
        // starts from the stored start and carries the walked count.
        Builder.Attempts = 1;
        int bestIndex = -1;
        while (Builder.Attempts >= 0 && bestIndex != 0)
        {
            (short startX, short startY) = paths.Start(slot);
            bestIndex = Builder.Build(startX, startY, destX, destY,
                PlanNodes, 1, RouteNodes, paths.Walked(slot));
            --Builder.Attempts;
        }
        return bestIndex;
    }

    /// <summary>Copies the first planned steps, ending them with "no direction".</summary>
    private void CopySteps(int slot, short destX, short destY)
    {
        paths.SetCursor(slot, 0);
        // Output column 2 of a node is its direction, and columns 0 and 1 are its tile. Node 0
        // gives the current direction, nodes 1 to 15 fill steps 0 to 14, and step 15 is
        // NoDirection.
        paths.SetDirection(slot, (byte)_frame.Output(0, 2));
        int node = 1;
        for (; node < 16; node++)
        {
            paths.SetStep(slot, node - 1, (byte)_frame.Output(node, 2));
        }
        paths.SetStep(slot, node - 1, NoDirection);
        // The loop always ends at node 16, so this checks node 15. If node 15 is the destination,
        // step 14 also becomes NoDirection and the walk stops one step short of it.
        if (node > 1 && _frame.Output(node - 1, 0) == destX && _frame.Output(node - 1, 1) == destY)
            paths.SetStep(slot, node - 2, NoDirection);
    }

    /// <summary>
    /// Finds the free tile nearest a target, enlarged by the footprint of the
    /// actor behind the route.
    /// </summary>
    public bool BestTileNear(int target, int slot, out short bestX, out short bestY)
    {
        bestX = 0;
        bestY = 0;
        bool found = false;
        int best = Unlimited;
        var (width, height) = ActorFootprint.Of(objects, slot);
        // Sets the builder to the mover's footprint, which Fit then uses.
        Builder.SetFootprint(width, height);
        var (targetWidth, targetHeight) = ActorFootprint.Of(objects, target);
        (int targetX, int targetY) = Tile(target);
        (int fromX, int fromY) = Tile(slot);
        // The scan covers a ring one tile wide around the target's footprint, grown by the mover's
        // footprint. For footprints of size 0 around target (10,10), it visits the eight tiles
        // from (9,9) to (11,11) except (10,10).
        for (int x = targetX - targetWidth - 1 - width; x <= targetX + targetWidth + width + 1; x++)
        {
            for (int y = targetY + height + 1; y >= targetY - targetHeight - 1; y--)
            {
                if (targetX - targetWidth - width <= x && targetX + targetWidth + width >= x
                    && targetY - targetHeight <= y && targetY + height >= y)
                    continue; // The target footprint itself is not considered.

                if (Builder.Fit(x, y) != 0)
                    continue;
                // Distance is measured from the mover's tile. The scan runs x upward and y
                // downward, and ties keep the first tile in that order.
                int tileDistance = GameWorld.Distance(x, y, fromX, fromY, distance);
                // A new best tile keeps the previous if the distance is equal.
                if (tileDistance < best)
                {
                    (short bestSX, short bestSY) = ((short)x, (short)y);
                    (bestX, bestY) = (bestSX, bestSY);
                    best = tileDistance;
                    found = true;
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Picks the free tile farthest from the threat, writing it back as the new
    /// threat position before the route is built towards it.
    /// </summary>
    private void Flee(short fromX, short fromY, ref short threatX, ref short threatY)
    {
        (int width, int height) = Builder.Footprint;
        // The threat tile is kept aside because the ref pair is reset to the mover's own tile,
        // which is the answer when no farther free tile exists.
        short threatDistanceX = threatX;
        short threatDistanceY = threatY;
        (threatX, threatY) = (fromX, fromY);
        int distance = GameWorld.Distance(fromX, fromY, threatDistanceX, threatDistanceY, this.distance);
        // Candidate tiles span 4 either side in x, and from 4 above to 6 below in y. Each kept
        // tile must be strictly farther from the threat than the best so far, starting from the
        // mover's own distance.
        for (int x = fromX - 4; x <= fromX + 4; x++)
        {
            for (int y = fromY + 4; y >= fromY - 6; y--)
            {
                if (fromX - width <= x && fromX + width >= x && fromY - height <= y && fromY + height >= y)
                    continue; // The actor's own footprint is not a flee tile.

                int tileDistance = GameWorld.Distance(threatDistanceX, threatDistanceY, x, y, this.distance);
                if (tileDistance <= distance)
                    continue;
                if (Builder.Fit(x, y) != 0)
                    continue;
                (threatX, threatY) = ((short)x, (short)y);
                distance = tileDistance;
            }
        }
    }

    /// <summary>
    /// Clears the area flags under the builder's footprint and keeps which tiles
    /// had them, so that they can be restored.
    /// </summary>
    private int Snapshot(int slot, short x, short y)
    {
        // Footprint tiles run from x-width to x+width and from y up to y-height. Tiles whose
        // GetFlag40 test is nonzero have bits 96 cleared and are listed in the frame's snapshot
        // table. The returned count is what Restore needs.
        var (width, height) = Builder.Footprint;
        int count = 0;
        for (int dx = -width; dx <= width; dx++)
        {
            for (int dy = 0; dy <= height; dy++)
            {
                if (RegionGrid.GetFlag40(map(), x + dx, y - dy) == 0)
                    continue;
                RegionGrid.ClearFlag(map(), x + dx, y - dy, 96);
                _frame.Snapshot(count, 0) = (short)(x + dx);
                _frame.Snapshot(count, 1) = (short)(y - dy);
                count++;
            }
        }
        return count;
    }

    private void Restore(int count)
    {
        for (int index = 0; index < count; index++)
        {
            // Sets both bits of 96 back on every listed tile.
            RegionGrid.SetFlag(map(), _frame.Snapshot(index, 0), _frame.Snapshot(index, 1), 96);
        }
    }

    /// <summary>
    /// Grants a free attack against the mover, when an adjacent combatant whose
    /// record byte is 1 has a nonzero reaction and differs in its group byte.
    /// Gives the special outcome through <paramref name="outcome"/> when the
    /// mover has no action left and is no combatant or its record byte exceeds 1.
    /// </summary>
    private bool CombatReactions(int slot, out int outcome)
    {
        // The outcome stays the slot unless the special 9999 is chosen below.
        outcome = slot;
        if (ActorFootprint.Character(objects, slot) is null)
            return false; // Only a party member is affected.
        int moverRecord = objects.Entry(slot).Index;
        for (int actor = 0; actor < OrderTable.Slots; actor++)
        {
            if (ActorFootprint.Character(objects, actor) is null)
                continue;
            int record = objects.Entry(actor).Index;
            // An attacker needs record byte 28 equal to 1, a nonzero reaction, a byte 29 that
            // differs from the mover's, and a footprint within one tile of the mover's.
            if (CombatByte(record, 28) != 1 || Reactions[record] == 0
                || CombatByte(record, 29) == CombatByte(moverRecord, 29)
                || FootprintDistance(actor, slot) > 1)
                continue;

            // An eligible free attack throws, rather than being skipped, when there is no world
            // getter or it returns null.
            GameWorld world = game?.Invoke() ?? throw new ScriptUnsupportedException(
                "The free attack needs the world's attack resolution.");
            AttackResolver attacks = world.Attacks;
            attacks.SharedList.Collect(world, actor);
            world.CombatState.GrantActions(actor, FreeAttackStatus);
            attacks.Resolve(actor, slot, attacks.SharedList, distance: 1);
            // An attacker whose actions reach zero has its reaction cleared.
            if (world.CombatState.Actions(record) == 0)
                Reactions[record] = 0;
            // When the mover's actions have bit 0 clear, the scan stops at this attacker. With bit
            // 0 set, it goes on to the next adjacent combatant.
            if ((world.CombatState.Actions(moverRecord) & 1) == 0)
            {
                if (objects.Entry(slot).Kind == ObjectKind.None
                    || (sbyte)CombatByte(moverRecord, 28) > 1)
                {
                    outcome = 9999;
                    registers.Mode = 4;
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>Minimum tile distance between the footprints of two actors.</summary>
    public int FootprintDistance(int first, int second)
    {
        var (firstWidth, firstHeight) = ActorFootprint.Of(objects, first);
        var (secondWidth, secondHeight) = ActorFootprint.Of(objects, second);
        (int firstX, int firstY) = Tile(first);
        (int secondX, int secondY) = Tile(second);
        int result = Unlimited;
        // The minimum is found by brute force over every tile pair. Two footprints of width 1 and
        // height 1 each cover 6 tiles, giving 36 distances.
        for (int dx = -firstWidth; dx <= firstWidth; dx++)
        {
            for (int dy = 0; dy <= firstHeight; dy++)
            {
                for (int sx = -secondWidth; sx <= secondWidth; sx++)
                {
                    for (int sy = 0; sy <= secondHeight; sy++)
                    {
                        result = Math.Min(result, GameWorld.Distance(
                            firstX + dx, firstY - dy, secondX + sx, secondY - sy, distance));
                    }
                }
            }
        }
        return result;
    }

    /// <summary>Minimum tile distance between an actor's footprint and a tile.</summary>
    public int FootprintToTile(int actor, int tileX, int tileY)
    {
        var (width, height) = ActorFootprint.Of(objects, actor);
        (int actorX, int actorY) = Tile(actor);
        int result = Unlimited;
        for (int dx = -width; dx <= width; dx++)
        {
            for (int dy = 0; dy <= height; dy++)
            {
                result = Math.Min(result, GameWorld.Distance(actorX + dx, actorY - dy, tileX, tileY, distance));
            }
        }
        return result;
    }

    /// <summary>
    /// Reads one combatant record byte at record index times the pool stride, plus offset.
    /// </summary>
    private byte CombatByte(int record, int offset)
    {
        int stride = objects.Layout.Stride(ObjectKind.Combatant);
        return objects.Pool(ObjectKind.Combatant)![record * stride + offset];
    }

    private (int X, int Y) Tile(int actor)
    {
        (ushort posX, ushort posY) = actors.CachedPosition(actor);
        return (posX >> 4, posY >> 4);
    }

    /// <summary>
    /// The selected actor's direction is copied out only for a known path that has a step. The
    /// snapshot is restored only for a combatant whose first record word is positive, and a count
    /// of 0 restores nothing.
    /// </summary>
    private int Leave(int slot, int snapshot, bool pathKnown)
    {
        if (pathKnown && registers.SelectedActor == slot && paths.Direction(slot) != NoDirection)
            SelectedDirection = (sbyte)paths.Direction(slot);
        var (kind, record) = objects.Entry(slot);
        if (kind == ObjectKind.Combatant
            && BinaryPrimitives.ReadInt16LittleEndian(objects.Pool(ObjectKind.Combatant).AsSpan(record * objects.Layout.Stride(ObjectKind.Combatant))) > 0)
            Restore(snapshot);
        return slot;
    }
}
