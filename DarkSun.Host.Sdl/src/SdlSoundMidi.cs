using System.Runtime.InteropServices;
using DarkSun.Core.Audio;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The Windows MIDI mapper: music through the machine's own synthesizer. One message a call -
/// the sequencer already spaces its events in time.
/// </summary>
internal sealed class WinMidiPort : IMidiPort, IDisposable
{
    /// <summary>
    /// The device id of the MIDI mapper.
    /// </summary>
    private const uint MidiMapper = 0xffffffff;
    private readonly object _lock = new();
    private nint _handle;
    private bool _errorLogged;

    private WinMidiPort(nint handle)
    {
        _handle = handle;
    }

    public static WinMidiPort? Open()
    {
        // winmm exists only on Windows. Elsewhere the music has no port and the caller falls back.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            uint result = SdlSoundNative.midiOutOpen(out nint handle, MidiMapper, nint.Zero, nint.Zero, 0);

            if (result != 0)
            {
                Console.Error.WriteLine($"Music: Windows refused the MIDI synthesizer (midiOutOpen error {result}; {Devices()})");

                return null;
            }

            return new WinMidiPort(handle);
        }
        catch (DllNotFoundException)
        {
            // The MIDI mapper ships with Windows; Wine and other translation layers may not
            // bring one, and the game plays without its music then.
            return null;
        }
    }

    /// <summary>
    /// The machine's MIDI outputs, for the startup report.
    /// </summary>
    public static string Devices()
    {
        try
        {
            uint count = SdlSoundNative.midiOutGetNumDevs();
            List<string> names = [];

            // At most eight names are listed, while the count covers every device.
            for (uint device = 0; device < count && device < 8; device++)
            {
                // The size tells Windows which structure it fills. A device that fails is left
                // out.
                if (SdlSoundNative.midiOutGetDevCapsW(device, out SdlSoundNative.MidiOutCaps caps, (uint)Marshal.SizeOf<SdlSoundNative.MidiOutCaps>()) == 0)
                {
                    names.Add(caps.Name);
                }
            }

            return $"{count} MIDI output(s): {string.Join(", ", names)}";
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return "no MIDI outputs";
        }
    }

    public void Send(int status, int data1, int data2)
    {
        // The lock keeps Dispose from closing the handle during a send. A zero handle turns Send
        // into a no-op.
        lock (_lock)
        {
            if (_handle != nint.Zero)
            {
                // For example, status 0x90, note 60 and velocity 100 pack to 0x643C90.
                uint result = SdlSoundNative.midiOutShortMsg(_handle, (uint)((status & 255) | ((data1 & 127) << 8) | ((data2 & 127) << 16)));

                // A synthesizer refusing every message plays in silence; one line in the log
                // says why.
                if (result != 0 && !_errorLogged)
                {
                    _errorLogged = true;
                    Console.Error.WriteLine($"Music: Windows refused a MIDI message (midiOutShortMsg error {result}); the music may be silent");
                }
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_handle != nint.Zero)
            {
                // Reset before close, so no note is left hanging on the synthesizer.
                SdlSoundNative.midiOutReset(_handle);
                SdlSoundNative.midiOutClose(_handle);
                _handle = nint.Zero;
            }
        }
    }
}

/// <summary>
/// The machine's synthesizers with the speakers off: the music runs through the same sequencers
/// in silence.
/// </summary>
internal sealed class SilentMidiPort : IMidiPort
{
    public void Send(int status, int data1, int data2) { }
}
