using System.Buffers.Binary;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// Decides whether combat starts, promotes combat objects to actors, finds
/// nearby combatants and picks the combat music.
/// </summary>
public sealed class CombatEntry(GameWorld world)
{
    private readonly GameWorld world = world;

    private const int FirstPromoted = 48;
    private const int OrderSlots = 48;

    private const int PartyStatusLimit = 3;
    private const int StatusLimit = 2;
    private const int NearbyMask = 2;
    private const int NearbyRadius = 24;
    private const int HostileRadius = 24;
    private const int HostileMask = 2;
    private const int PartyMask = 1;
    private const int SelectedMask = 4;
    private const int NoHostile = 320;

    private const int StatusOffset = 28;
    private const int FightOffset = 29;
    private const int TemplateOffset = 6;

    private const byte HiddenActorFlag = 1 << 7;

    /// <summary>
    /// Promotes the combat objects to actors and, when a fight can start,
    /// switches to combat mode with the music of the first hostile in range.
    /// </summary>
    public void Prepare(int x, int y)
    {
        // Promotion runs even when combat is already on or no fight can start.
        PromoteAll();

        if (this.world.Registers.InCombat || !CanStart())
        {
            return;
        }

        this.world.Registers.Mode = CombatMode.Starting;
        SelectMusic(FirstHostile(x, y));
    }

    /// <summary>Makes an actor of every live combat object in the pool.</summary>
    public void PromoteAll()
    {
        for (int handle = FirstPromoted; handle < NoHostile; handle++)
        {
            if (this.world.Objects.Entry(handle).Kind == ObjectKind.Combatant)
            {
                this.world.Resolver.Resolve(handle);
            }
        }
    }

    /// <summary>
    /// Whether a fight can start: a visible party-side combatant has a hostile
    /// in sight nearby, and either a party member is still fit to fight or
    /// the selected actor carries the selected flag.
    /// </summary>
    public bool CanStart()
    {
        int side = 0;
        bool nearby = false;

        // Only handles 0 to 47 are candidates.
        for (int handle = 0; handle < FirstPromoted; handle++)
        {
            (ObjectKind kind, int index) = this.world.Objects.Entry(handle);

            if (kind != ObjectKind.Combatant)
            {
                continue;
            }

            // An actor with bit 7 of its record byte 0 set, or a fight byte lacking bit 0, is
            // skipped.
            if ((this.world.Actors.RecordBytes(handle)[0] & HiddenActorFlag) != 0
                || (CombatByte(index, FightOffset) & PartyMask) == 0)
            {
                continue;
            }

            // Only handles 0 to 3 with a status below 3 count as fit party members.
            if (handle < SelectedMask && (sbyte)CombatByte(index, StatusOffset) < PartyStatusLimit)
            {
                side++;
            }

            if (!nearby)
            {
                (ushort x, ushort y) = this.world.Actors.CachedPosition(handle);
                // Positions are shifted right by 4 to get tiles. The search stops running once one
                // hostile in sight has been found.
                nearby = Nearby(x >> 4, y >> 4, NearbyMask, NearbyRadius, needSight: true).Count > 0;
            }
        }

        return nearby
            && (side > 0 || (CombatByte(this.world.Registers.SelectedActor, FightOffset) & SelectedMask) != 0);
    }

    /// <summary>
    /// The live combatants of the given alignment within range of a tile,
    /// as handle and distance, nearest first.
    /// </summary>
    public List<(int Handle, int Distance)> Nearby(int tileX, int tileY, ushort mask, int radius, bool needSight)
    {
        List<(int, int)> nearby = [];

        for (int handle = 0; handle < FirstPromoted; handle++)
        {
            (ObjectKind kind, int index) = this.world.Objects.Entry(handle);

            // The fight byte is read signed before masking. Entries with a status above 2 are left
            // out.
            if (kind != ObjectKind.Combatant
                || (mask & (sbyte)CombatByte(index, FightOffset)) <= 0
                || (sbyte)CombatByte(index, StatusOffset) > StatusLimit)
            {
                continue;
            }

            (ushort x, ushort y) = this.world.Actors.CachedPosition(handle);
            int distance = GameWorld.Distance(tileX, tileY, x >> 4, y >> 4, this.world.DistanceCells);

            // Distance is checked first, so the line-of-sight test only runs for combatants in
            // range.
            if (distance > radius || (needSight && this.world.Obstructed(tileX, tileY, x >> 4, y >> 4)))
            {
                continue;
            }

            Insert(nearby, handle, distance);
        }

        return nearby;
    }

    /// <summary>
    /// Like <see cref="Nearby"/>, but measured by footprint distance from an
    /// actor, always with a clear line of sight from the actor's tile.
    /// </summary>
    public List<(int Handle, int Distance)> NearbyFootprint(int actor, ushort mask, int radius)
    {
        List<(int, int)> nearby = [];

        (ushort originX, ushort originY) = this.world.Actors.CachedPosition(actor);

        for (int handle = 0; handle < FirstPromoted; handle++)
        {
            (ObjectKind kind, int index) = this.world.Objects.Entry(handle);

            if (kind != ObjectKind.Combatant
                || (mask & (sbyte)CombatByte(index, FightOffset)) <= 0
                || (sbyte)CombatByte(index, StatusOffset) > StatusLimit)
            {
                continue;
            }

            int distance = this.world.PathService.FootprintDistance(actor, handle);
            (ushort x, ushort y) = this.world.Actors.CachedPosition(handle);

            if (distance > radius || this.world.Obstructed(originX >> 4, originY >> 4, x >> 4, y >> 4))
            {
                continue;
            }

            Insert(nearby, handle, distance);
        }

        return nearby;
    }

    /// <summary>
    /// The first hostile creature in range and in line of sight, handle-ascending.
    /// </summary>
    public int FirstHostile(int x, int y)
    {
        // The x and y are tiles. 320 comes back when no hostile is in range and sight.
        for (int handle = 0; handle < NoHostile; handle++)
        {
            (ObjectKind kind, int index) = this.world.Objects.Entry(handle);

            if (kind != ObjectKind.Combatant || (CombatByte(index, FightOffset) & HostileMask) <= 0)
            {
                continue;
            }

            (ushort actorX, ushort actorY) = this.world.Actors.CachedPosition(handle);

            if (GameWorld.Distance(x, y, actorX >> 4, actorY >> 4, this.world.DistanceCells) <= HostileRadius
                && !this.world.Obstructed(x, y, actorX >> 4, actorY >> 4))
            {
                return handle;
            }
        }

        return NoHostile;
    }

    /// <summary>Switches to the combat track the creature names, when music is on.</summary>
    public void SelectMusic(int handle)
    {
        MusicState music = this.world.Engine.Music;

        if (!music.Enabled || this.world.Objects.Entry(handle).Kind != ObjectKind.Combatant)
        {
            return;
        }

        int index = this.world.Objects.Entry(handle).Index;
        short template = BinaryPrimitives.ReadInt16LittleEndian(
            this.world.Objects.Pool(ObjectKind.Combatant).AsSpan(
                (index * this.world.Objects.Layout.Stride(ObjectKind.Combatant)) + TemplateOffset));

        // The track table is looked up with the negated template word.
        music.Driver.SelectTrack(music.CombatTable.TrackFor((short)-template));
    }

    private byte CombatByte(int index, int offset) =>
        (this.world.Objects.Pool(ObjectKind.Combatant) ?? throw new ScriptUnsupportedException("The Combatant pool is not loaded."))
        [(index * this.world.Objects.Layout.Stride(ObjectKind.Combatant)) + offset];

    /// <summary>Inserts keeping the list ordered by ascending distance.</summary>
    internal static void Insert(List<(int Handle, int Distance)> list, int handle, int distance)
    {
        // This is a binary search over 1-based positions. The new entry goes before the first with
        // an equal or greater distance, so among ties the latest insert comes first. Example: [3,
        // 7, 9] plus 7 goes in at index 1.
        int start = 0;
        int end = list.Count + 1;
        int middle = 0;

        while (end - (start + 1) > 0)
        {
            middle = (((end - start) + 1) / 2) + start;

            if (list[middle - 1].Distance >= distance)
            {
                end = middle;
                middle--;
            }
            else
            {
                start = middle;
            }
        }

        list.Insert(middle, (handle, distance));
    }
}
