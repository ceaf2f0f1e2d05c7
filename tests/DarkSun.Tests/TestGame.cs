using System.Buffers.Binary;
using DarkSun.Content;
using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Content.Scripting;
using DarkSun.Content.World;
using DarkSun.Core.Scripting;
using DarkSun.Persistence;

namespace DarkSun.Tests;

/// <summary>
/// The smallest game folder a saved game loads and draws from, written to a temporary folder with
/// the project's own writers: a zero-filled DSUN.EXE; RESOURCE.GFF with a font and a palette;
/// GPLDATA.GFF with the object layout and the region's palette; an empty SEGOBJEX.GFF; the region
/// archive RGN{Region}.GFF with its map and a few solid coloured tiles; and SAVE01.SAV, a save in
/// that region with one party member. Disposing deletes the folder.
/// </summary>
public sealed partial class TestGame : IDisposable
{
    public const int Region = 3;
    public const int Tiles = 4;
    public const string SaveName = "SAVE01.SAV";
    /// <summary>Where the party member stands, in pixels.</summary>
    public const int PartyX = 200, PartyY = 120;
    public const int Money = 1234;
    /// <summary>The executable's size: every table read out of it lies inside.</summary>
    public const int ExecutableSize = 0x58960;

    public TestGame()
    {
        Folder = Directory.CreateTempSubdirectory("dsun-test-").FullName;
        File.WriteAllBytes(Path.Combine(Folder, GameFiles.ExecutableName), new byte[ExecutableSize]);
        Write("RESOURCE.GFF", new GffBuilder()
            .Add(Font.FontType, Font.UiFontId, new Font(8, 0, 0, new byte[Font.ColorMapSize], []).Resource())
            .Add(Palette.PaletteType, Palette.ResourcePaletteId, PaletteBytes()));
        Write("GPLDATA.GFF", new GffBuilder()
            .Add(ScriptLibrary.ExtraType, 1, ObjectLayout())
            .Add(Palette.PaletteType, Region, PaletteBytes()));
        Write("SEGOBJEX.GFF", new GffBuilder());
        var region = new GffBuilder()
            .Add(RegionMap.GridType, Region, new byte[128 * 98])
            .Add(RegionMap.TileMapType, Region, Enumerable.Range(0, 128 * 98).Select(c => TileAt(c % 128, c / 128)).ToArray());
        for (int tile = 1; tile <= Tiles; tile++)
            region.Add(Bitmap.TileType, tile, TileImage(Colour(tile)));
        Write(GameFiles.RegionFileName(Region), region);
        File.WriteAllBytes(SavePath, Save().ToArchive().ToBytes());
    }

    public string Folder { get; }
    public string SavePath => Path.Combine(Folder, SaveName);

    /// <summary>The tile of a cell: the ids 1 to <see cref="Tiles"/> in turn along each diagonal.</summary>
    public static byte TileAt(int x, int y) => (byte)(1 + (x + y) % Tiles);

    /// <summary>The palette index a tile is filled with.</summary>
    public static byte Colour(int tile) => (byte)(16 * tile);

    /// <summary>
    /// The save: bank 0 in <see cref="Region"/>, with <see cref="Money"/> and one party member,
    /// actor 0 (catalog entry 0, combatant record 0, visible record 0 at the party position).
    /// Every other actor and order slot is free.
    /// </summary>
    public static SaveGame Save()
    {
        byte[] actors = Enumerable.Repeat((byte)0xFF, 320 * 32).ToArray();
        actors.AsSpan(0, 32).Clear();
        BinaryPrimitives.WriteUInt16LittleEndian(actors.AsSpan(9), PartyX);
        BinaryPrimitives.WriteUInt16LittleEndian(actors.AsSpan(11), PartyY);
        byte[] catalog = new byte[1572];
        catalog[0] = 2;
        byte[] visible = new byte[8];
        BinaryPrimitives.WriteUInt16LittleEndian(visible, PartyX);
        BinaryPrimitives.WriteUInt16LittleEndian(visible.AsSpan(2), PartyY);
        visible[5] = 0x08;
        byte[] money = new byte[4], region = new byte[2];
        BinaryPrimitives.WriteInt32LittleEndian(money, Money);
        BinaryPrimitives.WriteUInt16LittleEndian(region, Region);
        var blocks = new Dictionary<int, byte[]>
        {
            [SavedWorld.Actors] = actors,
            [SavedWorld.Orders] = Enumerable.Repeat((byte)0xFF, 912).ToArray(),
            [SavedObjects.Catalog] = catalog,
            [SavedObjects.Combatants] = new byte[2436],
            [SavedObjects.Characters] = new byte[1207],
            [SavedObjects.Items] = new byte[8400],
            [SaveBlocks.VisibleObjects] = visible,
            [SavedWorld.MapFlags] = new byte[3136],
            [SavedWorld.Region] = region,
            [38] = money,
        };
        foreach (var (number, bytes) in SavedScriptVariables.Write(new ScriptVariables()))
            blocks[number] = bytes;
        return new SaveGame(new Dictionary<int, SaveBank> { [0] = new SaveBank(0, blocks) }, null, [],
            [SaveGame.SaveType], 0, 1);
    }

    /// <summary>A 16×16 tile of one colour: one frame, each row a single span of 16 pixels
    /// (run byte 31 repeats the colour 16 times).</summary>
    public static byte[] TileImage(byte colour)
    {
        var image = new List<byte> { 0, 0, 0, 0, 1, 0, 10, 0, 0, 0, 16, 0, 16, 0 };
        for (byte row = 0; row < 16; row++)
            image.AddRange([row, 0x00, 0x80, 16, 2, 31, colour]);
        image.Add(0xFF);
        return [.. image];
    }

    /// <summary>A palette whose entry i is (i, i, i) / 4.</summary>
    public static byte[] PaletteBytes() => Enumerable.Range(0, Palette.Size).Select(i => (byte)(i / 3 / 4)).ToArray();

    /// <summary>GPLX 1: no fields, and the pools' record sizes (item 21, combatant 58, character 71).</summary>
    private static byte[] ObjectLayout()
    {
        byte[] layout = new byte[1269];
        foreach (var (kind, stride) in new[] { (1, 21), (2, 58), (4, 71) })
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(1089 + 2 * (kind - 1)), (short)stride);
        return layout;
    }

    /// <summary>Runs the program's start on this folder (its own settings file, no sound or music),
    /// with the output captured.</summary>
    public (int Code, string Output) Main(params string[] args)
    {
        var output = new StringWriter();
        var saved = Console.Out;
        Console.SetOut(output);
        try
        {
            return (DarkSun.Host.Sdl.EntryPoint.Main([.. args, "--game", Folder, "--settings",
                Path.Combine(Folder, "settings.json"), "--no-sound", "--no-music"]), output.ToString());
        }
        finally
        {
            Console.SetOut(saved);
        }
    }

    private void Write(string name, GffBuilder archive) =>
        File.WriteAllBytes(Path.Combine(Folder, name), archive.Build().ToBytes());

    public void Dispose() => Directory.Delete(Folder, true);
}
