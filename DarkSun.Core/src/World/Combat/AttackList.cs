using DarkSun.Core.Items;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// A contents list of 80 entries of 10 bytes each, with the weapon and
/// ammunition lookups over it.
/// </summary>
public sealed class AttackList
{
	public const int WeaponProperty = 78;
	public const int ArmorProperty = 77;

	public AttackList() : this(new byte[80 * 10])
	{
	}

	public AttackList(byte[] bytes)
	{
		Bytes = bytes;
	}

	public byte[] Bytes { get; }

	/// <summary>
	/// Byte 1 holds the entry count, and Parent(0) reads the same byte.
	/// </summary>
	public int Count => (sbyte)Bytes[1];

	public int Kind(int entry) => Bytes[entry * 10 + 2] | Bytes[entry * 10 + 3] << 8;

	public int Index(int entry) => (short)(Bytes[entry * 10 + 4] | Bytes[entry * 10 + 5] << 8);

	public int Property(int entry) => (short)(Bytes[entry * 10 + 6] | Bytes[entry * 10 + 7] << 8);

	public int Parent(int entry) => (sbyte)Bytes[entry * 10 + 1];

	public int Collect(GameWorld world, int handle) => world.Contents.Graphs.Collect(handle, Bytes);

	/// <summary>The property of the slot the entry hangs from.</summary>
	public int SlotProperty(int entry)
	{
		// This climbs until the parent is a kind-2 entry or entry 0 is reached. The parent chain
		// must end there, or the loop never returns.
		while (entry > 0 && Kind(Parent(entry)) != 2)
		{
			entry = Parent(entry);
		}

		return Property(entry);
	}

	/// <summary>
	/// The next usable weapon past the previous one; missile weapons count for
	/// distances above one, melee ones hand-to-hand.
	/// </summary>
	public int NextWeapon(CombatRecords records, int previous, int distance, out int count)
	{
		int found = -1;
		count = 0;
		// Previous -1 gives -1 and a count of 0. Otherwise count covers every matching weapon, and
		// found holds only the first one after previous.
		if (previous == -1)
		{
			return found;
		}

		for (int j = 0; j < Count; j++)
		{
			if (Kind(j) == 1 && SlotProperty(j) == WeaponProperty)
			{
				var weapon = records.Template(CombatRecords.Word(records.Item(Index(j)), 10));
				sbyte range = (sbyte)weapon[10];
				// Byte 10 of the template is the range: 1 matches hand-to-hand, above 1 matches
				// missiles, and other values never match.
				if (range > 1 && distance > 1 || range == 1 && distance <= 1)
				{
					count++;
					if (j > previous && found == -1)
					{
						found = j;
					}
				}
			}
		}

		return found;
	}

	/// <summary>First item of a slot, or -1.</summary>
	public int FirstInSlot(CombatRecords records, int count, int slot)
	{
		int found = -1;
		for (int j = 0; j < count && found == -1; j++)
		{
			if (Kind(j) == 1 && records.Item(Index(j))[17] == slot)
			{
				found = j;
			}
		}

		return found;
	}

	// The ammunition available to a missile weapon, optionally using one.
	public int Ammunition(GameWorld world, int item, int type, bool use)
	{
		CombatRecords records = world.CombatRecords;
		CombatState state = world.CombatState;
		// 999 is returned when either id is 9999 or above, or negative through the ushort cast, or
		// when the weapon lacks bit 8.
		int ammo = 999;
		state.AmmunitionEnchant = 0;
		if ((ushort)item < 9999 && (ushort)type < 9999
			&& (CombatRecords.Word(records.Template(type), 0) & 8) > 0) // missile weapon
		{
			ammo = 0;
			// The search stops at the first slot-1 item with a nonzero count, so empty stacks are
			// passed over. The enchantment kept is that of the last item looked at.
			for (int j = 0; ammo == 0 && Count > j; j++)
			{
				if (Kind(j) != 1)
				{
					continue;
				}

				int index = Index(j);
				var record = records.Item(index);
				if (record[17] != 1)
				{
					continue;
				}

				ammo = CombatRecords.Word(record, 2);
				state.AmmunitionEnchant = record[20];
				if (use && ammo > 0)
				{
					ammo = Consume(world, index, j, 1);
					break;
				}
			}
		}

		return ammo;
	}

	// Stacks count down; nonstackable items and emptied stacks are released.
	public int Consume(GameWorld world, int item, int entry, int amount)
	{
		CombatRecords records = world.CombatRecords;
		var record = records.Item(item);
		if ((records.Template(CombatRecords.Word(record, 10))[15] & ItemTemplateFlags.Quantity) != 0) // stacks
		{
			short amount2 = CombatRecords.Word(record, 2);
			// A stack of 0 is returned as 0 and is neither written nor released. Otherwise, 3 less
			// 1 stores and returns 2, while 1 less 1 stores 0 and the entry is released.
			if (amount2 == 0 || (amount2 = (short)(amount2 - amount)) > 0)
			{
				if (amount2 != 0)
				{
					CombatRecords.SetWord(record, 2, amount2);
				}

				return CombatRecords.Word(record, 2);
			}

			CombatRecords.SetWord(record, 2, amount2);
		}

		// Nonstackable items are always released.
		world.Contents.Graphs.Release(Bytes, entry);
		return 0;
	}
}
