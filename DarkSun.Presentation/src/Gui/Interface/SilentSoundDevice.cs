using DarkSun.Core.Audio;

namespace DarkSun.Presentation.Gui.Interface;

/// <summary>
/// Installed by default under headless run and test hosts that do not configure
/// one — every query reports the device's "absent" state, and every write is a
/// no-op. No frontend output appears here.
/// </summary>
public sealed class SilentSoundDevice : ISoundDevice
{
    /// <summary>
    /// Queries answer false or 0, the device's absent state.
    /// </summary>
    public bool TimbreLoaded(int bank, int patch) => false;
    public void LoadTimbre(int bank, int patch) { }
    public void SendChannelMessage(int status, int data1, int data2) { }
    /// <summary>
    /// Every lock returns channel 0; releasing it does nothing.
    /// </summary>
    public int LockChannel() => 0;
    public void ReleaseChannel(int channel) { }
    public int SequenceStatus(int sequence) => 0;
    public void StartSequence(int sequence) { }
    public void StopSequence(int sequence) { }
    public void ReleaseSequence(int sequence) { }
    public void SetSequenceVolume(int sequence, int volume, int milliseconds) { }
    /// <summary>
    /// Prepare and both music loaders answer -1, so no sequence or music is ever produced.
    /// </summary>
    public int PrepareSequence(int index) => -1;
    public int LoadMusic(int sound) => -1;
    public int LoadDefaultMusic() => -1;
    public void ResetCounter() { }
    public int Counter => 0;
    public int DigitalStatus() => 0;
    public void StopDigital() { }
    public void StartDigital() { }
    public void SetDigitalVolume(int volume) { }
    public void SetDigitalPan(int pan) { }
    public void FormatSample(int block) { }
    public void RegisterSample(int block) { }
    /// <summary>
    /// LoadSound reports false, so no sample ever becomes available.
    /// </summary>
    public bool LoadSound(int sound) => false;
}
