/*
 * Reads script chunks and the object layout from a GFF archive. Load maps script type 1 to GPL
 * chunks and type 2 to MAS chunks. ReadObjectLayout parses chunk 1 of the GPLX type into the
 * field, type, stride and edge arrays of an ObjectLayout.
 */
using System.Buffers.Binary;
using DarkSun.Content.Gff;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Content.Scripting;

/// <summary>GPLDATA.GFF holds GPL, MAS and the GPLX/1 object layout.</summary>
public sealed class ScriptLibrary(GffArchive archive) : IScriptLibrary
{
    public static readonly GffTag GplType = GffTag.Parse("GPL ");
    public static readonly GffTag MasType = GffTag.Parse("MAS ");
    public static readonly GffTag ExtraType = GffTag.Parse("GPLX");
    private const int FieldTypesOffset = 990;
    private const int StridesOffset = 1089;
    private const int EdgesOffset = 1099;

    /// <summary>
    /// A chunk of -1, or any type other than 1 or 2, returns null without reading the archive.
    /// </summary>
    public byte[]? Load(int chunk, int type) => chunk == -1 ? null : type switch
    {
        1 => archive.ReadChunk(GplType, chunk),
        2 => archive.ReadChunk(MasType, chunk),
        _ => null,
    };

    /// <summary>
    /// ReadObjectLayout runs once, when the method group is bound, and its Type is then applied to
    /// each index from 0 to 98.
    /// </summary>
    public byte[] FieldTypes() => [.. Enumerable.Range(0, 99).Select(ReadObjectLayout().Type)];

    public ObjectLayout ReadObjectLayout()
    {
        byte[]? table = archive.ReadChunk(ExtraType, 1);
        // The arrays sit back to back: 495 shorts at 0–989, 99 type bytes at 990–1088, five
        // strides at 1089–1098 and 85 edges at 1099–1268, so the table needs at least 1269 bytes.
        if (table is null || table.Length < EdgesOffset + 170)
            throw new InvalidDataException("GPLDATA.GFF has no complete GPLX/1 object layout.");
        short[] fields = new short[495];
        for (int i = 0; i < fields.Length; i++)
            fields[i] = BinaryPrimitives.ReadInt16LittleEndian(((ReadOnlySpan<byte>)table).Slice(2 * i));
        int[] strides = new int[5];
        for (int i = 0; i < strides.Length; i++)
            strides[i] = BinaryPrimitives.ReadInt16LittleEndian(((ReadOnlySpan<byte>)table).Slice(StridesOffset + 2 * i));
        short[] edges = new short[85];
        for (int i = 0; i < edges.Length; i++)
            edges[i] = BinaryPrimitives.ReadInt16LittleEndian(((ReadOnlySpan<byte>)table).Slice(EdgesOffset + 2 * i));
        return new(fields, ((ReadOnlySpan<byte>)table).Slice(FieldTypesOffset, 99).ToArray(), strides, edges);
    }
}
