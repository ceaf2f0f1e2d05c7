/*
 * Declares the native calls behind the host's sound: SDL3 audio streams for sampled sounds and
 * winmm for MIDI music. OpenStream brings up SDL's audio subsystem, opens a stereo 16-bit stream
 * on the default playback device at SdlPcmOutput.DeviceRate and starts it, or returns a zero
 * handle with SDL's error text. Put and Queued are the stream's only feed and gauge: Put copies a
 * sample array into the stream, and Queued reports how many bytes still wait to play.
 */
using System.Runtime.InteropServices;

namespace DarkSun.Host.Sdl;

internal static class SdlSoundNative
{
    internal const uint InitAudio = 0x00000010;
    internal const int FormatS16 = 0x8010;
    internal const uint DefaultPlayback = 0xffffffff;

    [DllImport("SDL3", EntryPoint = "SDL_InitSubSystem", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool SDL_InitSubSystem(uint flags);

    /// <summary>
    /// The three fields follow the order of SDL's own audio spec (format, channels, frequency),
    /// since the struct is passed by reference to native code.
    /// </summary>
    internal struct AudioSpec
    {
        internal int Format;
        internal int Channels;
        internal int Frequency;
    }

    /// <summary>
    /// A zero callback makes SDL pull nothing itself: samples reach the stream only through
    /// SDL_PutAudioStreamData.
    /// </summary>
    [DllImport("SDL3", EntryPoint = "SDL_OpenAudioDeviceStream", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint SDL_OpenAudioDeviceStream(uint device, ref AudioSpec spec, nint callback, nint userdata);

    [DllImport("SDL3", EntryPoint = "SDL_ResumeAudioStreamDevice", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool SDL_ResumeAudioStreamDevice(nint stream);

    [DllImport("SDL3", EntryPoint = "SDL_PutAudioStreamData", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool SDL_PutAudioStreamData(nint stream, nint data, int length);

    [DllImport("SDL3", EntryPoint = "SDL_ClearAudioStream", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool SDL_ClearAudioStream(nint stream);

    /// <summary>
    /// SDL answers with a byte count, or a negative number on failure.
    /// </summary>
    [DllImport("SDL3", EntryPoint = "SDL_GetAudioStreamQueued", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SDL_GetAudioStreamQueued(nint stream);

    [DllImport("SDL3", EntryPoint = "SDL_DestroyAudioStream", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SDL_DestroyAudioStream(nint stream);

    internal static nint OpenStream(out string error)
    {
        // An empty error means the stream opened.
        error = "";

        if (!SDL_InitSubSystem(InitAudio))
        {
            error = Error();

            return nint.Zero;
        }

        AudioSpec spec = new()
        {
            Format = FormatS16,
            Channels = 2,
            Frequency = SdlPcmOutput.DeviceRate,
        };

        nint stream = SDL_OpenAudioDeviceStream(DefaultPlayback, ref spec, nint.Zero, nint.Zero);

        if (stream == nint.Zero)
        {
            error = Error();

            return nint.Zero;
        }

        // A stream opened this way starts paused in SDL3, so without this call queued samples
        // would never sound.
        SDL_ResumeAudioStreamDevice(stream);

        return stream;
    }

    internal static bool Put(nint stream, short[] samples)
    {
        // The pinned handle keeps the garbage collector from moving the array while SDL copies
        // from its address; finally frees the handle even when the call throws.
        GCHandle handle = GCHandle.Alloc(samples, GCHandleType.Pinned);

        try
        {
            // SDL takes a byte count, two per 16-bit sample: 1000 shorts (500 stereo frames) are
            // 2000 bytes.
            return SDL_PutAudioStreamData(stream, handle.AddrOfPinnedObject(), samples.Length * 2);
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// A negative error count is clamped to zero, so a failing stream reads as idle rather than as
    /// a huge unsigned queue.
    /// </summary>
    internal static uint Queued(nint stream) => (uint)Math.Max(0, SDL_GetAudioStreamQueued(stream));

    internal static string Error() => SdlNative.Error();

    // winmm: the Windows MIDI mapper, the machine's synthesizer.

    /// <summary>
    /// Opens the Windows MIDI mapper - the machine's default synthesizer - with no event
    /// callback.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "midiOutOpen")]
    internal static extern uint midiOutOpen(out nint handle, uint device, nint callback, nint instance, uint flags);

    /// <summary>
    /// Sends one channel event: status, then the two data bytes.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "midiOutShortMsg")]
    internal static extern uint midiOutShortMsg(nint handle, uint message);

    /// <summary>
    /// Silences the port: all notes off on every channel.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "midiOutReset")]
    internal static extern uint midiOutReset(nint handle);

    [DllImport("winmm.dll", EntryPoint = "midiOutClose")]
    internal static extern uint midiOutClose(nint handle);

    /// <summary>
    /// Counts the MIDI outputs the machine has - the mapper among them - for the startup report.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "midiOutGetNumDevs")]
    internal static extern uint midiOutGetNumDevs();

    /// <summary>
    /// Sequential Unicode layout matching the Windows MIDI caps structure; the name is a fixed
    /// 32-character field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MidiOutCaps
    {
        public ushort Manufacturer;
        public ushort Product;
        public uint DriverVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Name;

        public ushort Technology;
        public ushort Voices;
        public ushort Notes;
        public ushort ChannelMask;
        public uint Support;
    }

    [DllImport("winmm.dll", EntryPoint = "midiOutGetDevCapsW", CharSet = CharSet.Unicode)]
    internal static extern uint midiOutGetDevCapsW(nuint device, out MidiOutCaps caps, uint size);
}
