/*
 * Checks that game files are found whatever the case of their names on disk, and that a file that
 * is absent gives null from TryOpen but an exception from Open.
 */
using DarkSun.Content;
using DarkSun.Content.Gff;

namespace DarkSun.Tests.Content;

public class GameFilesTests
{
    [Fact]
    public void FindsAFileWhoseNameDiffersInCase()
    {
        using var game = new TestGame();
        // Renaming to lower case means only a case-insensitive lookup can find it.
        File.Move(Path.Combine(game.Folder, "RESOURCE.GFF"), Path.Combine(game.Folder, "resource.gff"));

        Assert.True(GameFiles.Exists(game.Folder, "RESOURCE.GFF"));
        Assert.NotNull(GameFiles.Open(game.Folder, "RESOURCE.GFF").ReadChunk(GffTag.Parse("PAL "), 1000));
        Assert.NotNull(GameFiles.TryReadFile(Path.Combine(game.Folder, "Resource.Gff")));
        Assert.Null(GameFiles.TryOpen(game.Folder, "CINE.GFF"));
        Assert.Throws<FileNotFoundException>(() => GameFiles.Open(game.Folder, "CINE.GFF"));
    }
}
