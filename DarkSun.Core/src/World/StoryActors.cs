using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// <c>LAB_0005_1D31D</c> - the story fight's one-member spawn service: the combatant clone at a tile, the story class search and the allegiance write.
/// </summary>
public sealed class StoryActors(ActorCloning cloning, ObjectStore objects, WorldRegisters registers) {
	private const int StoryClass = 6, StorySearch = 0, AllegianceField = 74;

	/// <summary><c>LAB_0005_1D328</c> - the encounter opcodes pass the verbatim template operands.</summary>
	/// <param name="template">The template, signed.</param>
	/// <param name="tileX">The anchor tile's x operand.</param>
	/// <param name="tileY">The anchor tile's y operand.</param>
	/// <param name="allegiance">The allegiance written over the clone's (<c>+74</c>, verbatim).</param>
	/// <returns>The clone, or <c>9999</c> when the clone failed.</returns>
	public int Spawn(int template, int tileX, int tileY, int allegiance) {
		// A failed clone returns 9999 and writes no allegiance.
		if (!cloning.One(template, tileX, tileY, StoryClass, StorySearch)) { return 9999; }
		// the bound search's store (0x1D351)
		short clone = registers.SecondTarget;
		// The allegiance is written after cloning, so it replaces the template's value.
		objects.WriteField(clone, AllegianceField, (short)allegiance);
		return clone;
	}
}
