using System.Buffers.Binary;

using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World;

/// <summary>
/// The catalog's caller-facing list service - <c>LAB_0003_0E69</c>/<c>0E29</c> over a 138-spell power block, each caller's own read.
/// </summary>
public sealed class SpellLists {
	private readonly GameWorld _world;

	/// <summary>Initializes a new instance of the <see cref="SpellLists"/> class.</summary>
	/// <param name="world">The world.</param>
	public SpellLists(GameWorld world) => _world = world;

	/// <summary>The original's spell count - the power catalog's 138.</summary>
	public const int SpellCount = 138;
	// The caller-facing caps: 171 ids when every group is wanted, 19 otherwise.
	private const int ListCapacity = 171, GroupCapacity = 19, AnyGroup = 0xFF;

	// The power block - seven bytes per entry from block+412, the name pointer at +5.
	private const int PowerBlockLength = 1378, PowerRecordsAt = 412, PowerRecord = 7, NamePointerAt = 5;
	/// <summary>
	/// The last name pointer sits at 412 + 5 + 7 * 137 = 1376 and ends at 1378, the block length.
	/// NamePointer therefore stays in range even before loading.
	/// </summary>
	private byte[] _block = new byte[PowerBlockLength];

	/// <summary>Loads the power block - the <c>0x44F90</c> slice.</summary>
	/// <param name="exe">The entry image.</param>
	public void LoadTables(byte[] exe) {
		ArgumentNullException.ThrowIfNull(exe);
		// AsSpan throws when the image is shorter than 0x44F90 plus 1378 bytes, and the previous
		// block is then kept.
		_block = exe.AsSpan(0x44F90, PowerBlockLength).ToArray();
	}

	/// <summary>The spells of the wanted kinds and group that the member's book does not hold yet.</summary>
	/// <param name="member">The member.</param>
	/// <param name="into">The ids - capacity <c>171</c> for <c>group = 255</c>, <c>19</c> otherwise.</param>
	/// <param name="kinds">The kind mask being read.</param>
	/// <param name="group">The group that is wanted - 255 for all.</param>
	/// <returns>The count written.</returns>
	public int Learnable(int member, Span<short> into, int kinds, int group) {
		CheckBuffer(into, group);
		return Scan(member, into, hasBuffer: true, kinds, group, spell => !_world.CombatAi.Book.Holds(member, spell));
	}

	/// <summary><see cref="Learnable(int, Span{short}, int, int)"/>'s count alone.</summary>
	/// <param name="member">The member.</param>
	/// <param name="kinds">The kind mask being read.</param>
	/// <param name="group">The group that is wanted - 255 for all.</param>
	/// <returns>The count.</returns>
	public int LearnableCount(int member, int kinds, int group) => Scan(member, default, hasBuffer: false, kinds, group, spell => !_world.CombatAi.Book.Holds(member, spell));

	/// <summary>The spells of the wanted kinds and group that the member can cast now.</summary>
	/// <param name="member">The member.</param>
	/// <param name="into">The ids - capacity <c>171</c> for <c>group = 255</c>, <c>19</c> otherwise.</param>
	/// <param name="kinds">The kind mask being read.</param>
	/// <param name="group">The group that is wanted - 255 for all.</param>
	/// <returns>The count written.</returns>
	public int Castable(int member, Span<short> into, int kinds, int group) {
		CheckBuffer(into, group);
		return Scan(member, into, hasBuffer: true, kinds, group, spell => _world.Powers.CastableNow(member, spell));
	}

	/// <summary><see cref="Castable(int, Span{short}, int, int)"/>'s count alone.</summary>
	/// <param name="member">The member.</param>
	/// <param name="kinds">The kind mask being read.</param>
	/// <param name="group">The group that is wanted - 255 for all.</param>
	/// <returns>The count.</returns>
	public int CastableCount(int member, int kinds, int group) => Scan(member, default, hasBuffer: false, kinds, group, spell => _world.Powers.CastableNow(member, spell));

	/// <summary><c>0x1F188</c> - the caster agent's scan over the book's usable set.</summary>
	/// <param name="member">The member.</param>
	/// <param name="into">The ids.</param>
	/// <param name="kinds">The kind mask being read.</param>
	/// <param name="group">The group that is wanted - 255 for all.</param>
	/// <returns>The count.</returns>
	public int Casting(int member, Span<short> into, int kinds, int group) => Casting(member, into, hasBuffer: true, kinds, group);

	/// <summary><see cref="Casting(int, Span{short}, int, int)"/>'s count alone.</summary>
	/// <param name="member">The member.</param>
	/// <param name="kinds">The kind mask being read.</param>
	/// <param name="group">The group that is wanted - 255 for all.</param>
	/// <returns>The count.</returns>
	public int CastingCount(int member, int kinds, int group) => Casting(member, default, hasBuffer: false, kinds, group);

	/// <summary>The catalog's per-spell name pointer - the <c>uint16</c> at record <c>+5</c>; zero outside the 138 spells.</summary>
	/// <param name="spell">The canonical id.</param>
	/// <returns>The pointer.</returns>
	public ushort NamePointer(int spell) => (short)spell is >= 0 and < SpellCount
		? BinaryPrimitives.ReadUInt16LittleEndian(_block.AsSpan(PowerRecordsAt + NamePointerAt + (PowerRecord * (short)spell)))
		: (ushort)0;

	private int Casting(int member, Span<short> into, bool hasBuffer, int kinds, int group) {
		// When MayUse refuses, the count is 0 and nothing is written to the list.
		if (!_world.Powers.MayUse(4, (short)member, 0)) { return 0; }   // 0x1F1A5..0x1F1B4, ahead of the read at 0x1F188
		// The book's usable read gets room for exactly the 138 spells.
		Span<short> usable = stackalloc short[SpellCount];
		int encoded = _world.CombatAi.Book.Usable(member, usable, kinds, group);
		int count = 0;
		for (int position = 0; position < encoded; position++) {
			if (_world.Powers.CastableNow(member, usable[position]) || (short)member >= 0) {
				// No capacity check is made here, so the caller's list must hold as many entries
				// as the book reports.
				if (hasBuffer) { into[count] = usable[position]; }
				count++;
			}
		}
		return count;
	}

	// LAB_0003_0E69 = Scan(...).
	private int Scan(int member, Span<short> into, bool hasBuffer, int kinds, int group, Func<int, bool> test) {
		// The group is compared as a byte, so both 255 and -1 select every group.
		int capacity = (byte)group == AnyGroup ? ListCapacity : GroupCapacity, count = 0;
		AiTables tables = _world.CombatAi.Tables;
		for (int spell = 0; spell < SpellCount; spell++) {
			if ((byte)group != AnyGroup && tables.PowerGroup(spell) != (byte)group) { continue; }
			// Only the low byte of kinds is tested against each spell's kind bits.
			if ((tables.PowerKinds(spell) & (byte)kinds) == 0 || !test(spell)) { continue; }
			if (hasBuffer) {
				// Only a filled list stops early. The count-only path has no cap, so a count of 25
				// in one group can be returned where the list form writes and returns 19.
				if (count >= capacity) { return capacity; }   // write-guard, then return (callsites 0x1E441, 0x1EEC1)
				into[count] = (short)spell;
			}
			count++;
		}
		return count;
	}

	private static void CheckBuffer(Span<short> into, int group) {
		int capacity = (byte)group == AnyGroup ? ListCapacity : GroupCapacity;
		// The size is checked before the scan, so a short list fails without any entry written.
		if (into.Length < capacity) { throw new ArgumentException($"The list holds at least {capacity} spells.", nameof(into)); }
	}
}
