/*
 * Wraps the Mt32emu library as an IMt32Synth. TryOpen builds a context, loads the control ROM and
 * then the PCM ROM, sets the output rate and opens the synth. On an emulator, I/O or
 * native-loading failure it disposes whatever was built and returns null with the reason. Once
 * opened, short MIDI messages, system exclusive messages and rendering are handed straight to that
 * single context, which the instance owns and releases in Dispose. The device's callbacks go to a
 * handler that ignores them all.
 */
using System;
using System.IO;
using Mt32emu;
using EmuException = Mt32emu.Mt32EmuException;

namespace DarkSun.Host.Sdl;

/// <summary>Mt32emu's emulation of the Roland MT-32 and CM-32L, driven by a pair of control and PCM ROM
/// images.</summary>
internal sealed class Mt32Emulation : IMt32Synth
{
    /// <summary>
    /// Created by TryOpen and released only by Dispose; every playing and rendering call goes
    /// through it.
    /// </summary>
    private readonly Mt32Context context;

    private Mt32Emulation(Mt32Context context, string description)
    {
        this.context = context;
        Description = description;
    }

    public string Description { get; }

    /// <summary>Opens the emulation at the given sample rate. On failure it returns null, with the reason
    /// in <paramref name="message"/>.</summary>
    public static Mt32Emulation TryOpen(Mt32RomFiles roms, int sampleRate, out string message)
    {
        Mt32Context? context = null;
        try
        {
            context = new Mt32Context(new QuietReports());
            context.AddRom(roms.Control);
            context.AddRom(roms.Pcm);
            // The rate is set while the context is still unopened, before OpenSynth starts the
            // synth with the ROMs and settings given so far.
            context.SetSampleRate(sampleRate);
            context.OpenSynth();

            Mt32RomInfo info = context.GetRomInfo();
            // The ROM descriptions plus the control ROM's folder serve both as the success message
            // and as Description.
            message = $"{info.ControlRomDescription} / {info.PcmRomDescription} ({Path.GetDirectoryName(roms.Control)})";
            return new Mt32Emulation(context, message);
        }
        catch (Exception error) when (error is EmuException or IOException or DllNotFoundException or
                                              BadImageFormatException or EntryPointNotFoundException)
        {
            // Null when the Mt32Context constructor itself threw; otherwise the partly set up
            // context is disposed. Exceptions outside the filter propagate without this cleanup.
            context?.Dispose();
            message = "the MT-32 emulation could not start: " + error.Message;
            return null;
        }
    }

    public void PlayShort(uint message) => context.PlayMessage(message);

    public void PlaySystemExclusive(ReadOnlySpan<byte> message) => context.PlaySysex(message);

    public void Render(Span<short> interleavedStereo) => context.Render(interleavedStereo);

    public void Dispose() => context.Dispose();

    /// <summary>The device's reports are not addressed to anyone.</summary>
    private sealed class QuietReports : IMt32ReportHandler
    {
        public void PrintDebug(string message)
        {
        }

        public void OnErrorControlROM()
        {
        }

        public void OnErrorPCMROM()
        {
        }

        public void ShowLCDMessage(string message)
        {
        }

        public void OnMIDIMessagePlayed()
        {
        }

        public bool OnMIDIQueueOverflow() => false;

        public void OnMIDISystemRealtime(byte data)
        {
        }

        public void OnDeviceReset()
        {
        }

        public void OnDeviceReconfig()
        {
        }

        public void OnNewReverbMode(byte mode)
        {
        }

        public void OnNewReverbTime(byte time)
        {
        }

        public void OnNewReverbLevel(byte level)
        {
        }

        public void OnPolyStateChanged(byte partNumber)
        {
        }

        public void OnProgramChanged(byte partNumber, string soundGroupName, string patchName)
        {
        }
    }
}
