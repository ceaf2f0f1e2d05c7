using DarkSun.Content.Gff;
using DarkSun.Persistence;

namespace DarkSun.Tests.Persistence;

public class SavedCharacterFileTests
{
    private static readonly GffTag Id = GffTag.Parse("CACT"), Record = GffTag.Parse("CHAR");

    /// <summary>As a character is exported: its id chunk replaced, its record rewritten, then the
    /// file closed; a fresh file reads both back from CHARSAVE.GFF.</summary>
    [Fact]
    public void SavedCharacterReadsBack()
    {
        using var game = new TestGame();
        string seed = Path.Combine(game.Folder, "CHARSAVE.GFF"), saves = Path.Combine(game.Folder, "saves", "CHARSAVE.GFF");
        File.WriteAllBytes(seed, new GffBuilder()
            .Add(Id, 5, [9, 0]).Add(Id, 2, [4, 0]).Add(Record, 2, [1, 2, 3]).Build().ToBytes());
        byte[] character = Enumerable.Range(0, 71).Select(i => (byte)i).ToArray();

        // The world is only needed to instantiate a record, which this does not do.
        var file = new SavedCharacterFile(null!, saves, seed);
        file.Open();
        Assert.True(file.Select());
        file.DeleteChunk(2);
        file.WriteId(2, 77);
        Assert.True(file.Write(Record.Value, 2, character));
        Assert.Equal((short)77, file.ReadId(2));
        file.Close();

        var again = new SavedCharacterFile(null!, saves, seed);
        Assert.Equal((short)77, again.ReadId(2));
        Assert.Equal((short)9, again.ReadId(5));
        Assert.Equal(character, again.Read(Record.Value, 2));
        Assert.Equal(new byte[] { 1, 2, 3 }, GffArchive.Parse(File.ReadAllBytes(seed)).ReadChunk(Record, 2));
    }
}
