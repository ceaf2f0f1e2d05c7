/*
 * Builds an archive in memory from three chunks under two tags, parses its bytes back and checks
 * each chunk's contents and the ids listed under one tag.
 */
using DarkSun.Content.Gff;

namespace DarkSun.Tests.Content;

public class GffArchiveTests
{
    [Fact]
    public void BuiltArchiveReadsBackTheSameChunks()
    {
        var text = GffTag.Parse("TEXT");
        var font = GffTag.Parse("FONT");
        byte[] bytes = new GffBuilder()
            .Add(text, 7, [1, 2, 3])
            .Add(font, 100, [9, 8])
            .Add(text, 2, [4])
            .Build().ToBytes();

        var archive = GffArchive.Parse(bytes);

        Assert.Equal(new byte[] { 1, 2, 3 }, archive.ReadChunk(text, 7));
        Assert.Equal(new byte[] { 4 }, archive.ReadChunk(text, 2));
        Assert.Equal(new byte[] { 9, 8 }, archive.ReadChunk(font, 100));
        // Sorting before the comparison makes the test independent of the order in which Chunks
        // lists the ids.
        Assert.Equal([2, 7], archive.Chunks(text).Select(c => c.Id).Order());
    }
}
