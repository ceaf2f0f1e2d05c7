using System.Buffers.Binary;
using DarkSun.Content.Gff;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.World;
using DarkSun.Host.Sdl;
using DarkSun.Persistence;

namespace DarkSun.Tests.Host;

/// <summary>The new game after the launcher's Play, through the game shell as Main runs it, on the
/// test game folder with its shell windows (`--no-intro`, no sound).</summary>
[Collection("Console")]
public class GameShellTests
{
    /// <summary>Runs the shell on the test game, started in the test region, whose saves go to its "saves" folder; the title's
    /// and each attached game's hooks get the window the game is attached to.</summary>
    private static int Run(TestGame game, Action<TitleScreen, WorldWindow> title, Action<WorldWindow, int>? attached = null)
    {
        PlayTests.StartInTheTestRegion(game);
        game.AddMasterScript(NewGame.StartRegion);
        var saves = Environment.GetEnvironmentVariable("DSUN_SAVES");
        Environment.SetEnvironmentVariable("DSUN_SAVES", Path.Combine(game.Folder, "saves"));
        WorldWindow? window = null;
        var games = 0;
        GameShell.Attached = w =>
        {
            window = w;
            attached?.Invoke(w, games++);
        };
        GameShell.TitleOpened = t => title(t, window!);
        // A flow left waiting for input is closed after a minute, as a player closes the window.
        var done = new ManualResetEventSlim();
        new Thread(() =>
        {
            if (done.Wait(60000)) return;
            var quit = new SdlNative.SdlEvent { Type = SdlNative.EventQuit };
            SdlNative.SDL_PushEvent(ref quit);
        }) { IsBackground = true }.Start();
        try
        {
            var settings = new HostSettings { NoIntro = true, Sound = false, Music = false };
            settings.Activate();
            return GameShell.Run(game.Folder, settings);
        }
        finally
        {
            done.Set();
            GameShell.Attached = null;
            GameShell.TitleOpened = null;
            Environment.SetEnvironmentVariable("DSUN_SAVES", saves);
        }
    }

    /// <summary>The party: each of the four slots' object kind, the actor's position and its combatant record.</summary>
    private static string Party(WorldWindow window) => string.Join("; ", Enumerable.Range(0, 4).Select(actor =>
        $"{window.Session.World.Objects.Entry(actor).Item1} {window.Session.World.Actors.CachedPosition(actor)}"
        + (window.Session.World.Objects.Entry(actor).Item1 == ObjectKind.Combatant
            ? Convert.ToHexString(window.Session.World.CombatRecords.Combatant(actor)) : "")));

    private static void Press(TitleScreen title, int button) => title.Callback(GuiMessage.ControlPressed(button));

    /// <summary>Puts a press of the space bar in SDL's queue, for the next modal wait that pumps it.</summary>
    private static void PressSpaceLater()
    {
        var key = new SdlNative.SdlEvent { Type = SdlNative.EventKeyDown };
        key.Keyboard.Scancode = 44;
        key.Keyboard.Down = 1;
        Assert.True(SdlNative.SDL_PushEvent(ref key));
    }

    /// <summary>The title's Create: the character screens, creation for slot 0 (what the screens'
    /// empty portrait asks for) accepted with Done, then Esc closes the screens. Whether creation opened and closed.</summary>
    private static bool CreateMember(TitleScreen title, WorldWindow window)
    {
        Press(title, TitleScreen.CreateButton);
        window.Screens.Tick();
        window.Session.World.Screens.CreationRequested!(0, false);
        var opened = window.Screens.CreationActive;
        window.Screens.Click(TestGame.CreationDone.X + 4, TestGame.CreationDone.Y + 4, false);
        window.Screens.Tick();
        window.Screens.Key(27);
        return opened && !window.Screens.CreationActive;
    }

    /// <summary>The test game with the shell's, the screens' and creation's windows.</summary>
    private static TestGame Game()
    {
        var game = new TestGame();
        game.AddScreenWindows();
        game.AddShellWindows();
        game.AddCreationWindow();
        return game;
    }

    [Fact]
    public void CreateMakesACharacterThatJoinsThePartyAndIsSavedInCharsave()
    {
        using var game = Game();
        bool created = false, backAtTitle = false;
        string? member = null;
        short id = -1;

        var code = Run(game, (title, window) =>
        {
            created = CreateMember(title, window);
            backAtTitle = title.IsOpen;
            member = $"{window.Session.World.Objects.Entry(0).Item1}";
            id = BinaryPrimitives.ReadInt16LittleEndian(window.Session.World.CombatRecords.Combatant(0)[6..]);
            Press(title, TitleScreen.ExitButton);
        });

        Assert.Equal(0, code);
        Assert.True(created);
        Assert.True(backAtTitle);
        Assert.Equal(nameof(ObjectKind.Combatant), member);
        // The member's saved-character id names a CACT chunk, and its record is the CHAR chunk beside it.
        var saved = GffArchive.Parse(File.ReadAllBytes(Path.Combine(game.Folder, "saves", "CHARSAVE.GFF")));
        var chunk = saved.Chunks(GffTag.Parse("CACT")).Single(c => BinaryPrimitives.ReadInt16LittleEndian(saved.Read(c)) == id);
        Assert.NotEmpty(saved.ReadChunk(GffTag.Parse("CHAR"), chunk.Id));
    }

    [Fact]
    public void AGameSavedInPlayLoadsAgainWithItsPartyAndRegion()
    {
        using var game = Game();
        string? saved = null, loaded = null;
        int savedRegion = -1, loadedRegion = -2;
        (int X, int Y) slot = (TestGame.FirstSlot.X + 4, TestGame.SaveMenuTop + TestGame.FirstSlot.Y + 4),
            confirm = (TestGame.Confirm.X, TestGame.SaveMenuTop + TestGame.Confirm.Y);

        var code = Run(game, (title, window) =>
        {
            Assert.True(CreateMember(title, window));
            Press(title, TitleScreen.StartButton);
            window.Ticks(8);
            var menu = window.SaveMenu;
            Assert.True(menu.Open(window.Session, load: false), menu.Status);
            menu.Click(slot.X, slot.Y, false);
            foreach (var letter in "camp") menu.Key(letter);
            // The space bar takes down the "game saved" note.
            PressSpaceLater();
            menu.Click(confirm.X, confirm.Y, false);
            Assert.Equal("Game saved", menu.Status);
            (saved, savedRegion) = (Party(window), window.Session.World.Region);
            Assert.True(menu.Open(null, load: true), menu.Status);
            menu.Click(slot.X, slot.Y, false);
            menu.Click(confirm.X, confirm.Y, false);
        }, (window, games) =>
        {
            if (games == 0) return;
            (loaded, loadedRegion) = (Party(window), window.Session.World.Region);
            window.RequestEnd();
        });

        Assert.Equal(0, code);
        Assert.StartsWith(nameof(ObjectKind.Combatant), saved);
        Assert.Equal(saved, loaded);
        Assert.Equal(NewGame.StartRegion, savedRegion);
        Assert.Equal(savedRegion, loadedRegion);
        // The save carries the caption typed into the menu's edit box.
        var file = Directory.GetFiles(Path.Combine(game.Folder, "saves"), "SAVE??.SAV").Single();
        Assert.Equal("camp", SaveGame.Read(GffArchive.Parse(File.ReadAllBytes(file))).CaptionText);
    }

    [Fact]
    public void TheTitlesLoadOpensTheChosenSaveAndACancelGoesBackToTheTitle()
    {
        using var game = Game();
        // The test save, with the caption the menu lists it by, in the saves folder.
        var save = TestGame.Save();
        Directory.CreateDirectory(Path.Combine(game.Folder, "saves"));
        File.WriteAllBytes(Path.Combine(game.Folder, "saves", TestGame.SaveName), new SaveGame(save.Banks, "camp"u8.ToArray(),
            save.Others, save.TypeOrder, save.HeaderFlags, save.HeaderExtra).ToArchive().ToBytes());
        var backAtTitle = false;
        string? loaded = null;
        (int X, int Y) slot = (TestGame.FirstSlot.X + 4, TestGame.SaveMenuTop + TestGame.FirstSlot.Y + 4);

        var code = Run(game, (title, window) =>
        {
            Press(title, TitleScreen.LoadButton);
            window.SaveMenu.Click(TestGame.Cancel.X, TestGame.SaveMenuTop + TestGame.Cancel.Y, false);
            backAtTitle = title.IsOpen;
            Press(title, TitleScreen.LoadButton);
            window.SaveMenu.Click(slot.X, slot.Y, false);
            window.SaveMenu.Click(TestGame.Confirm.X, TestGame.SaveMenuTop + TestGame.Confirm.Y, false);
        }, (window, games) =>
        {
            if (games == 0) return;
            loaded = $"region {window.Session.World.Region}, {Party(window)}";
            window.RequestEnd();
        });

        Assert.Equal(0, code);
        Assert.True(backAtTitle);
        Assert.StartsWith($"region {TestGame.Region}, Combatant ({TestGame.PartyX}, {TestGame.PartyY})", loaded);
    }

    [Fact]
    public void GameOverReturnsToTheTitle()
    {
        using var game = Game();
        var titles = 0;
        var over = false;

        var code = Run(game, (title, window) =>
        {
            if (titles++ > 0)
            {
                // The title's window is open again, with its buttons.
                Assert.NotNull(title.Controls?.Find("BUTN", TitleScreen.StartButton));
                Press(title, TitleScreen.ExitButton);
                return;
            }
            Assert.True(CreateMember(title, window));
            Press(title, TitleScreen.StartButton);
            window.Ticks(8);
            // The player's click on the game-over window's OK button, waiting in the input.
            var input = window.Gui.Input;
            input.Move(159, 99);
            input.Button(SdlNative.ButtonLeft, true, 159, 99);
            input.Button(SdlNative.ButtonLeft, false, 159, 99);
            // The member falls, and the fight's end finds nobody standing.
            var world = window.Session.World;
            world.CombatRecords.Combatant(0)[28] = 5;
            world.Flow.End.ResetParty();
            over = world.GameOver;
        });

        Assert.Equal(0, code);
        Assert.True(over);
        Assert.Equal(2, titles);
    }
    [Fact]
    public void ANewGamesPartyEntersAnUnvisitedRegionAsItWas()
    {
        using var game = Game();
        game.AddRegion();
        game.AddMasterScript(TestGame.OtherRegion);
        var titles = 0;
        string before = "", after = "";
        var standing = -1;

        var code = Run(game, (title, window) =>
        {
            if (titles++ > 0)
            {
                Press(title, TitleScreen.ExitButton);
                return;
            }
            Assert.True(CreateMember(title, window));
            Press(title, TitleScreen.StartButton);
            window.Ticks(8);
            before = Party(window);
            Assert.True(window.Session.Enter(TestGame.OtherRegion, 20, 10));
            (after, standing) = (Party(window), window.Session.World.Resolver.Visible.Count);
            window.RequestEnd();
        });

        Assert.Equal(0, code);
        // The member alone stands in the new region, and the three empty slots stay empty: the
        // opening's party is not built again.
        Assert.Equal(1, standing);
        Assert.Equal(before[before.IndexOf(';')..], after[after.IndexOf(';')..]);
    }
}
