/*
 * Picks the cursor resource id shown over the map from the input update mode and what lies under
 * the pointer. Choose adds the viewport to the pointer to get map pixels, and shifts right by
 * TileShift (dividing by 16) to get tiles. Look mode checks whether the object may be looked at.
 * Attack mode measures the pointed object or square against the cursor source. Walk mode only
 * tells blocked empty ground apart from the default. Look and attack both ask SightBlocked first.
 */
using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

public sealed class HoverCursor
{
    public const int Default = 6001;
    public const int Blocked = 6002;
    public const int InReach = 6003;
    public const int Self = 6004;
    public const int InRange = 6005;
    public const int OutOfReach = 6006;
    public const int LookAt = 6007;
    public const int LookNothing = 6008;

    private const int Walk = 1;
    private const int Look = 2;
    private const int Attack = 4;
    private const int NoObject = -1;
    private const int ScriptedCapabilities = 1 | 4 | 8 + 16;
    private const int ItemSpecialSet = 8;
    private const int TileShift = 4;
    private const int SpecialBase = 9999;
    private const int AdjacentTiles = 1;

    /// <summary>
    /// Called with viewport X, viewport Y, pointer X and pointer Y; the handle it answers is
    /// compared with NoObject to detect empty ground.
    /// </summary>
    private readonly Func<int, int, int, int, int> _objectAt;
    private readonly GameWorld _world;
    private readonly AttackReach _reach;

    public HoverCursor(GameWorld world, Func<int, int, int, int, int> objectAt)
    {
        _world = world;
        _objectAt = objectAt;
        _reach = new AttackReach(_world);
    }

    /// <summary>
    /// Any mode other than look, attack and walk gets Default, and so does walk whenever an object
    /// is under the pointer or the region flag is clear. Example: viewport X 100 plus pointer x 60
    /// is pixel 160, and 160 &gt;&gt; 4 gives tile 10.
    /// </summary>
    public int Choose(int x, int y)
    {
        var viewport = _world.Engine.View;

        return _world.Engine.Input.UpdateMode switch
        {
            Look => ChooseLook(_objectAt(viewport.X, viewport.Y, x, y)),
            Attack => ChooseAttack(
                _objectAt(viewport.X, viewport.Y, x, y),
                (short)(viewport.X + x) >> TileShift,
                (short)(viewport.Y + y) >> TileShift),
            Walk when _objectAt(viewport.X, viewport.Y, x, y) == NoObject
                && RegionGrid.GetFlag40(
                    _world.Map,
                    (short)(viewport.X + x) >> TileShift,
                    (short)(viewport.Y + y) >> TileShift) != 0
                => Blocked,

            _ => Default
        };
    }

    private int ChooseLook(int handle)
    {
        // Nothing to look at, or the parties sight is blocked to it.
        if (handle == NoObject || SightBlocked(handle))
        {
            return LookNothing;
        }

        // An object with no menu rows and none of the scripted capabilities
        // cannot be looked at.
        if (_world.ObjectMenu.For(handle) == 0
            && (_world.ItemUse.Services.ObjectFlags(handle) & ScriptedCapabilities) == 0)
        {
            return LookNothing;
        }

        // A portal icon item whose record has the special set bit cannot be
        // looked at either.
        var (kind, index) = _world.Objects.Entry(handle);

        if (kind == ObjectKind.Item && (ushort)index < SpecialBase
            && Portals.IsPortalIcon(_world.Actors.Template(handle)))
        {
            var record = _world.CombatRecords.Item(index);

            if ((record[15] & ItemSpecialSet) != 0)
            {
                return LookNothing;
            }
        }

        return LookAt;
    }

    private int ChooseAttack(int handle, int tileX, int tileY)
    {
        var source = _world.Engine.Input.CursorSource;

        // Pointing at the attacker itself.
        if ((short)handle == source)
        {
            return Self;
        }

        // Over empty ground, or out of sight, only a square next to the
        // attacker keeps the attacker's own cursor.
        if (handle == NoObject || SightBlocked(handle))
        {
            // FootprintToTile measures from the source to the pointed tile, so the source's own
            // square or a neighbouring one (0 or 1) answers Self.
            return _world.PathService.FootprintToTile(source, tileX, tileY) <= 1
                ? Self : OutOfReach;
        }

        var distance = _world.PathService.FootprintDistance(source, handle);

        if (distance <= AdjacentTiles)
        {
            return InReach;
        }

        // Past the adjacent squares only the reach test for this distance decides; any nonzero
        // answer gives InRange.
        return _reach.Reaches(source, distance) != 0 ? InRange : OutOfReach;
    }

    private bool SightBlocked(int handle)
    {
        // The sight line always starts from the selected actor's cached position, while attack
        // distances are taken from the cursor source.
        var (sourceX, sourceY) = _world.Actors.CachedPosition(_world.Registers.SelectedActor);
        var (targetX, targetY) = _world.Actors.CachedPosition(handle);

        return _world.Obstructed(sourceX >> TileShift, sourceY >> TileShift,
            targetX >> TileShift, targetY >> TileShift);
    }
}
