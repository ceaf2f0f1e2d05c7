using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World;

// The per-cycle walk over the object table that moves items, hunting creatures and flagged
// actors, followed by the follower-formation pass that runs at the end of every walk.
public sealed class ActorUpdatePass
{
    private GameWorld world;
    private ScriptEvents events;
    private IWorldUpdateHost host;
    public ActorUpdatePass(GameWorld world, ScriptEvents events, IWorldUpdateHost host)
    {
        this.world = world;
        this.events = events;
        this.host = host;
    }
    private OrderTable Orders => world.Orders;
    private PathTable Paths => world.Paths;
    // An argument at or above this value walks the slots from the cursor on.
    public const int Rolling = 9999;
    private const int Budget = 4;
    private const byte ProcessingMark = 0x80;
    private const byte Hidden = 0x80;
    private static readonly sbyte[] Formation = { 3, 5, 4 };
    public static IReadOnlyList<sbyte> FormationOffsets => Formation;
    private const int NoPath = 0xFF;
    private const int Blocked = -1;
    private const int TimeJump = 60;

    public short Cursor { get; set; }
    public int LastSync { get; set; }

    public void Run(int argument)
    {
        var anims = world.Engine.Animations;
        // The ushort cast makes negative arguments count as rolling too, so -1 becomes 65535,
        // which is at least 9999.
        bool rolling = (ushort)argument >= Rolling;
        int first = rolling ? Cursor : argument;
        // A rolling walk covers the slots from the cursor up to 47; any other argument names
        // exactly one slot.
        int stop = rolling ? 48 : argument + 1;
        uint start = anims.Clock;
        bool syncTime = false;
        // This holds only when LastSync runs more than 60 ahead of the time register. The
        // formation pass then clears each companion's sync marks.
        if (LastSync - world.Registers.Time > TimeJump)
        {
            syncTime = true;
            LastSync = world.Registers.Time;
        }
        // The walk stops once the animation clock has moved 4 ticks past its start. The unsigned
        // difference survives a clock wrap, and the cursor records where the next rolling walk
        // resumes.
        for (int slot = first; slot < stop && anims.Clock - start < Budget; slot++)
        {
            if (Eligible(slot))
            {
                // A rolling walk skips the order of a slot that already holds the mark.
                if (!rolling || (Orders.Flags(slot) & ProcessingMark) == 0)
                    Work(slot);
                SetMark(slot, rolling);
                // The cursor passes every slot the walk reaches, whether or not it is eligible.
                Cursor = (short)(slot + 1);
            }
            else
                Cursor = (short)(slot + 1);
        }
        // The cursor wraps only after a rolling walk reaches the table's end. A walk cut short by
        // the budget leaves it mid-table.
        if (Cursor >= 48 && rolling)
            Cursor = 0;
        // The formation runs even when the budget stopped the walk early.
        Formation_(argument, rolling, syncTime);
    }

    // A slot keeps an order only while the thing behind it acts: an item, or a combatant
    // creature in hunt mode.
    private bool Eligible(int slot)
    {
        var (kind, record) = world.Objects.Entry(slot);
        // && binds tighter than ||, so an item is eligible whatever its record holds.
        return kind == ObjectKind.Combatant && CombatByte(record, 0x1C) == 1 || kind == ObjectKind.Item;
    }

    // A rolling walk clears the processing mark, any other sets it.
    private void SetMark(int slot, bool rolling)
    {
        Orders.SetFlags(slot, (byte)(rolling ? Orders.Flags(slot) & ~ProcessingMark : Orders.Flags(slot) | ProcessingMark));
    }

    // One actor's slice of the pass. A negative kind is made positive again and counts as a
    // combat mark.
    private void Work(int slot)
    {
        var (tileX, tileY) = Tile(slot);
        short kind = Orders.Kind(slot);
        bool combatMark = false;
        if (kind < 0)
        {
            kind = (short)-kind;
            // The positive kind is stored back, so the combat mark fires only once per negated
            // order.
            Orders.SetKind(slot, kind);
            combatMark = true;
        }
        short destX;
        short destY;
        short target;
        if (kind == 15)
        {
            destX = Orders.Target(slot);
            // In a kind 15 order the target field holds the destination X, and the int16 at record
            // offset 2 holds Y.
            destY = BinaryPrimitives.ReadInt16LittleEndian(Orders.Record(slot).Slice(2));
            target = Orders.Target(slot);
        }
        else                    // the order carries the actor to overtake
        {
            target = Orders.Target(slot);
            var (targetX, targetY) = world.Actors.CachedPosition(target);
            // Positions are in sixteenths of a tile; for example, 0x135 >> 4 gives tile 19.
            destX = (short)(targetX >> 4);
            destY = (short)(targetY >> 4);
        }
        int destination = FootprintToTile(slot, destX, destY);
        bool moving = Paths.Direction(slot) != NoPath;
        // Far from its goal, a moving actor outside the party only gets its callbacks.
        bool paused = moving && slot >= 4;
        if (destination > 24 && paused)
        {
            Callbacks(slot);
            return;
        }
        switch (kind)
        {
            // The guards are tested in order. A kind 15 order matching neither guard does nothing
            // here but still gets its callbacks.
            case 15 when destination == 0:      // arrives: clear the order
                Arrive(slot, clearOrder: true);
                break;
            case 15 when Orders.Target(slot) != tileX:
                if (combatMark || Paths.Destination(slot).Item1 == Blocked)
                    Plan(slot, slot);
                break;
            case 1:
                Plan(slot, slot);
                break;
            case 10 when FootprintDistance(slot, target) > 1:   // head for the target
                Plan(slot, tileY);
                break;
            case 10:
                host.Greeted(slot, target);
                break;
            case 11 when FootprintDistance(slot, target) > 2:   // keep following
                Plan(slot, tileY);
                break;
            case 11:                                            // stop dead
                // The order stays in place, so following resumes once the distance grows past 2
                // again.
                Paths.SetDirection(slot, NoPath);
                break;
            case 13 when FootprintDistance(slot, target) > 1:   // run up to it
                Plan(slot, tileY);
                break;
            case 13:
                Arrive(slot, clearOrder: true);
                break;
            case 18 when FootprintDistance(slot, target) > 3:   // creature close enough to strike
                Plan(slot, tileY);
                break;
            case 18:
                Arrive(slot, clearOrder: true);
                host.HuntArrived(tileX, tileY);
                break;
            case 19 when FootprintDistance(slot, target) > 1:   // one step away
                Plan(slot, tileY);
                break;
            case 19:                                            // attack, once
                Arrive(slot, clearOrder: true);
                // Only while the combat state is up.
                if (world.Registers.InCombat)
                {
                    var list = world.Attacks.SharedList;
                    list.Collect(world, slot);
                    world.Attacks.Resolve(slot, target, list, 1);
                }
                break;
            case 12:
            case 14:
            case 16:
            case 17:
                break;
        }
        // Every kind reaches this, including the empty ones and unmatched guards.
        Callbacks(slot);
    }

    // Runs the path finder with the residue as its field value, restoring the old one after.
    private void Plan(int slot, int residue)
    {
        var paths = world.PathService;
        int? saved = paths.FieldResidue;
        paths.FieldResidue = (short)residue;
        // The finally restores the old residue even when the path finder throws.
        try { paths.Run(slot, true); }
        finally { paths.FieldResidue = saved; }
    }
    // The direction becomes 0xFF at once.
    private void Arrive(int slot, bool clearOrder)
    {
        if (clearOrder)
            Orders.SetKind(slot, 0);
        Paths.SetDirection(slot, NoPath);
    }
    // The idle scripts and the visibility callback.
    private void Callbacks(int slot)
    {
        events.Idle(slot);
        events.Visibility(slot);
    }

    // The companions of the selected actor take up their places around it.
    private void Formation_(int argument, bool rolling, bool syncTime)
    {
        WorldRegisters regs = world.Registers;
        var objects = world.Objects;
        OrderPath paths = world.PathService;
        short selected = regs.SelectedActor;
        var (selX, selY) = Tile(selected);
        int offset = 0;
        // Only actors 0 to 3 take a place in the formation.
        for (int actor = 0; actor < 4; actor++)
        {
            if (selected != actor && objects.Entry(actor).Item1 != 0 &&
                CombatByte(objects.Entry(actor).Item2, 0x1C) == 1 && (world.Actors.Flags(actor) & Hidden) == 0)
            {
                // The first three companions use offsets 3, 5 and 4 added to the leader's
                // direction; any later one adds the direction twice. With direction 6, the first
                // companion gets 9, which wraps to 1 below.
                short offsetX = (short)((offset < Formation.Length ? Formation[offset] : (sbyte)paths.SelectedDirection)
                    + paths.SelectedDirection);
                // Every qualifying companion advances the offset, even one not updated in this
                // pass, so each keeps its place.
                offset++;
                if (actor == (short)argument || rolling)
                {
                    if (offsetX >= 8)
                        offsetX -= 8;
                    short destX = (short)selX;
                    short destY = (short)selY;
                    // The leader's current step comes first, so the companions aim where it is
                    // heading.
                    byte trailDir = Paths.Direction(selected);
                    if (trailDir != NoPath)
                        paths.Builder.Advance((sbyte)trailDir, ref destX, ref destY);
                    var (newX, newY) = Tile(actor);
                    paths.Builder.Diagonal = 1;
                    paths.Builder.Advance(offsetX, ref destX, ref destY);
                    // The third companion steps twice along its offset and stands a tile farther
                    // out.
                    if (offset == 3)
                        paths.Builder.Advance(offsetX, ref destX, ref destY);
                    // Shares the companion's own tile or leaves the map: abandon the path.
                    if (destX == newX && destY == newY || destX < 0 || destY < 0)
                        Paths.SetDirection(actor, NoPath);
                    else if (Orders.Target(actor) != destX ||
                             BinaryPrimitives.ReadInt16LittleEndian(Orders.Record(actor).Slice(2)) != destY)
                    {
                        // A destination flagged by the map's region grid: follow the leader
                        // instead of the spot.
                        if (RegionGrid.GetFlag40(world.Map, destX, destY) != 0)
                        {
                            var (movX, movY) = Tile(selected);
                            destY = (short)movY;
                            destX = (short)movX;
                        }
                        paths.Builder.Diagonal = 1;
                        // A new order is issued only when the destination differs from the one
                        // held, which avoids replanning every frame.
                        Orders.Issue(actor, 15, destX, destY);
                        paths.Run(actor, true);
                    }
                }
                // Sync marks clear for every qualifying companion, whatever the argument was.
                if (syncTime)
                    PreparedPowers.ClearSyncMarks(world, actor);
            }
        }
    }
    // The tile of an actor's cached position.
    private (int X, int Y) Tile(int actor)
    {
        var (positionX, positionY) = world.Actors.CachedPosition(actor);
        return (positionX >> 4, positionY >> 4);
    }

    private byte CombatByte(int record, int offset) =>
        (world.Objects.Pool(ObjectKind.Combatant) ?? throw new ScriptUnsupportedException("The Combatant pool is not loaded."))[
            record * world.Objects.Layout.Stride(ObjectKind.Combatant) + offset];

    // Could the slot's actor reach the goal's footprint?
    private int FootprintToTile(int actor, int tileX, int tileY) =>
        world.PathService.FootprintToTile(actor, tileX, tileY);

    // The least tile distance between the two actors over their footprints.
    private int FootprintDistance(int first, int second) => world.PathService.FootprintDistance(first, second);
}
