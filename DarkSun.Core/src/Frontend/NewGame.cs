namespace DarkSun.Core.Frontend;

using System;
using DarkSun.Core.World;

/// <summary>
/// Start a new game: place the party in the first region and assemble the player party from the
/// customised presets, with spheres, disciplines, spell gear and starting equipment per character.
///
/// For the four characters: when followers are placed every character, else only the selected actor,
/// goes at the start point, each found a free spot around that point; the others keep the parked corner.
/// </summary>
public sealed class NewGame
{
    public const int StartRegion = 42, StartX = 488, StartY = 152;
    public const int ParkedX = 2112, ParkedY = 1632;
    private const int FirstPresetTemplate = 32000, ClassMask = 7, CreateFlags = 7;
    /// <summary>The sphere table the party's characters read their sphere masks from.</summary>
    private const int SphereTableSegment = 17238, SphereTableOffset = 3498;

    private readonly GameWorld _world;
    private readonly CreationTables _tables;

    public NewGame(GameWorld world, CreationTables tables)
    {
        _world = world;
        _tables = tables;
        Creation = new CharacterCreation(world, tables);
    }

    public CharacterCreation Creation { get; }

    /// <summary>
    /// Only the region is set here; positions are chosen in CreateParty.
    /// </summary>
    public void SetStart() => _world.Region = StartRegion;

    public void CreateParty()
    {
        // One sphere byte per party member, indexed by player 0..3.
        byte[] spheres = _tables.Bytes(SphereTableSegment, SphereTableOffset, 4).ToArray();
        for (int player = 0; player < 4; player++)
        {
            int x = ParkedX, y = ParkedY;
            if (_world.PlaceFollowers || player == _world.Registers.SelectedActor)
            {
                x = StartX;
                y = StartY;
                // Moves x and y to a free spot near the start point, so each character placed
                // there gets its own position.
                new DarkSun.Core.World.Combat.CombatStart(_world).FreeSpotNear(ref x, ref y);
            }

            (_world.Creation ?? throw new InvalidOperationException(
                    "The world has no actor creation attached."))
                .Create(FirstPresetTemplate + player, player, x, y, 0, ClassMask, CreateFlags);
            // The actor just created from preset 32000 + player (32000..32003) is rebuilt in the
            // rest cache before its gear is set.
            _world.Rest.Cache.Rebuild(player);
            // SphereMask is shared and overwritten for each player. It is set before Disciplines
            // and SpellListGear run for that player.
            Creation.SphereMask = spheres[player];
            Creation.Disciplines(player);
            Creation.SpellListGear(player);
            Creation.Services.GiveStartingEquipment(player);
        }
    }
}
