namespace DarkSun.Core.Audio;

/// <summary>
/// The host sound device: hardware channels, a timbre bank, a digital sample block, and sequence playback.
/// </summary>
public interface ISoundDevice {
    /// <summary>Reports no music in the package.</summary>
    public const int MissingMusic = -2;

    /// <summary>True when the patch is loaded in the bank.</summary>
    bool TimbreLoaded(int bank, int patch);

    /// <summary>Transfers a patch into the bank.</summary>
    void LoadTimbre(int bank, int patch);

    /// <summary>Sends an unlocked channel message.</summary>
    void SendChannelMessage(int status, int data1, int data2);

    /// <summary>Locks a channel; -1 when none is free.</summary>
    int LockChannel();

    /// <summary>Releases a channel.</summary>
    void ReleaseChannel(int channel);

    /// <summary>Sequence status.</summary>
    int SequenceStatus(int sequence);

    /// <summary>Starts a sequence.</summary>
    void StartSequence(int sequence);

    /// <summary>Stops a sequence.</summary>
    void StopSequence(int sequence);

    /// <summary>Releases a sequence.</summary>
    void ReleaseSequence(int sequence);

    /// <summary>Fades a sequence to a volume over a duration.</summary>
    void SetSequenceVolume(int sequence, int volume, int milliseconds);

    /// <summary>Prepares a track block and returns its sequence.</summary>
    int PrepareSequence(int index);

    /// <summary>Loads the music for a sound.</summary>
    int LoadMusic(int sound);

    /// <summary>Loads the default module.</summary>
    int LoadDefaultMusic();

    /// <summary>Resets the millisecond counter.</summary>
    void ResetCounter();

    /// <summary>Counter value.</summary>
    int Counter { get; }

    /// <summary>Sample-block status.</summary>
    int DigitalStatus();

    /// <summary>Stops the sample block.</summary>
    void StopDigital();

    /// <summary>Starts the formatted block.</summary>
    void StartDigital();

    /// <summary>Sets block amplitude.</summary>
    void SetDigitalVolume(int volume);

    /// <summary>Sets block pan.</summary>
    void SetDigitalPan(int pan);

    /// <summary>Formats the block for a mono sample.</summary>
    void FormatSample(int block);

    /// <summary>Registers a sample block.</summary>
    void RegisterSample(int block);

    /// <summary>Selects and loads a sound's digital segment.</summary>
    bool LoadSound(int sound);

    /// <summary>Sequence volume; -1 when the device has no volume query.</summary>
    public int SequenceVolume(int sequence) => -1;
}
