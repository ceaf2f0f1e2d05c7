namespace DarkSun.Core.World;

/// <summary>
/// The <see cref="IMovementHost"/> producing its two stepped-on-tile honours as trigger dispatches - the exe's subsystem host, whose refresh and placement work the engine host owns. The transfer honour's subsystem default stays <see langword="false"/> - a caller overrides it.
/// </summary>
/// <param name="events">The scripted events.</param>
public class ScriptMovementHost(Func<ScriptEvents> events) : IMovementHost {
	/// <summary>Initializes a new instance of the <see cref="ScriptMovementHost"/> class over a shared events - a reference is copied by every stored order.</summary>
	/// <param name="events">The scripted events.</param>
	public ScriptMovementHost(ScriptEvents events) : this(() => events) { }

	/// <inheritdoc/>
	public virtual void Moved(int actor, int x, int y, int mode) => events().MoveTile(actor, (short)x, (short)y, (short)mode);

	/// <inheritdoc/>
	public virtual void PrepareTeleport() { }

	/// <inheritdoc/>
	public virtual void Refresh() { }

	/// <inheritdoc/>
	public virtual void PostPlacement(byte service) { }

	/// <inheritdoc/>
	public virtual bool TransferToRegion(int actor, int region, int pixelX, int pixelY) => false;

	/// <inheritdoc/>
	public virtual void ChangeRegion(int region, int tileX, int tileY) { }
}
