namespace DarkSun.Core.World;

/// <summary>
/// The state of the resident music driver: the device the sound set-up chose, the region's song,
/// the track-limits table and the queue the audio thread copies into the sequence's control table.
/// </summary>
public sealed class MusicDriver
{
    /// <summary>The device id; 113 means the driver refused, 104 a substitute device.</summary>
    public short DeviceDescriptor { get; set; }

    /// <summary>The sound mode the engine set (2..5).</summary>
    public short DeviceState { get; set; }

    /// <summary>The region's song slot.</summary>
    public byte RegionMusic { get; set; }

    /// <summary>The song a transition started; 255 is no music.</summary>
    public byte Transition { get; set; } = 255;

    public byte QueueMirror { get; set; }

    public byte QueueStarted { get; set; }

    /// <summary>The queued track; the host's audio thread copies it into the control table.</summary>
    public int QueuedTrack { get; set; }

    public int QueuePending { get; set; }

    /// <summary>Rows of three bytes per track; the flag byte is at row * 3 + 1.</summary>
    public byte[] TrackLimits { get; set; } = [];

    public void QueueTrack(int track) => QueuedTrack = track;

    /// <summary>Queues a combat track.</summary>
    public void SelectTrack(byte track) => QueueTrack(track);
}

/// <summary>The world's music: the user's on/off choice, the driver and the combat-track table.</summary>
public sealed class MusicState
{
    /// <summary>Whether music plays; nothing turns it off but the options.</summary>
    public bool Enabled { get; set; } = true;

    public MusicDriver Driver { get; } = new();

    public CombatMusicTable CombatTable { get; } = new();

    /// <summary>The last song asked for.</summary>
    public int Requested { get; private set; }

    /// <summary>Asks for a song; true when music is on, so it may be played.</summary>
    public bool Play(int song)
    {
        Requested = song;
        return Enabled;
    }

    /// <summary>Queues a track on the driver when music is on.</summary>
    public void Request(byte track)
    {
        if (Enabled) Driver.SelectTrack(track);
    }
}
