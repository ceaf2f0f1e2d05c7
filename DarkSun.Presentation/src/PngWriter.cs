using System.Buffers.Binary;
using System.IO.Compression;

namespace DarkSun.Presentation;

/// <summary>
/// Writes an RGBA buffer as a PNG (8-bit, colour type 6, no interlace, one filter byte per row — filter 0).
/// <c>System.Drawing.Common</c> is deprecated cross-platform, and extra dependencies are out of the question,
/// so the handful of chunks a screenshot needs are written here.
/// </summary>
public static class PngWriter
{
    /// <param name="argb">Width×height packed as 0xAARRGGBB, row by row.</param>
    public static void WriteScreen(string path, uint[] argb) => WriteArgb(path, 320, 200, argb);

    /// <summary>
    /// argb must hold width × height values; WriteScreen's 320 × 200 is 64,000.
    /// </summary>
    public static void WriteArgb(string path, int width, int height, uint[] argb)
    {
        var rgba = new byte[argb.Length * 4];
        for (var i = 0; i < argb.Length; i++)
        {
            // 0xAARRGGBB is unpacked into PNG byte order: R, G, B, then A.
            rgba[i * 4] = (byte)(argb[i] >> 16);
            rgba[i * 4 + 1] = (byte)(argb[i] >> 8);
            rgba[i * 4 + 2] = (byte)argb[i];
            rgba[i * 4 + 3] = (byte)(argb[i] >> 24);
        }
        Write(path, width, height, rgba);
    }

    public static void Write(string path, int width, int height, ReadOnlySpan<byte> rgba)
    {
        using var file = File.Create(path);
        file.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);

        var ihdr = new byte[13];
        // PNG integers are big-endian. Bytes 10–12 stay zero: deflate, adaptive filtering, no
        // interlace.
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 6; // colour type: RGBA
        Chunk(file, "IHDR", ihdr);

        using var raw = new MemoryStream();
        // ZLibStream supplies the zlib wrapper that IDAT needs. Disposing it before ToArray
        // flushes the final block, and leaveOpen keeps raw readable.
        using (var deflate = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (var row = 0; row < height; row++)
            {
                deflate.WriteByte(0); // filter: none
                deflate.Write(rgba.Slice(row * width * 4, width * 4));
            }
        }
        Chunk(file, "IDAT", raw.ToArray());
        Chunk(file, "IEND", []);
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        // This is the reflected CRC-32 polynomial that PNG uses.
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFF;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        s.Write(len);
        // The CRC covers the type and data but not the length field. The length buffer is reused
        // to write it.
        var body = new byte[4 + data.Length];
        System.Text.Encoding.ASCII.GetBytes(type).CopyTo(body, 0);
        data.CopyTo(body, 4);
        s.Write(body);
        BinaryPrimitives.WriteUInt32BigEndian(len, Crc32(body));
        s.Write(len);
    }
}
