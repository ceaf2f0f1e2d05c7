/*
 * SaveBlocks holds the fixed table of the 60 logical save blocks, each with its number, name,
 * capacity and dynamic flag. Get looks a block up by its 1-based number. BlocksIn gives how many
 * blocks a bank carries: all 60 for bank 0 and the first 16 for any other bank. RegionBanks.Has
 * relies on that split, treating a region bank as present only when blocks 1 to 16 are all there.
 */
namespace DarkSun.Persistence;

/// <summary>
/// One logical save block: bank 0 holds blocks 1-60, every other bank's set is the first 16 in the
/// same order.
/// </summary>
public sealed record SaveBlock(int Number, string Name, int Capacity, bool Dynamic);

public static class SaveBlocks
{
    /// <summary>
    /// Count bounds Get and equals the length of All. It is also the per-bank stride in ChunkId, so
    /// bank 1, block 1 maps to identifier 61 and bank 2, block 5 to 125. Changing it renumbers
    /// every chunk identifier.
    /// </summary>
    public const int Count = 60;
    /// <summary>
    /// Non-zero banks hold blocks 1 to 16 only, so the first 16 entries of All must keep their
    /// order for region banks to line up with bank 0.
    /// </summary>
    public const int BlocksInOtherBanks = 16;

    /// <summary>
    /// This value matches the Number of the visible_object_pool entry in All, so it has to move
    /// with that entry if the table is ever renumbered.
    /// </summary>
    public const int VisibleObjects = 8;

    /// <summary>
    /// Blocks are 1-based, so 0 is rejected along with anything above Count.
    /// </summary>
    public static SaveBlock Get(int number)
    {
        // The explicit check reports the offending number instead of letting the list index fail
        // with a bare index error.
        if (number is < 1 or > Count) throw new ArgumentOutOfRangeException(nameof(number), number, "Save blocks are numbered 1 to 60.");
        // All is listed in number order, so block n sits at index n - 1. For example, Get(8)
        // returns All[7], the visible object pool.
        return All[number - 1];
    }

    /// <summary>
    /// Any bank other than 0, including a negative one, gets the 16-block count.
    /// </summary>
    public static int BlocksIn(int bank) => bank == 0 ? Count : BlocksInOtherBanks;

    /// <summary>
    /// The GFF chunk identifier that a bank/block pair occupies in <c>SAVE.GFF</c>.
    /// </summary>
    /// <remarks>
    /// The game stores every block of a node under one shared type and selects the node with the
    /// identifier. Bank <c>b</c>'s blocks are numbered from <c>b &#xd7; 60</c>.
    /// </remarks>
    public static int ChunkId(int bank, int block) => (short)(Count * bank + block);

    /// <summary>
    /// Each entry's Number must equal its position plus one, because Get indexes by number - 1
    /// without searching.
    /// </summary>
    public static IReadOnlyList<SaveBlock> All { get; } =
    [
        new SaveBlock(1,  "actor_state",          10240, false),   // 125 actors × 0x52
        new SaveBlock(2,  "save_state_02",          912, false),
        new SaveBlock(3,  "region_save_triplets",  1572, false),
        new SaveBlock(4,  "save_state_04",         1344, false),
        new SaveBlock(5,  "combat_pool",           2436, true),
        new SaveBlock(6,  "character_pool",        1207, true),
        new SaveBlock(7,  "item_pool",             8400, true),
        new SaveBlock(8,  "visible_object_pool",  10000, true),
        new SaveBlock(9,  "visibility_bitplanes",  3136, true),
        new SaveBlock(10, "save_state_10",            2, false),
        new SaveBlock(11, "save_state_11",            2, false),
        new SaveBlock(12, "save_state_12",            2, false),
        new SaveBlock(13, "save_state_13",            2, false),
        new SaveBlock(14, "save_state_14",            2, false),
        new SaveBlock(15, "save_state_15",            2, false),
        new SaveBlock(16, "save_state_16",            2, false),
        new SaveBlock(17, "save_state_17",            2, false),
        new SaveBlock(18, "save_state_18",           51, false),
        new SaveBlock(19, "save_state_19",          552, false),
        new SaveBlock(20, "save_state_20",          136, false),
        new SaveBlock(21, "save_state_21",           28, false),
        new SaveBlock(22, "save_state_22",          120, false),
        new SaveBlock(23, "save_state_23",         1920, false),
        new SaveBlock(24, "save_state_24",          252, false),
        new SaveBlock(25, "save_state_25",            2, false),
        new SaveBlock(26, "save_state_26",         1700, false),
        new SaveBlock(27, "save_state_27",          850, false),
        new SaveBlock(28, "save_state_28",            4, false),
        new SaveBlock(29, "vm_global_flags",        101, true),
        new SaveBlock(30, "vm_global_words",        400, true),
        new SaveBlock(31, "vm_global_longs",         80, true),
        new SaveBlock(32, "vm_global_strings",      420, true),
        new SaveBlock(33, "vm_local_flags",           9, true),
        new SaveBlock(34, "vm_local_words",          64, true),
        new SaveBlock(35, "vm_local_longs",          40, true),
        new SaveBlock(36, "vm_local_strings",       420, true),
        new SaveBlock(37, "gpli_reference_records", 2600, true),
        new SaveBlock(38, "save_state_38",            4, false),
        new SaveBlock(39, "save_state_39",            4, false),
        new SaveBlock(40, "save_state_40",            2, false),
        new SaveBlock(41, "save_state_41",            2, false),
        new SaveBlock(42, "save_state_42",            2, false),
        new SaveBlock(43, "save_state_43",            2, false),
        new SaveBlock(44, "save_state_44",            2, false),
        new SaveBlock(45, "save_state_45",            2, false),
        new SaveBlock(46, "save_state_46",            2, false),
        new SaveBlock(47, "save_state_47",            2, false),
        new SaveBlock(48, "save_state_48",            2, false),
        new SaveBlock(49, "save_state_49",            2, false),
        new SaveBlock(50, "save_state_50",            2, false),
        new SaveBlock(51, "save_state_51",            2, false),
        new SaveBlock(52, "save_state_52",            2, false),
        new SaveBlock(53, "save_state_53",            2, false),
        new SaveBlock(54, "save_state_54",            2, false),
        new SaveBlock(55, "save_state_55",            2, false),
        new SaveBlock(56, "save_state_56",            2, false),
        new SaveBlock(57, "save_state_57",            2, false),
        new SaveBlock(58, "save_state_58",            2, false),
        new SaveBlock(59, "save_state_59",            2, false),
        new SaveBlock(60, "save_state_60",            2, false),
    ];
}
