namespace DarkSun.Core.World;

/// <summary>
/// The browse-overshoot split of the dirty-strip walk.
/// </summary>
public static class ScrollStrip {
	// The overdraw margin - both boxes step back by the region's small value.
	private const short Margin = 0x40;

	/// <summary>The exe's <c>0x403738</c> split, folding the origin back by the margin when the world scrolls in the negative direction.</summary>
	/// <param name="enabled">The browse flag - the whole split folds under it.</param>
	/// <param name="scale">The buffer scale and region edge - the region's small value in both walks.</param>
	/// <param name="direction">The step sign - only a negative step splits.</param>
	/// <param name="origin">The origin the fold corrects.</param>
	/// <param name="overshoot">The strip overshoot set when the fold passes the edge.</param>
	public static void Adjust(bool enabled, short scale, sbyte direction, ref short origin, ref short overshoot) {
		// Nothing changes unless browsing is on and the step is negative. A zero step leaves
		// origin and overshoot as they were.
		if (!enabled || direction >= 0) { return; }
		short along = (short)(origin - Margin);
		// For origin 0x50 and scale 0x10, along is 0x10, which is at least -0x10, so origin
		// becomes 0x50 - 0x30 = 0x20.
		if ((short)-scale <= along) {
			// 0x403760: a full reverse step - the origin fold, the buffer box and the strip untouched.
			origin = (short)(origin - (Margin - scale));
		} else {
			// For origin 0x20 and scale 0x10, along is -0x20, so overshoot becomes 0x10 and the
			// origin clamps to 0.
			overshoot = (short)(-(along + scale) & 0xFFFF);
			origin = 0;
		}
	}
}
