/*
 * Finds combatant handles inside a circle, an arc or a rectangle, and measures the pixel distance
 * and the 256-step direction between points. Ring, Sector and Rectangle each scan handles 0 to
 * 319. They keep combatants whose mask byte matches and whose cached position fits the shape, and
 * can also require line of sight. Each hit and its distance then go to CombatEntry.Insert. Sector
 * depends on Angle, which depends on PixelDistance.
 */
using System.Buffers.Binary;
using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Combat;

/// <summary>Collects handles inside an area, and works out the angle between two points.</summary>
public sealed class AreaCollectors
{
	private GameWorld world;

	private const int Handles = 320;
	/// <summary>
	/// Largest offset passed unscaled to GameWorld.Distance; PixelDistance shrinks bigger offsets
	/// to fit it.
	/// </summary>
	private const int Scaled = 127;

	// The default angle table: 256 sine/cosine pairs at scale 256.
	private static readonly (short dx, short dy)[] Computed =
		(from k in Enumerable.Range(0, 256)
		 let angle = k * 2 * Math.PI / 256.0
		 select ((short)Math.Round(256 * Math.Sin(angle)),
			(short)Math.Round(-256 * Math.Cos(angle)))).ToArray();

	public AreaCollectors(GameWorld world)
	{
		this.world = world;
		// Starts as the computed table that every instance shares; a table from ReadAngleTable can
		// replace it, and Angle reads whichever is set.
		AngleTable = Computed;
	}

	public IReadOnlyList<(short dx, short dy)> AngleTable { get; set; }

	/// <summary>The VECT chunk, four bytes per pair, 256 pairs.</summary>
	public static (short dx, short dy)[] ReadAngleTable(ReadOnlySpan<byte> chunk)
	{
		// At least 1024 bytes are needed; any bytes past the 256th pair are ignored.
		if (chunk.Length < 256 * 4)
		{
			throw new ArgumentException("The VECT chunk holds 256 pairs of words.", nameof(chunk));
		}

		var table = new (short dx, short dy)[256];
		for (int k = 0; k < table.Length; k++)
		{
			table[k] = (BinaryPrimitives.ReadInt16LittleEndian(chunk[(4 * k)..]),
				BinaryPrimitives.ReadInt16LittleEndian(chunk[(4 * k + 2)..]));
		}

		return table;
	}

	public int PixelDistance(int x1, int y1, int x2, int y2)
	{
		int dx = Math.Abs((short)(x2 - x1));
		int dy = Math.Abs((short)(y2 - y1));
		long multiplier = 0;
		int distance;

		// The larger offset becomes 127, the smaller shrinks by the same ratio, and the distance
		// is scaled back afterwards. Example: dx 254 and dy 100 give shift 128 and multiplier 512,
		// so Distance sees (127, 50) and its result is doubled.
		if (dx > Scaled || dy > Scaled)
		{
			(dx, dy) = (Math.Max(dx, dy), Math.Min(dx, dy));
			int shift = 32512 / dx;
			multiplier = (dx << 8) / Scaled;
			dx = Scaled;
			dy = (short)((dy * shift) >> 8);
		}

		distance = (short)GameWorld.Distance(0, 0, dx, dy, world.DistanceCells);
		return multiplier == 0 ? distance : (short)((distance * multiplier) >> 8);
	}

	public int Angle(int x1, int y1, int x2, int y2)
	{
		int distance = (short)PixelDistance(x1, y1, x2, y2);
		if (distance == 0)
		{
			return 0;
		}

		// Scales the offset to a length of about 256, the default table's radius: reduce is 65536
		// over the distance, and the shift by 8 divides by 256.
		int reduce = 65536 / distance;
		short x = (short)(((short)(x2 - x1) * reduce) >> 8);
		short y = (short)(((short)(y2 - y1) * reduce) >> 8);
		var table = AngleTable;

		// Walks forward while goOn holds, and stops at the last entry at the latest.
		int Find(int start, Func<(short dx, short dy), bool> goOn)
		{
			int k = start;
			while (k < table.Count - 1 && goOn(table[k]))
			{
				k++;
			}

			return k;
		}

		// Each octant starts at its first step and walks the component that changes steadily
		// there. With the default table, step 0 points up, 64 right, 128 down and 192 left.
		// Example: (256, 0) takes Find(64, ...), table[64].dy is 0, so the result is 64.
		if (x >= 0)
		{
			return y < 0
				? (-y <= x ? Find(32, e => e.dy < y) : Find(0, e => e.dx < x))
				: (y >= x ? Find(96, e => e.dx > x) : Find(64, e => e.dy < y));
		}

		return y >= 0
			? (-x >= y ? Find(160, e => e.dy > y) : Find(128, e => e.dx > x))
			: (-y >= -x ? Find(224, e => e.dx < x) : Find(192, e => e.dy > y));
	}

	public List<(int handle, int distance)> Ring(int x, int y, int radius, int mask, bool sight)
	{
		var list = new List<(int, int)>();
		for (int handle = 0; handle < Handles; handle++)
		{
			if (Hits(handle, mask))
			{
				var (x2, y2) = world.Actors.CachedPosition(handle);
				int distance = PixelDistance(x, y, x2, y2);
				// Line of sight is tested between 16-pixel cells.
				if (distance <= radius && (!sight || !world.Obstructed(x / 16, y / 16, x2 >> 4, y2 >> 4)))
				{
					Insert(list, handle, distance);
				}
			}
		}

		return list;
	}

	// The arc test wraps around the 256-step circle.
	public List<(int handle, int distance)> Sector(int x, int y, int radius, int from, int to, int mask,
		bool sight, int skip)
	{
		var list = new List<(int, int)>();
		// Example: from 240 and to 16 give span 32. Angle 5 gives (5 - 240) & 255 = 21 and is
		// kept; angle 100 gives 116 and is dropped. Both ends are inclusive.
		int span = (to - from) & 255;
		for (int handle = 0; handle < Handles; handle++)
		{
			// skip leaves out one handle.
			if (handle == skip || !Hits(handle, mask))
			{
				continue;
			}

			var (x2, y2) = world.Actors.CachedPosition(handle);
			int distance = PixelDistance(x, y, x2, y2);
			if (distance <= radius
				&& ((Angle(x, y, x2, y2) - from) & 255) <= span
				&& (!sight || !world.Obstructed(x / 16, y / 16, x2 >> 4, y2 >> 4)))
			{
				Insert(list, handle, distance);
			}
		}

		return list;
	}

	public List<(int handle, int distance)> Rectangle(int x1, int y1, int x2, int y2, bool sight,
		int mask)
	{
		var list = new List<(int, int)>();
		int left = (short)x1, top = (short)y1, right = (short)x2, bottom = (short)y2;
		if (left > right)
		{
			(left, right) = (right, left);
		}

		if (top > bottom)
		{
			(top, bottom) = (bottom, top);
		}

		// Sight and distance are measured from the rectangle's centre, not from a corner.
		int cx = (short)(left + right) / 2, cy = (short)(top + bottom) / 2;
		for (int handle = 0; handle < Handles; handle++)
		{
			if (!Hits(handle, mask))
			{
				continue;
			}

			var (px, py) = world.Actors.CachedPosition(handle);
			int x = (short)px, y = (short)py;
			if (x >= left && x <= right && y >= top && y <= bottom
				&& (!sight || !world.Obstructed(cx / 16, cy / 16, x / 16, y / 16)))
			{
				Insert(list, handle, PixelDistance(cx, cy, x, y));
			}
		}

		return list;
	}

	private bool Hits(int handle, int mask)
	{
		var (kind, index) = world.Objects.Entry(handle);
		if (kind != ObjectKind.Combatant)
		{
			return false;
		}

		var pool = world.Objects.Pool(ObjectKind.Combatant);
		int offset = index * world.Objects.Layout.Stride(ObjectKind.Combatant) + 29;
		// The combatant's byte at offset 29, sign-extended, must share a bit with mask and give a
		// positive result.
		return (mask & (sbyte)pool[offset]) > 0;
	}

	private static void Insert(List<(int handle, int distance)> list, int handle, int distance)
	{
		CombatEntry.Insert(list, handle, distance);
	}
}
