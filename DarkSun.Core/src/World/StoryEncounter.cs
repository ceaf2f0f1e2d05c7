using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The enhanced story fight's tile-triggered beginning and its banner-cue ending.
/// </summary>
/// <param name="world">The world.</param>
/// <param name="spawns">The story spawn service.</param>
public sealed class StoryEncounter(GameWorld world, StoryActors spawns) {
	private const int LeaderTemplate = -0x128, SecondTemplate = -0xAB, GuardTemplate = -0x10D;
	private const int StoryAllegiance = 0x02, StoryPartyAllegiance = 0x04;
	private const int CombatMarker = 0x23, CharacterMarker = 0x27, CharacterState = 0x1C;
	private const byte LeaderMarker = 0x19, CharacterMarkerValue = 0xFD, CharacterStateValue = 0x19;

	/// <summary>Gets or sets the removal of a visible object - <c>LAB_0004_3C39</c>'s forward, unported by default.</summary>
	public Action<int, int, uint> Remove { get; set; } = (_, _, _) => throw new ScriptUnsupportedException("Removing a visible object (exe 0x23C39) is not ported.");

	/// <summary><c>0x27539</c> - the fight's spawn, the party's follower marks and the combat preparation around the leader.</summary>
	public void Begin() {
		// Dialogs end before the teleport preparation and before any spawn.
		world.EndDialogs();   // LAB_0002_09AC's prologue before LAB_0004_079A
		world.MovementHost.PrepareTeleport();
		// the anchor: the selected actor's tile, after its cached record refresh
		(ushort anchorX, ushort anchorY) = world.Actors.CachedPosition(world.Registers.SelectedActor);
		int tileX = anchorX >> 4, tileY = anchorY >> 4;
		// All spawns are placed relative to the anchor tile. For anchor (40, 10), the leader lands
		// at (37, 28) and the others at x 43, rows 26, 28 and 30.
		int leader = spawns.Spawn(LeaderTemplate, (short)(tileX - 3), (short)(tileY + 18), 1);
		// The marks are written only when the spawn succeeded and the clone is a combatant,
		// because MarkFirst indexes the combatant pool by its ordinal.
		if (leader != 9999 && world.Objects.Entry(leader).Kind == ObjectKind.Combatant) { MarkFirst(leader); }
		spawns.Spawn(SecondTemplate, (short)(tileX + 3), (short)(tileY + 18), StoryAllegiance);
		spawns.Spawn(GuardTemplate, (short)(tileX + 3), (short)(tileY + 16), StoryAllegiance);
		spawns.Spawn(GuardTemplate, (short)(tileX + 3), (short)(tileY + 20), StoryAllegiance);
		// Value 4 in byte 0x1D of combat slots 0 to 3 is what End later checks to confirm the
		// fight began here.
		for (int member = 0; member < 4; member++) { SetCombatByte(member, 0x1D, 4); }   // 0x275E6: byte dseg:0x139D = 4
		world.Engine.View.CenterOn(leader, 1);   // 0x27600/0x27627
		(ushort leaderX, ushort leaderY) = world.Actors.CachedPosition(leader);
		world.Combat.Prepare(leaderX >> 4, leaderY >> 4);
	}

	/// <summary>The banner-cue ending - <c>LAB_0004_26C4</c>: the party's battle marks restored and every spawned copy removed.</summary>
	public void End() {
		short selected = world.Registers.SelectedActor;
		// End does nothing unless the selected actor's byte 0x1D is still 4, so calling End
		// without Begin changes nothing.
		if (CombatByte(selected, 0x1D) != 4) { return; }   // 0x28CAB/0x28CCC/0x28CFA: id 4 confirms the start's byte store
		for (int member = 0; member < 4; member++) { SetCombatByte(member, 0x1D, 1); }   // 0x28D05
		world.Engine.View.CenterOn(selected, 1);   // 0x28D3F
		foreach (int template in new[] { LeaderTemplate, SecondTemplate, GuardTemplate }) {
			int search = 0, found;
			// Remove is called for each copy found. Its default throws, so End fails as soon as
			// any spawned copy exists and no remover has been set.
			while ((found = world.Objects.Next(ref search, template)) != 9999) { Remove(world.Actors.VisibleIndex(found), 1, 1u); }   // every copy (0x28D8A loop)
		}
	}

	private void MarkFirst(int actor) {
		byte[] combatants = Pool(ObjectKind.Combatant);
		int at = world.Objects.Entry(actor).Index * world.Objects.Layout.Stride(ObjectKind.Combatant);
		combatants[at + CombatMarker] = LeaderMarker;   // 0x27587
		combatants[at + 0x1D] = 1;
		// The 16-bit link at +4 names the character record. A value of 9999 or more means the
		// combatant has no character to mark.
		ushort link = BitConverter.ToUInt16(combatants, at + 0x04);
		if (link < 9999) {
			byte[] characters = Pool(ObjectKind.Character);
			at = link * world.Objects.Layout.Stride(ObjectKind.Character);
			characters[at + CharacterMarker] = CharacterMarkerValue;
			characters[at + CharacterState] = CharacterStateValue;   // attack state
		}
	}

	/// <summary>
	/// index is used directly as the pool slot and multiplied by the combatant stride.
	/// </summary>
	private byte CombatByte(int index, int offset) => Pool(ObjectKind.Combatant)[index * world.Objects.Layout.Stride(ObjectKind.Combatant) + offset];
	private void SetCombatByte(int index, int offset, byte value) => Pool(ObjectKind.Combatant)[index * world.Objects.Layout.Stride(ObjectKind.Combatant) + offset] = value;

	private byte[] Pool(ObjectKind kind) => world.Objects.Pool(kind) ?? throw new ScriptUnsupportedException($"The {kind} pool is not loaded.");
}
