// STAND-IN, not the real thing: a plain stand-in for the Mt32emu library (the MT-32 emulation, libmt32emu),
// which no package registry here serves. It has only the members the host's Mt32Emulation calls. It takes
// the user's two ROM files and refuses when one is missing (so the music falls back to FM), accepts
// messages and renders silence.
namespace Mt32emu;

/// <summary>Thrown where the library returns a negative code.</summary>
public sealed class Mt32EmuException(string message) : Exception(message);

/// <summary>The device's reports, in the order of the library's report handler.</summary>
public interface IMt32ReportHandler
{
    void PrintDebug(string message);
    void OnErrorControlROM();
    void OnErrorPCMROM();
    void ShowLCDMessage(string message);
    void OnMIDIMessagePlayed();
    bool OnMIDIQueueOverflow();
    void OnMIDISystemRealtime(byte data);
    void OnDeviceReset();
    void OnDeviceReconfig();
    void OnNewReverbMode(byte mode);
    void OnNewReverbTime(byte time);
    void OnNewReverbLevel(byte level);
    void OnPolyStateChanged(byte partNumber);
    void OnProgramChanged(byte partNumber, string soundGroupName, string patchName);
}

/// <summary>Which ROM images the synth was opened with.</summary>
public sealed record Mt32RomInfo(string ControlRomDescription, string PcmRomDescription);

/// <summary>One synth: ROMs added, then opened; messages in, 16-bit stereo out.</summary>
public sealed class Mt32Context(IMt32ReportHandler reports) : IDisposable
{
    private string? control, pcm;
    private bool open;

    /// <summary>The first file added is the control ROM, the second the PCM ROM; a missing file refuses.</summary>
    public void AddRom(string path)
    {
        if (!File.Exists(path))
        {
            if (control is null) reports.OnErrorControlROM(); else reports.OnErrorPCMROM();
            throw new Mt32EmuException("ROM file not found: " + path);
        }
        if (control is null) control = path; else pcm = path;
    }

    public void SetSampleRate(int rate) { }

    public void OpenSynth()
    {
        if (control is null || pcm is null) throw new Mt32EmuException("both the control and the PCM ROM are needed");
        open = true;
        reports.OnDeviceReset();
    }

    public Mt32RomInfo GetRomInfo() => new(Path.GetFileName(control) ?? "", Path.GetFileName(pcm) ?? "");

    public void PlayMessage(uint message)
    {
        if (open) reports.OnMIDIMessagePlayed();
    }

    public void PlaySysex(ReadOnlySpan<byte> message) { }

    /// <summary>The stand-in has no synthesis: it renders silence.</summary>
    public void Render(Span<short> interleaved) => interleaved.Clear();

    public void Dispose() => open = false;
}
