/*
 * Decodes a PNG byte span into a LauncherImage of packed 32-bit pixels. It walks the chunks after
 * the signature, takes size and colour layout from IHDR, joins every IDAT body into one stream and
 * stops at IEND, skipping any other chunk and each chunk's four trailing CRC bytes. It then
 * inflates the joined data into scanlines that each begin with a filter byte. Each row is
 * unfiltered against the row decoded before it and packed as pixels.
 */
namespace DarkSun.Host.Sdl;

using System.IO.Compression;

/// <summary>The handful of PNGs the launcher carries, such as the logo and a piece of art. This is not a general
/// image loader: it reads only 8-bit, non-interlaced RGB or RGBA files.</summary>
internal static class LauncherPng
{
    /// <summary>
    /// The fixed eight-byte PNG signature that must open the file.
    /// </summary>
    private static ReadOnlySpan<byte> Signature => [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    public static LauncherImage Read(ReadOnlySpan<byte> file)
    {
        if (file.Length < 8 || !file[..8].SequenceEqual(Signature))
        {
            throw new InvalidDataException("not a PNG file");
        }

        var width = 0;
        var height = 0;
        var colour = 0;

        using var data = new MemoryStream();
        for (var offset = 8; ;)
        {
            // A chunk needs 12 bytes besides its body (length, type, CRC), so even an empty IEND
            // must fit.
            if (offset + 12 > file.Length)
            {
                throw new InvalidDataException("PNG ends before IEND");
            }

            var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(file[offset..]);
            // The length is read as a signed int, so a value of 2^31 or more comes out negative
            // and is rejected here.
            if (length < 0 || offset + 12 + length > file.Length)
            {
                throw new InvalidDataException("PNG chunk runs past the end");
            }

            var type = file.Slice(offset + 4, 4);
            var body = file.Slice(offset + 8, length);
            offset += 12 + length;

            if (type.SequenceEqual("IHDR"u8))
            {
                width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(body);
                height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                // Colour type 2 (RGB) gives 3 bytes per pixel and 6 (RGBA) gives 4; any other type
                // maps to 0 and is rejected below.
                colour = body[9] switch { 2 => 3, 6 => 4, _ => 0 };
                // Byte 8 is the bit depth and byte 12 the interlace method; the pixel count is
                // capped at 16 Mi.
                if (body[8] != 8 || colour == 0 || body[12] != 0 || width <= 0 || height <= 0
                    || (long)width * height > 16 * 1024 * 1024)
                {
                    throw new InvalidDataException("only 8-bit RGB or RGBA PNG files, not interlaced");
                }
            }
            else if (type.SequenceEqual("IDAT"u8))
            {
                data.Write(body);
            }
            else if (type.SequenceEqual("IEND"u8))
            {
                break;
            }
        }

        // Each scanline holds one filter byte plus its pixel bytes, e.g. 100 RGBA pixels take 401
        // bytes.
        var row = (width * colour) + 1;
        var raw = new byte[row * height];
        data.Position = 0;
        using (var inflate = new ZLibStream(data, CompressionMode.Decompress))
        {
            // ReadExactly throws if the inflated data is shorter than height full rows.
            inflate.ReadExactly(raw);
        }

        var line = new byte[width * colour];
        // Starts as zeros, which is what the filters take as the row above the first row.
        var previous = new byte[width * colour];
        var pixels = new uint[width * height];
        for (var y = 0; y < height; y++)
        {
            var scanline = raw.AsSpan(y * row, row);
            Unfilter(scanline[0], scanline[1..], previous, line, colour);
            for (var x = 0; x < width; x++)
            {
                var at = x * colour;
                // RGB pixels get full alpha 255.
                var alpha = colour == 4 ? line[at + 3] : 255;
                // Packed as alpha, red, green, blue from the high byte down.
                pixels[(y * width) + x] =
                    ((uint)alpha << 24) | ((uint)line[at] << 16) | ((uint)line[at + 1] << 8) | line[at + 2];
            }

            (line, previous) = (previous, line);
        }

        return new LauncherImage(width, height, pixels);
    }

    /// <summary>The five PNG row filters, applied to one row against the row above it.</summary>
    private static void Unfilter(byte filter, ReadOnlySpan<byte> line, byte[] previous, byte[] current, int bpp)
    {
        for (var i = 0; i < line.Length; i++)
        {
            // Left and upper-left are a whole pixel back (bpp bytes) and read as 0 in the first
            // pixel; left comes from bytes already decoded in this row.
            var left = i < bpp ? 0 : current[i - bpp];
            var above = previous[i];
            var upperLeft = i < bpp ? 0 : previous[i - bpp];
            var prediction = filter switch
            {
                0 => 0,
                1 => left,
                2 => above,
                3 => (left + above) / 2,
                4 => Paeth(left, above, upperLeft),
                _ => throw new InvalidDataException($"PNG row filter {filter} unknown"),
            };
            // The sum wraps modulo 256 through the byte cast; the average in filter 3 is taken on
            // ints, so it does not overflow.
            current[i] = (byte)(line[i] + prediction);
        }
    }

    private static int Paeth(int left, int above, int upperLeft)
    {
        // Picks whichever neighbour is nearest to left + above − upperLeft, preferring left then
        // above on ties: left 10, above 20, upperLeft 15 gives estimate 15, distances 5, 5 and 0,
        // so upperLeft.
        var estimate = left + above - upperLeft;
        var toLeft = Math.Abs(estimate - left);
        var toAbove = Math.Abs(estimate - above);
        var toUpperLeft = Math.Abs(estimate - upperLeft);
        return toLeft <= toAbove && toLeft <= toUpperLeft ? left : toAbove <= toUpperLeft ? above : upperLeft;
    }
}
