using System.Buffers.Binary;
using DarkSun.Content.Gff;

namespace DarkSun.Content.World;

/// <summary>
/// An object's definition, a 16-byte <c>OJFF</c> chunk keyed by the object's id. The bitmap id is
/// the word at byte 12, as every other reader of the record takes it. The flags, anchor and height
/// are named nowhere else in the code; the plainest place is chosen for them, bytes 0 to 3. The
/// other bytes are not read.
/// </summary>
/// <param name="Flags">The drawn actor's flag byte: 0x80 hidden, 0x04 the alternate bitmap.</param>
/// <param name="XOffset">The anchor, the point of the image that stands on the object's position.</param>
/// <param name="YOffset">The anchor's vertical part.</param>
/// <param name="Z">The height the object is raised by.</param>
/// <param name="BitmapId">The bitmap drawn for the object; 0 draws nothing.</param>
public sealed record ObjectDefinition(byte Flags, byte XOffset, byte YOffset, sbyte Z, ushort BitmapId)
{
    public static readonly GffTag DefinitionType = GffTag.Parse("OJFF");

    /// <summary>The record's size.</summary>
    public const int Size = 16;

    public static ObjectDefinition Read(ReadOnlySpan<byte> bytes) =>
        new(bytes[0], bytes[1], bytes[2], (sbyte)bytes[3], BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(12)));

    /// <summary>Every definition of an archive, by id; chunks of another length than 16 are passed over.</summary>
    public static IReadOnlyDictionary<int, ObjectDefinition> ReadAll(GffArchive archive) =>
        archive.Chunks(DefinitionType).Where(c => c.Length == Size)
            .GroupBy(c => c.Id).ToDictionary(g => g.Key, g => Read(archive.Read(g.First())));
}
