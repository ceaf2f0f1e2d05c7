namespace DarkSun.Core.World;

/// <summary>
/// <c>0x1D770</c>'s per-candidate walk over the program-entity range, applying scripted damage to every matching object.
/// </summary>
/// <param name="world">The world.</param>
public sealed class ScriptDamage(GameWorld world) {
	/// <summary>Applies the damage with its end-battle bookkeeping - outside combat the party is reset and the selected member reselected.</summary>
	/// <param name="selector">The damaged kind - <c>TargetSelector.Operand</c> or <c>TargetSelector.Party</c>.</param>
	/// <param name="damage">The points - the instruction's direct operand.</param>
	/// <remarks>
	/// Every damage port carries the end-conversations call - <c>LAB_0002_09AC</c> reaches it straight after the three invalid-effect checks.
	/// </remarks>
	public void Apply(int selector, ushort damage) {
		world.EndDialogs();
		int search = 0;
		// The do-while always takes at least one step. Next advances search, 9999 means that step
		// matched nothing, and the walk ends once search reaches 320.
		do {
			int found = world.Objects.Next(ref search, selector);
			if (found != 9999) {
				world.Powers.PresentDamage((short)found, -1, 0, damage);
			}
		} while (search < 320);
		// Deaths are flushed only after every matching object has taken its damage, so each kill
		// from this one instruction is settled together.
		world.Deaths.Flush();   // LAB_0002_09E1
		if (!world.Registers.InCombat) {
			short selected = world.Registers.SelectedActor;
			world.Flow.End.ResetParty();
			// The reselect happens only when byte 0x1C of the selected actor's combat record is 1.
			if (world.CombatRecords.CombatantOf(selected)[0x1C] == 1) {
				world.Flow.End.SelectMember(selected, redraw: true);
			}
		}
	}
}
