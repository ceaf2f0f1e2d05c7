namespace DarkSun.Core.Game;

using DarkSun.Core.Items;

/// <summary>One item-pool slot with its enchantment.</summary>
public sealed record PoolItem(int Slot, ItemStack Item, byte Enchantment);
