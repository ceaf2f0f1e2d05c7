using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// Moves actors and the party to a tile: within the current region by a
/// placement search, to another region by a transfer, and with no region
/// by removing the actor.
/// </summary>
public sealed class ActorTeleport
{
    private const int NoRegion = 255;

    private ObjectStore _objects;
    private ActorTable _actors;
    private OrderTable _orders;
    private PathTable _paths;
    private ActorPlacer _placer;
    private PlacementSearch _search;
    private Viewport _view;
    private WorldRegisters _registers;
    private Func<short> _regionOf;
    private Func<bool> _followersOf;
    private Func<IMovementHost> _hostOf;
    private Func<ActorRemoval> _removalOf;
    private Action? _endDialogs;

    public ActorTeleport(
        ObjectStore objects, ActorTable actors, OrderTable orders, PathTable paths,
        ActorPlacer placer, PlacementSearch search, Viewport view,
        WorldRegisters registers, Func<short> regionOf, Func<bool> followersOf,
        Func<IMovementHost> hostOf, Func<ActorRemoval> removalOf,
        Action? endDialogs = null)
    {
        this._objects = objects;
        this._actors = actors;
        this._orders = orders;
        this._paths = paths;
        this._placer = placer;
        this._search = search;
        this._view = view;
        this._registers = registers;
        this._regionOf = regionOf;
        this._followersOf = followersOf;
        this._hostOf = hostOf;
        this._removalOf = removalOf;
        this._endDialogs = endDialogs;
    }

    /// <summary>
    /// The party's move to another region.  Null falls to the host's bare
    /// region change.
    /// </summary>
    public Func<int, int, int, bool>? Transition { get; set; }

    /// <summary>
    /// An actor's move to another region.  Null falls to the host's bare
    /// transfer.
    /// </summary>
    public Func<int, int, int, int, bool>? Transfer { get; set; }

    /// <summary>
    /// Moves one actor.  In the current region the actor is placed by a
    /// search around the tile; for another region it is transferred to the
    /// tile's centre; with no region it is removed.  Returns 1 on success.
    /// </summary>
    public byte Actor(int actor, int region, int tileX, int tileY, byte post, int searchMode)
    {
        // All arguments are cut to signed 16 bits before they are compared.
        actor = unchecked((short)actor);
        region = unchecked((short)region);
        tileX = unchecked((short)tileX);
        tileY = unchecked((short)tileY);

        // Open dialogs end before anything moves.
        this._endDialogs?.Invoke();

        this._hostOf().PrepareTeleport();
        bool refresh = true;
        byte result = 1;
        if (this._regionOf() == region)
        {
            result = (byte)(this.SameRegion(actor, tileX, tileY, post, searchMode, ref refresh) ? 1 : 0);
        }
        else if ((byte)region != NoRegion)
        {
            // Destinations are tile centres in pixels: tile 3 becomes 3 × 16 + 8 = 56.
            ushort destinationX = (ushort)((tileX << 4) + 8);
            ushort destinationY = (ushort)((tileY << 4) + 8);
            result = (byte)((this.Transfer?.Invoke(actor, region, destinationX, destinationY)
                ?? this._hostOf().TransferToRegion(
                    actor, region, destinationX, destinationY)) ? 1 : 0);
        }
        else
        {
            // Flags 0 means no repaint. Mode 1 means a combatant loses its effects and timed
            // events.
            this._removalOf().Remove(this._actors.VisibleIndex(actor), mode: 1, flags: 0);
        }
        // Every path refreshes except placing the selected party member, which recentres the view
        // instead.
        if (refresh)
        {
            this._hostOf().Refresh();
        }
        return result;
    }

    /// <summary>
    /// Moves the whole party.  Another region goes through the transition;
    /// in the current region each combatant party member is moved on its
    /// own.  Every party slot's order kind and path direction are cleared
    /// afterwards.
    /// </summary>
    public byte Party(int region, int tileX, int tileY)
    {
        region = unchecked((short)region);
        if (this._regionOf() != region)
        {
            if (this.Transition is { } transition)
            {
                // The transition's result is not checked, so Party always returns 1.
                transition(region, (short)tileX, (short)tileY);
            }
            else
            {
                this._hostOf().ChangeRegion(region, (short)tileX, (short)tileY);
            }
        }
        else
        {
            // In the current region each combatant slot runs its own search, so members land on
            // separate spots and each move refreshes.
            for (int slot = 0; slot < 4; slot++)
            {
                if (ActorFootprint.IsCombatant(this._objects, slot))
                {
                    this.Actor(slot, region, tileX, tileY, post: 0, searchMode: 0);
                }
            }
        }

        // These resets apply to all four slots, whether or not the region changed.
        for (int slot = 0; slot < 4; slot++)
        {
            this._orders.SetKind(slot, 0);
            this._paths.SetDirection(slot, NoRegion);
        }

        return 1;
    }

    /// <summary>
    /// Places an actor within the current region at the spot the search
    /// finds around the tile.  A party member other than the selected one
    /// is placed only when followers move; the selected member recentres
    /// the view and suppresses the refresh.
    /// </summary>
    private bool SameRegion(
        int actor, int tileX, int tileY, byte post, int searchMode, ref bool refresh)
    {
        int size = ActorFootprint.Size(this._objects, actor);
        if (
            !this._search.Find(
                tileX, tileY, search: (sbyte)searchMode, lineOfSight: false, size,
                out int placedX, out int placedY))
        {
            return false;
        }

        // Only ids below 48 have order and path entries.
        if (actor < 48)
        {
            this._paths.SetDirection(actor, NoRegion);
            this._orders.SetKind(actor, 0);
        }

        // A non-selected party member keeps its place unless followers move.
        if (actor >= 4
            || this._registers.SelectedActor == actor
            || this._followersOf())
        {
            this._placer.Place(actor, (ushort)placedX, (ushort)placedY);
        }

        // The follow value is 2 for non-party actors, 1 for other party members and 0 for the
        // selected member.
        int follow = 2;
        if (actor < 4)
        {
            if (this._registers.SelectedActor == actor)
            {
                this._view.CenterOn(actor, 1);
                refresh = false;
                follow = 0;
            }
            else
            {
                follow = 1;
            }
        }

        this._hostOf().Moved(actor, placedX, placedY, follow);
        this._hostOf().PostPlacement(post);

        return true;
    }
}
