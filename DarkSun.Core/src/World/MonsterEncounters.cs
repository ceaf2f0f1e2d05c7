using System.Buffers.Binary;
using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// The scripted encounter pick (request 8) over the encounter chunk. The chunk is read as
/// 6-byte little-endian rows <c>region, level, template</c>; region 0 rows serve every region.
/// A pick draws one template at random among the current region's rows whose level lies
/// from the first to the second operand, with the shared random stream; 0 when none fits.
/// </summary>
public sealed class MonsterEncounters(ObjectStore objects, byte[] encounters, Func<int> random)
{
    private const int RowSize = 6;

    /// <summary>The region the pick reads rows for; without it every row counts.</summary>
    public Func<int>? RegionSource { get; set; }

    public int Select(short first, short second)
    {
        int? region = RegionSource?.Invoke();
        var candidates = new List<short>();
        for (int at = 0; at + RowSize <= encounters.Length; at += RowSize)
        {
            var row = encounters.AsSpan(at, RowSize);
            short rowRegion = BinaryPrimitives.ReadInt16LittleEndian(row);
            short level = BinaryPrimitives.ReadInt16LittleEndian(row[2..]);
            if (region is { } current && rowRegion != 0 && rowRegion != current) continue;
            if (level < first || level > second) continue;
            candidates.Add(BinaryPrimitives.ReadInt16LittleEndian(row[4..]));
        }
        // The stream's 0..32767 scaled to the candidates, as every other pick does.
        return candidates.Count == 0 ? 0 : candidates[Dice.Scaled(random, candidates.Count)];
    }
}
