using DarkSun.Content.Graphics;
using DarkSun.Core.World;
using DarkSun.Presentation;

namespace DarkSun.Host.Sdl;

/// <summary>
/// Produces one game-world scene for host presentation.
/// </summary>
/// <remarks>
/// This abstraction keeps renderer construction, sprite closures, and world drawing together behind a
/// single scene object while leaving avatar-swap presentation logic in the host.
/// </remarks>
internal interface IWorldView
{
	Palette Palette { get; }

	/// <summary>Draws one whole scene.</summary>
	void Draw(IndexedCanvas target, GameWorld world, int viewX, int viewY);

	/// <summary>Draws one whole scene with an ephemeral frame-interpolated actor displacement.</summary>
	void Draw(IndexedCanvas target, GameWorld world, int viewX, int viewY,
		Func<int, (int X, int Y)> actorOffset);

	/// <summary>Identifies the object visible under one screen coordinate.</summary>
	int? ObjectAt(
		GameWorld world,
		int viewX,
		int viewY,
		int screenX,
		int screenY);

	/// <summary>Resolves a probe sprite for host-owned visual richness.</summary>
	IndexedImage? Sprite(ActorTable actors, int actor, int frame);
}

/// <summary>
/// Adapts the game presenter's scene identity to the host's backend-visible scene object.
/// </summary>
internal sealed class RendererWorldView(WorldRenderer renderer) : IWorldView
{
	public Palette Palette => renderer.Palette;

	/// <summary>
	/// The plain draw leaves any installed offset untouched, and none stays installed after the
	/// offset overload returns.
	/// </summary>
	public void Draw(IndexedCanvas target, GameWorld world, int viewX, int viewY)
		=> renderer.Draw(target, world, viewX, viewY);

	public void Draw(IndexedCanvas target, GameWorld world, int viewX, int viewY,
		Func<int, (int X, int Y)> actorOffset)
	{
		// The offset is installed only for this draw. The finally block clears it even if drawing
		// throws, so later plain draws carry no displacement.
		renderer.ActorOffset = actorOffset;
		try { renderer.Draw(target, world, viewX, viewY); }
		finally { renderer.ActorOffset = null; }
	}

	public int? ObjectAt(
		GameWorld world,
		int viewX,
		int viewY,
		int screenX,
		int screenY)
	{
		return renderer.ObjectAt(
			world,
			viewX,
			viewY,
			screenX,
			screenY);
	}

	public IndexedImage? Sprite(
		ActorTable actors,
		int actor,
		int frame)
	{
		return renderer.Sprite(actors, actor, frame);
	}
}
