/*
 * Describes two binary record layouts as data: actor fields are looked up by name and order fields
 * are kept in an ordered array. Each entry gives a byte offset, a width in bytes and a signedness,
 * and Read decodes one little-endian value of that shape from the start of a span.
 * CanonicalOrderFields filters out the alias names that reuse another entry's bytes.
 */
namespace DarkSun.Core.World;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The canonical gff.h field tables as data: each field's offset,
/// width and signedness, in reading order.
/// </summary>
public static class WorldFieldTables
{
    /// <summary>
    /// Actor fields cover bytes 0 through 31, since animation_tick at offset 28 is four bytes wide;
    /// look entries up by name, because a Dictionary's enumeration order is not guaranteed.
    /// </summary>
    public static readonly Dictionary<string, (int Offset, int Width, bool Signed)> ActorFields = new()
    {
        ["flags"] = (0, 1, false), ["visible_index"] = (1, 2, true),
        ["sprite_x"] = (3, 2, true), ["sprite_y"] = (5, 2, true),
        ["anchor_x"] = (7, 1, true), ["anchor_y"] = (8, 1, true),
        ["cached_x"] = (9, 2, false), ["cached_y"] = (11, 2, false),
        ["z"] = (13, 1, true), ["direction"] = (14, 1, false),
        ["bitmap_cache_index"] = (15, 2, true), ["bitmap_frame"] = (17, 1, false),
        ["width"] = (18, 1, true), ["height"] = (19, 1, true),
        ["animation_state"] = (20, 1, false), ["animation"] = (21, 2, true),
        ["animation_frame"] = (23, 1, false), ["bitmap_id"] = (24, 2, false),
        ["template"] = (26, 2, true), ["animation_tick"] = (28, 4, false),
    };

    /// <summary>
    /// Several offsets (6, 8 and 12) appear twice as alias names for the same bytes; for example,
    /// visibility and clear_word both decode the signed word at offset 6.
    /// </summary>
    public static readonly (string Name, int Offset, int Width, bool Signed)[] OrderFields =
    [
        ("target_or_x", 0, 2, true), ("y", 2, 2, true),
        ("kind", 4, 2, true), ("visibility", 6, 2, true), ("clear_word", 6, 2, true),
        ("idle_entry", 8, 2, false), ("noorders_entry", 8, 2, false),
        ("visible_entry", 10, 2, false), ("idle_chunk", 12, 2, true),
        ("noorders_chunk", 12, 2, true), ("visible_chunk", 14, 2, true),
        ("flags", 16, 1, false), ("previous", 17, 1, false),
        ("next", 18, 1, true),
    ];

    /// <summary>The three older aliases that decode the same bytes as
    /// their canonical neighbours; the canonical view leaves them out.</summary>
    private static readonly HashSet<string> OlderOrderNames =
    [
        "clear_word", "noorders_entry", "noorders_chunk",
    ];

    /// <summary>
    /// A lazy filter over OrderFields: each enumeration re-runs the HashSet check and yields the
    /// remaining eleven entries in array order.
    /// </summary>
    public static IEnumerable<(string Name, int Offset, int Width, bool Signed)> CanonicalOrderFields =>
        OrderFields.Where(f => !OlderOrderNames.Contains(f.Name));

    /// <summary>
    /// The span must hold at least width bytes, read from its start. Any pair not listed, including
    /// (4, true), falls to the signed 32-bit arm; for example, byte 0xFF reads as 255 with (1,
    /// false) and as -1 with (1, true).
    /// </summary>
    public static long Read(ReadOnlySpan<byte> at, int width, bool signed) => (width, signed) switch
    {
        (1, false) => at[0],
        (1, true) => unchecked((sbyte)at[0]),
        (2, false) => BinaryPrimitives.ReadUInt16LittleEndian(at),
        (2, true) => BinaryPrimitives.ReadInt16LittleEndian(at),
        (4, false) => BinaryPrimitives.ReadUInt32LittleEndian(at),
        _ => BinaryPrimitives.ReadInt32LittleEndian(at),
    };
}
