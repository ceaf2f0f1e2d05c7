namespace DarkSun.Core.World;

/// <summary>
/// Decorator of <see cref="IArrivalEvents"/> that turns entered tiles into scripted move-tile events and forwards every other fact to the decorated source.
/// </summary>
/// <param name="events">The scripted events.</param>
/// <param name="rest">The decorated fact source.</param>
public sealed class ScriptArrivalEvents(ScriptEvents events, IArrivalEvents rest) : IArrivalEvents {
	/// <inheritdoc/>
	public void TileEntered(int handle, int tileX, int tileY, int partyClass) =>
		events.MoveTile(handle, (short)tileX, (short)tileY, (short)partyClass);

	/// <inheritdoc/>
	public void Introduced(int handle) => rest.Introduced(handle);

	/// <inheritdoc/>
	public (int X, int Y) ItemPosition(int x, int y) => rest.ItemPosition(x, y);
}
