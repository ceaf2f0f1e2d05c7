using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Regions;

/// <summary>The bytes stored in one GRPH resource: every member of the actor's graph, each
/// followed by its object record when it has one, then a closing copy of the first member
/// (393:566A).</summary>
public static class GraphBlob
{
    public static byte[] Build(GameWorld world, DarkSun.Core.Objects.ObjectGraphs graphs, int actor)
    {
        // The buffer holds 80 members of 10 bytes each.
        var members = new byte[800];
        int count = graphs.Collect(actor, members);
        var output = new List<byte>();
        for (int i = 0; i < count; i++)
        {
            var member = members.AsSpan(i * 10, 10);
            output.AddRange(member.ToArray());
            var kind = (ObjectKind)member[2];
            short entry = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(member[4..]);
            ushort index = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(member[8..]);
            // Word 8 is the record's length in bytes, copied from the pool at entry times the
            // stride. Entry 3 with stride 20 starts at byte 60.
            if (index > 0)
            {
                var pool = world.Objects.Pool(kind);
                if (pool is not null)
                    output.AddRange(pool.AsSpan(entry * world.Objects.Layout.Stride(kind), index).ToArray());
            }
        }
        // The list ends with a marked copy of the first member that has no record.
        var first = members.AsSpan(0, 10).ToArray();
        // First byte -1 marks the end, and zeroed bytes 8-9 mean no record follows. With no
        // members, the copy is taken from the zeroed buffer.
        first[0] = unchecked((byte)-1);
        first[8] = 0;
        first[9] = 0;
        output.AddRange(first);
        return output.ToArray();
    }
}
