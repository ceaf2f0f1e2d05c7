/*
 * Tests the host's music on SDL's dummy audio driver. FM synthesis from a generated timbre bank
 * must render audible PCM through the synth output. An MT-32 request with no ROMs must fall back
 * to FM with a note. The play verb with --audible must report the sound it played.
 */
using DarkSun.Core.Audio;
using DarkSun.Core.Audio.Fm;
using DarkSun.Host.Sdl;

namespace DarkSun.Tests.Host;

/// <summary>The music through the host's synth output, on SDL's dummy audio driver.</summary>
[Collection("Console")]
public class SoundTests
{
    /// <summary>A game folder with STDPATCH.AD: timbre 0 a loud sustained carrier.</summary>
    private static string FolderWithTimbres()
    {
        // Each call gets a fresh temporary folder, so tests never share a timbre file.
        string folder = Directory.CreateTempSubdirectory("dsun-sound").FullName;
        File.WriteAllBytes(Path.Combine(folder, "STDPATCH.AD"),
        [
            0, 0, 12, 0, 0, 0,
            0, 0xFF, 0, 0, 0, 0,
            14, 0, 0, 0x01, 0x3F, 0xF0, 0x0F, 0x00, 0x00, 0x21, 0x00, 0xF0, 0x0F, 0x00,
        ]);
        return folder;
    }

    [Fact]
    public void FmMusicRendersAudiblePcmThroughTheSynthOutput()
    {
        var fm = new FmMidiPort(FmTimbres.Open(FolderWithTimbres())!);
        // FORM XMID holding EVNT: program 0, then A4 held 120 ticks, then the end of the track.
        byte[] events = [0xC0, 0, 0x90, 69, 127, 0x78, 0x10, 0xFF, 0x2F, 0x00];
        // The IFF length is written as four big-endian bytes with only the last one set, so it
        // must stay under 256. Here it is 12 + 10 = 22: "XMID" (4 bytes) plus the EVNT header (8
        // bytes) plus the events.
        byte[] file = [.. "FORM"u8, 0, 0, 0, (byte)(12 + events.Length), .. "XMID"u8,
                       .. "EVNT"u8, 0, 0, 0, (byte)events.Length, .. events];
        var player = new XmidiPlayer(Xmidi.Parse(file).Single(), fm);
        // The player starts and advances before any audio is pulled, so the program change and
        // note-on reach the FM port before the first block renders.
        player.Start();
        player.Advance(8);
        int loudest = 0;

        using var output = SynthAudioOutput.Open(block =>
        {
            fm.Render(block, SdlPcmOutput.DeviceRate);
            // The sample is widened to int before Math.Abs, because Math.Abs(short.MinValue)
            // throws.
            foreach (short sample in block) loudest = Math.Max(loudest, Math.Abs((int)sample));
        }, out string reason);
        // When the device cannot open, output is null and reason becomes the assert message.
        Assert.True(output is not null, reason);
        // Pump drives the callback. Queued shows that samples reached the device, and loudest
        // shows they were not silence.
        output.Pump();

        Assert.True(output.Queued > 0);
        Assert.True(loudest > 100);
    }

    [Fact]
    public void Mt32WithoutRomsEndsOnFm()
    {
        string folder = FolderWithTimbres();
        // The ROM folder is a new, empty temporary directory, so the MT-32 cannot start.
        var settings = HostSettings.Resolve(["--music-device", "mt32", "--mt32-roms", Directory.CreateTempSubdirectory().FullName,
            "--settings", Path.Combine(folder, "settings.json")]).Effective;

        var outputs = SdlSoundOutputs.Open(folder, effects: false, music: settings.Music, settings.MusicDevice, settings.Mt32Roms);
        using var synth = outputs.SynthOutput;

        // The setting still asks for the MT-32, while the opened outputs report FM in its place.
        Assert.Equal(MusicDevice.Mt32, settings.MusicDevice);
        Assert.False(outputs.Mt32);
        Assert.True(outputs.Fm);
        Assert.IsType<FmMidiPort>(outputs.Midi);
        Assert.Contains(outputs.Notes, note => note.StartsWith("No MT-32"));
    }

    [Fact]
    public void AudiblePlaySnapshotPlaysTheSound()
    {
        using var game = new TestGame();
        var output = new StringWriter();
        var saved = Console.Out;
        // Console output is captured and restored in finally, so later tests still write to the
        // real console.
        Console.SetOut(output);
        int code;
        try
        {
            code = EntryPoint.Main(["play", game.SavePath, "--snapshot", Path.Combine(game.Folder, "shot.png"), "--audible",
                "--sound", "1", "--game", game.Folder, "--settings", Path.Combine(game.Folder, "settings.json")]);
        }
        finally { Console.SetOut(saved); }

        Assert.Equal(0, code);
        Assert.Contains("sound 1: ", output.ToString());
    }
}
