/*
 * Declares the contracts a transition movie player works through: a fixed 320 by 200 screen, two
 * page numbers, a surface interface addressed by int handles, a line tracer, a movie host for
 * input, timers, resource reads, palettes, drawing and colour cycling, and a story-scene host.
 * Each surface call takes a handle that CreateSurface or CreateSubSurface returned.
 */
namespace DarkSun.Core.Cinematics;

public delegate int MovieHandler();

public static class Screen320
{
    /// <summary>
    /// LastColumn and LastRow are Width - 1 and Height - 1, the inclusive edges; change them
    /// together with the size.
    /// </summary>
    public const int Width = 320, Height = 200, LastColumn = 319, LastRow = 199;
}

public static class VideoPages { public const int Visible = 0, Hidden = 1; }

public interface ITransitionVideo
{
    int CreateSurface(ScreenRect area);
    /// <summary>
    /// The parent argument is a handle returned by CreateSurface or by an earlier CreateSubSurface.
    /// </summary>
    int CreateSubSurface(int parent, ScreenRect area);
    /// <summary>
    /// The edge setters take short, so a coordinate outside -32768 to 32767 cannot be passed.
    /// </summary>
    void SetSurfaceLeft(int surface, short value);
    void SetSurfaceRight(int surface, short value);
    void SetSurfaceTop(int surface, short value);
    void SetSurfaceBottom(int surface, short value);
    void CopySurface(int source, int destination);
    void ReleaseSurface(int surface);
    int GetPixel(int surface, int x, int y);
    void PutPixel(int surface, int x, int y, int colour);
}

public interface ILineTracer
{
    /// <summary>
    /// The result is nullable and holds short points, and capacityBytes limits the buffer in bytes
    /// rather than in points.
    /// </summary>
    IReadOnlyList<(short X, short Y)>? Trace(int x1, int y1, int x2, int y2, int capacityBytes);
}

public interface IMovieHost
{
    bool InstallInputQueue(); int NextInputEvent();
    /// <summary>
    /// The ushort from RegisterTimer is the handle for every later timer call, through StopTimer
    /// and ReleaseTimer.
    /// </summary>
    ushort RegisterTimer(); void SetTimerFrequency(ushort handle, int hertz);
    /// <summary>
    /// ReadStream has no length argument, so the span's length sets how many bytes are asked for
    /// from offset start.
    /// </summary>
    void StartTimer(ushort handle); bool ReadStream(uint resource, uint start, Span<byte> destination);
    /// <summary>
    /// ReadPalette may return null; WritePalette writes count entries starting at index first.
    /// </summary>
    byte[]? ReadPalette(int id); void WritePalette(byte[] colours, int first, int count);
    void DrawBitmap(int surface, int x, int y, int flags, byte[] bitmap, int frame);
    void PumpColorCycle(); void FlipPages(); void RemoveInputQueue();
    void StopTimer(ushort handle); void ReleaseTimer(ushort handle);
    byte[]? ReadScript(uint resource); byte[]? ReadStill(int id);
    (byte Red, byte Green, byte Blue) ReadPaletteEntry(int index);
    void WritePaletteEntry(int index, byte red, byte green, byte blue);
    /// <summary>
    /// The slot given here is the one later passed to EnableColorCycle and DisableColorCycle.
    /// </summary>
    void StartColorCycle(int slot, int first, int count, int rate);
    void EnableColorCycle(int slot); void DisableColorCycle(int slot); void StopColorCycles();
    void FadeSequence(int milliseconds, int mode); void AwaitTimer(); void FillSurface(int surface, int colour);
}

public interface IStoryScenesHost
{
    bool Enabled { get; }
    bool EnterMode(int mode); void LeaveMode(int again);
    bool OpenSceneFile(); void CloseSceneFile(); bool PlayScene(int scene);
    void EndPlayer(); void ClearPages(); void FadeToBlack(); void PrepareDisplay();
    void HoldScene(); bool LoadStill(int id); void ShowStill();
    void Wait(int ticks); void ResumeScene();
}
