using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// The kind-1 clone family's placement service (<c>0x1684F</c>) - the map-flag occupancy block and the party tile bytes.
/// </summary>
/// <param name="store">The active pool's store.</param>
/// <param name="actors">The active pool's actor table.</param>
/// <param name="map">The region map.</param>
public sealed class TileOccupancy(ObjectStore store, ActorTable actors, Func<RegionGrid> map) {
	// The occupancy flags ORed into every map byte of the footprint.
	private const byte OccupiedFlags = 0x60;

	// The exempt flag - an actor carrying it occupies nothing.
	private const byte ExemptFlag = 0x80;

	/// <summary>Gets or sets the descriptor footprint width (<c>0x168A7</c>).</summary>
	public int FootprintWidth { get; set; }

	/// <summary>Gets or sets the descriptor footprint depth (<c>0x168BA</c>).</summary>
	public int FootprintDepth { get; set; }

	/// <summary>Gets the party tile table (<c>0x18E53</c>, four pairs) - set for store indices below four.</summary>
	public (int TileX, int TileY)[] PartyTiles { get; } = new (int, int)[4];

	/// <summary>Marks one placed combatant's footprint and (party members) tile.</summary>
	/// <param name="handle">The encoded store index.</param>
	/// <param name="tileX">The tile x.</param>
	/// <param name="tileY">The tile y.</param>
	public void Occupy(int handle, int tileX, int tileY) {
		// Only combatants without the 0x80 actor flag mark the map. Every other kind returns with
		// nothing written.
		if (store.Entry(handle).Kind != ObjectKind.Combatant || (actors.Flags(handle) & ExemptFlag) != 0) { return; }
		(int width, int depth) = ActorFootprint.Of(store, handle);
		// The footprint properties are overwritten on each call, so they hold the last occupant's
		// size.
		FootprintWidth = width;
		FootprintDepth = depth;
		// The footprint covers 2 * width + 1 columns centred on the tile and depth + 1 rows toward
		// smaller y. Width 1 and depth 2 at (10, 10) mark x 9 to 11 and y 8 to 10.
		for (int x = -FootprintWidth; x <= FootprintWidth; x++) {
			for (int y = 0; y <= FootprintDepth; y++) { RegionGrid.SetFlag(map(), (ushort)(tileX + x), (ushort)(tileY - y), OccupiedFlags); }
		}
		// Only handles whose 16-bit value is below 4 record a party tile, indexed by the handle
		// itself.
		if ((short)handle < 4) { PartyTiles[handle] = (tileX, tileY); }
	}
}
