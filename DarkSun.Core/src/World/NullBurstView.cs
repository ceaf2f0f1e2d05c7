namespace DarkSun.Core.World;

/// <summary>A burst view that draws nothing - headless worlds, where no GL surface composites.</summary>
public sealed class NullBurstView : IBurstView {
	/// <summary>The shared instance - views are stateless wrappers over the call stream.</summary>
	public static NullBurstView Instance { get; } = new();

	/// <inheritdoc/>
	public void Begin() { }

	/// <inheritdoc/>
	public void Particle(int pass, int x, int y, int image, int handle) { }

	/// <inheritdoc/>
	public void ShowFrame() { }

	/// <inheritdoc/>
	public void Restore() { }
}
