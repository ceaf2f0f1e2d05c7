using DarkSun.Core.Cinematics;

namespace DarkSun.Tests.CoreFrontend;

public class MovieTests
{
    private sealed class Host(byte[] script) : IMovieHost
    {
        public byte[]? Written;
        public bool InstallInputQueue() => true;
        public int NextInputEvent() => 0;
        public ushort RegisterTimer() => 1;
        public void SetTimerFrequency(ushort handle, int hertz) { }
        public void StartTimer(ushort handle) { }
        public bool ReadStream(uint resource, uint start, Span<byte> destination) => false;
        public byte[]? ReadPalette(int id) => null;
        public void WritePalette(byte[] colours, int first, int count) => Written = colours[..(3 * count)];
        public void DrawBitmap(int surface, int x, int y, int flags, byte[] bitmap, int frame) { }
        public void PumpColorCycle() { }
        public void FlipPages() { }
        public void RemoveInputQueue() { }
        public void StopTimer(ushort handle) { }
        public void ReleaseTimer(ushort handle) { }
        public byte[]? ReadScript(uint resource) => resource == 7 ? script : null;
        public byte[]? ReadStill(int id) => null;
        public (byte Red, byte Green, byte Blue) ReadPaletteEntry(int index) => default;
        public void WritePaletteEntry(int index, byte red, byte green, byte blue) { }
        public void StartColorCycle(int slot, int first, int count, int rate) { }
        public void EnableColorCycle(int slot) { }
        public void DisableColorCycle(int slot) { }
        public void StopColorCycles() { }
        public void FadeSequence(int milliseconds, int mode) { }
        public void AwaitTimer() { }
        public void FillSurface(int surface, int colour) { }
    }

    [Fact]
    public void StagedColourStepIsCommittedToThePalette()
    {
        // Words, little-endian: operation 20 (six bytes) stages slot 5 as 10 20 30, operation 21
        // (two bytes) writes the staged palette, and word 0 ends the script.
        byte[] script = [0x06, 0x14, 0x10, 0x05, 0x30, 0x20, 0x02, 0x15, 0x00, 0x00];
        var host = new Host(script);
        var movie = new Movie(new MovieState(), host);
        MovieOperations.Install(movie, new Transition(new TransitionState(), null!, null!, movie),
            new MovieTransition(movie, null!, host), new MovieScene(movie, null!, host));

        Assert.Equal(1, movie.Run(7));
        Assert.NotNull(host.Written);
        Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, host.Written[15..18]);
    }
}
