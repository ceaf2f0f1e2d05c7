using System.Runtime.InteropServices;

namespace DarkSun.Host.Sdl;

/// <summary>The system timer at 1 ms while a window runs, so short sleeps keep the 96 Hz pace. Only Windows
/// needs asking (winmm's timeBeginPeriod); elsewhere it is a no-op.</summary>
internal sealed class HighResolutionTimer : IDisposable
{
    private bool _held;

    private HighResolutionTimer(bool held) => _held = held;

    public static IDisposable Begin() =>
        new HighResolutionTimer(OperatingSystem.IsWindows() && timeBeginPeriod(1) == 0);

    public void Dispose()
    {
        if (_held) timeEndPeriod(1);
        _held = false;
    }

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint period);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint period);
}
