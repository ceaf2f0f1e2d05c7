using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// Steps a unit towards a tile.  A blocked tile ends the step; in combat a
/// party member whose tile is held by a creature attacks it instead.
/// Otherwise a run order is issued and the path service runs it.
/// </summary>
public sealed class ActorStep
{
    private const int FirstCreature = 5;
    private const int CreatureLimit = 48;

    private readonly GameWorld _world;

    public ActorStep(GameWorld world)
    {
        this._world = world;
    }

    public short Marker { get; set; }

    public int Run(int actor, int tileX, int tileY)
    {
        bool blocked = false;
        // Party slots are 0 to 3. The party marks are set only while the tile is tested, so the
        // test counts party members as blocking.
        if (actor < 4)
        {
            NoncombatWalk.PartyMarks(this._world, true);
            blocked = RegionGrid.GetFlag40(this._world.Map, tileX, tileY) != 0;
            NoncombatWalk.PartyMarks(this._world, false);

            // An opponent in the forward step is attacked and writes no marker.
            if (blocked && this._world.Registers.InCombat)
            {
                int creature = this.CreatureAt(tileX, tileY);
                // CreatureAt returns 48 when no creature covers the tile.
                if (creature < CreatureLimit)
                {
                    this._world.Attacks.Attack(actor, creature, 1);
                    return 1;
                }
            }
        }
        else
        {
            blocked = RegionGrid.GetFlag40(this._world.Map, tileX, tileY) != 0;
        }

        if (blocked)
        {
            return 0;
        }

        // Order 15 is issued to the target tile before the path service runs it.
        this._world.Orders.Issue(actor, 15, (short)tileX, (short)tileY);

        // Outside combat a party member's path runs with the party marks set.
        if (!this._world.Registers.InCombat && actor < 4)
        {
            NoncombatWalk.PartyMarks(this._world, true);
            this._world.PathService.Run(actor, true);
            NoncombatWalk.PartyMarks(this._world, false);
        }
        else
        {
            this._world.PathService.Run(actor, true);
        }

        // Only a run writes the marker. A blocked step or an attack leaves it as it was.
        this.Marker = 1;
        return 1;
    }

    private int CreatureAt(int tileX, int tileY)
    {
        int item = FirstCreature;
        // The first combatant from slot 5 up whose footprint covers the tile wins. A creature at
        // column 10 with half-width 1 covers columns 9 to 11.
        for (; item < CreatureLimit; item++)
        {
            if (this._world.Objects.Entry(item).Item1 == ObjectKind.Combatant)
            {
                (int halfX, int halfY) = ActorFootprint.Of(this._world.Objects, item);
                (ushort px, ushort py) = this._world.Actors.CachedPosition(item);
                int column = px >> 4;
                int row = py >> 4;
                if (tileX >= (short)(column - halfX)
                    && tileX <= (short)(column + halfX)
                    && tileY >= (short)(row - halfY)
                    && tileY <= (short)(row + halfY))
                {
                    break;
                }
            }
        }
        return item;
    }
}
