using DarkSun.Core.Audio.Fm;

namespace DarkSun.Tests.CoreFrontend;

public class FmSynthTests
{
    [Fact]
    public void TimbreBankFromTheFolderPlaysAnAudibleNote()
    {
        // One entry (patch 0, bank 0, voice at 12), the 0xFF terminator, then the 14-byte voice:
        // size, transpose, modulator (silenced), feedback, carrier (loud, sustained).
        byte[] bank =
        [
            0, 0, 12, 0, 0, 0,
            0, 0xFF, 0, 0, 0, 0,
            14, 0, 0, 0x01, 0x3F, 0xF0, 0x0F, 0x00, 0x00, 0x21, 0x00, 0xF0, 0x0F, 0x00,
        ];
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(folder, "stdpatch.ad"), bank);
        var timbres = FmTimbres.Open(folder);
        Assert.NotNull(timbres);

        var port = new FmMidiPort(timbres);
        port.Send(0xC0, 0, 0);
        port.Send(0x90, 69, 127);
        var frames = new short[2 * 4410];
        port.Render(frames, 44100);

        Assert.Equal(1, timbres.Count);
        Assert.Contains(frames, sample => Math.Abs((int)sample) > 100);
        Directory.Delete(folder, true);
    }
}
