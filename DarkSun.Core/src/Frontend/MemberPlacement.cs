using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// Places a new party member's figure in the stage (<c>ADD_PARTY.C</c> <c>add_selected_to_party</c>:189-218): create the object
/// (the record from its combat template), copy its saved status into the status table, strike it out of the walk, and rank it first
/// amongst same-priority combatants. Shared by the saved-character add and the creation accept.
/// </summary>
public sealed class MemberPlacement
{
    private readonly GameWorld _world;
    public MemberPlacement(GameWorld world) => _world = world;

    /// <summary>Where an arriving member stands when nobody of the party is on the level (<c>jump(x, y)</c>, <c>ADD_PARTY.C</c>:175-181; (488, 152)).</summary>
    public Func<(int X, int Y)> PartyPlace { get; set; } = () => (488, 152);

    private CreateObject? _create;

    private const int TemplateBase = 300;
    private const int CombatTemplate = 24;
    private const int PlacementClass = 7;
    private const int Height = 0;
    private const int NoFlags = 0;
    private const int HiddenFlag = 0x80;

    /// <summary>Creates the figure; overridable in tests. Default delegates the <c>create_obj_...</c> parameter order to the world.</summary>
    public CreateObject Create
    {
        // Built on first use, so a world without Creation throws only when a figure is created,
        // not when this object is constructed.
        get => _create ??= (template, handle, x, y, z, placementClass, flags) => (_world.Creation ?? throw new InvalidOperationException("The world has no actor creation attached.")).Create(template, handle, x, y, z, placementClass, flags);
        set => _create = value;
    }

    public void Place(int slot)
    {
        // A member is placed on the map when followers are placed or when it is the selected
        // leader. Any other member is created at the default spot and hidden.
        bool placed = _world.PlaceFollowers || slot == _world.Registers.SelectedActor;
        // Default coordinates, kept only for figures that are not placed.
        int x = 2112, y = 1632;
        if (placed)
        {
            short leader = _world.Registers.SelectedActor;
            // A visible index of -1 means the leader has no figure on the level. In that case
            // PartyPlace supplies the spot.
            if (_world.Actors.VisibleIndex(leader) > -1)
            {
                var (leaderX, leaderY) = _world.Actors.CachedPosition(leader);
                x = (short)leaderX;
                y = (short)leaderY;
                // The leader's cached position is narrowed to 16 bits, and FreeSpotNear may move
                // it off an occupied spot.
                new CombatStart(_world).FreeSpotNear(ref x, ref y);
            }
            else
            {
                (x, y) = PartyPlace();
            }
        }

        var combatant = _world.CombatRecords.Combatant(slot);
        // The template number is the combat record's template word plus 300; a word of 12 gives
        // template 312.
        Create(CombatRecords.Word(combatant, CombatTemplate) + TemplateBase, slot, x, y, 0, PlacementClass, NoFlags);
        _world.Rest.Cache.Rebuild(slot);
        // Byte 28 of the combat record carries the saved party status.
        _world.Statuses.SetAt(slot, combatant[28]);
        _world.Orders.SetKind(slot, OrderKind.None);
        _world.Paths.SetDirection(slot, 0xff);
        _world.Orders.Prepend(slot);
        var actor = _world.Actors.RecordBytes(slot);
        // Only bit 0x80 of the actor's first byte changes: it is cleared for a placed figure and
        // set for a hidden one. The other bits are kept.
        actor[0] = placed ? (byte)(actor[0] & ~HiddenFlag) : (byte)(actor[0] | HiddenFlag);
    }
}
