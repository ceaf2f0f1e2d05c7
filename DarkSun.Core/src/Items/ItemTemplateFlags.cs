/*
 * Item template flags, each a single bit, so they combine by mask.
 */
namespace DarkSun.Core.Items;

public static class ItemTemplateFlags
{
    public const int Quantity = 0x00000002, Container = 0x00000008,
        TwoHanded = 0x00000040, Armor = 0x00000080;
}
