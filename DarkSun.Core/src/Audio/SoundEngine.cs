/*
 * Drives sound playback against an ISoundDevice and a MusicDriver. Play and Start choose a path
 * from the slot's Kind in the SoundTable: kinds 4 and 6 go to the channel synthesiser, kind 5 to
 * the digital path, and kind 7 prepares and starts a pending sequence. StartMusic,
 * BeginMusicTransition, PlayMusic and FadeMusic run the music sequencer, and Pump retires the
 * playing and pending sequences. The engine's properties hold the shared state: the cached digital
 * levels, the channel counts, and the active and pending sequences with their handles, where
 * NoSequence means empty. Many entries stop early when Music.DeviceDescriptor is 113 or
 * Music.DeviceState is 5.
 */
using DarkSun.Core.World;

namespace DarkSun.Core.Audio;

// The playback engine: the queue and its counters, the digital path, the
// channel-synthesiser path, and the sequencer.

public sealed class SoundEngine
{
    /// <summary>
    /// Sentinel arguments. A volume or pan equal to one of these takes the descriptor's own level
    /// instead of an explicit 0..16 level. The tests compare only the low 16 bits of the argument.
    /// </summary>
    public const int DefaultVolume = 6000, DefaultPan = 6001;
    public const short NoSequence = -1;
    /// <summary>
    /// DigitalPlaying is compared both with Device.DigitalStatus() and with Music.DeviceState.
    /// Digital volumes are clamped to 15..127. A Block equal to WholeSample makes a freshly loaded
    /// sample get registered.
    /// </summary>
    private const int DigitalPlaying = 2, MinimumDigitalVolume = 0x0F, MaximumDigitalVolume = 0x7F,
        WholeSample = 0xFFFF;
    /// <summary>
    /// AllEffects is the StopEffects slot that stands for every effect slot.
    /// </summary>
    public const int SequencePlaying = 1, AllEffects = -1;
    private const int ControlChange = 0xB0, NoteOn = 0x90, ProgramChange = 0xC0, PitchBend = 0xE0,
        VolumeController = 7, PanController = 10, BankController = 114;
    /// <summary>
    /// Explicit levels are capped at LevelLimit and scaled by (n &lt;&lt; 3) - 1, so 16 gives 127.
    /// Synthesiser volumes below MinimumVolume (48) are raised to it.
    /// </summary>
    private const int PitchBendCenter = 0x40, MinimumVolume = 0x30, LevelLimit = 16;
    private const int HighestMusicVolume = 100, HighestRolandMusicVolume = 90;
    /// <summary>
    /// Both values are bit masks. HandledByCallback is tested against Info.Flags and also against a
    /// music row's flag byte.
    /// </summary>
    private const byte StartsWithTrack = 4, HandledByCallback = 0x02;
    /// <summary>
    /// FadeOutMode and FadeInMode are the mode values FadeMusic tells apart. FirstTrack is the
    /// track BeginMusicTransition queues when the driver has started.
    /// </summary>
    private const int FirstTrack = 1, FadeOutMode = 0x33, FadeInMode = 0x32;
    public const int SubstituteDevice = 104;               // RCI_OGG
    /// <summary>
    /// A sequence status of SequenceFree or SequenceDone both count as not playing.
    /// </summary>
    private const int SequenceFree = 0, SequenceDone = 2, NoDevice = 0;
    public const int RolandDeviceType = 3;
    /// <summary>
    /// Bit 0 of Info.Flags. Kind-5 samples play only when it is set.
    /// </summary>
    private const ushort DigitalCapable = 1;

    public SoundEngine(SoundTable table, ISoundDevice device, MusicDriver music)
    {
        Table = table; Device = device; Music = music;
        Info = new SoundDeviceInfo();
        // Both sequences start as NoSequence, so Pump and FadeMusic find nothing live until music
        // starts. ActiveHandle keeps its default of 0.
        ActiveSequence = PendingSequence = PendingHandle = NoSequence;
        Effects = new EffectSlotTable();
        Substitutes = [];
    }

    public SoundTable Table { get; }
    public ISoundDevice Device { get; }
    public MusicDriver Music { get; }
    public SoundDeviceInfo Info { get; }
    /// <summary>
    /// Counts the channels held by kind-4 voices. StartVoice increments it and StopSlot decrements
    /// it, and MakeRoom compares it with Info.VoiceLimit.
    /// </summary>
    public short ActiveSounds { get; set; }                       // SND_ACTIVE
    public byte SequenceFlag { get; set; }                        // SND_SEQUENCE
    public byte MusicVolume { get; set; }
    /// <summary>
    /// CurrentSound is the sound being started and LoadedSound the one whose data the device last
    /// loaded. Device.LoadSound is skipped while the two are equal.
    /// </summary>
    public byte CurrentSound { get; set; }                        // SND_CURRENT_SOUND
    public byte LoadedSound { get; set; }                         // SND_CURRENT_LOADED
    public byte CurrentPriority { get; set; }                     // SND_PRIORITY
    /// <summary>
    /// The last volume and pan sent to the digital device, kept so unchanged values are not sent
    /// again.
    /// </summary>
    public byte CachedVolume { get; set; }                        // SND_SAVED_VOLUME
    public byte CachedPan { get; set; }                           // SND_PAN
    public short MasterVolume { get; set; }                       // SND_MASTER_VOLUME
    public short ActiveSequence { get; set; }                     // SND_ACTIVE_SEQ
    public short PendingSequence { get; set; }                    // SND_TO_PLAY_SEQ
    public short ActiveHandle { get; set; }
    public short PendingHandle { get; set; }
    /// <summary>
    /// FreeSequenceBuffer drops SequenceBuffer only while SequenceBufferOwned is true.
    /// </summary>
    public byte[]? SequenceBuffer { get; set; }                   // SND_SEQ_MEM, seq.c:85
    public bool SequenceBufferOwned { get; set; }                 // seq.c:146
    public Action? ServiceCallback { get; set; }                  // SND_TIMER_MUSIC_CALLBACK
    // The digital path, Digital.c.
    public void PlayDigital(int sound, int volume, int pan)
    {
        // Only the low byte of the id picks the slot. Ids 182 to 255 lie past the table's 182
        // slots, and the indexer throws.
        SoundDescriptor descriptor = Table[(byte)sound].Descriptor;
        short v;
        // A default volume uses the sample's own volume plus MasterVolume. For example,
        // SampleVolume 40 with MasterVolume 60 gives 100.
        if ((short)volume == DefaultVolume)
            v = (short)(descriptor.SampleVolume + MasterVolume);          // Digital.c:34
        else
        {
            // For explicit volume 10: min(10, 16) = 10, shifted to 80, minus 1 gives 79. Volume 1
            // gives 7, which the next line raises to 15.
            ushort scaled = (ushort)((Math.Min((short)volume, (short)LevelLimit) << 3) - 1);  // Digital.c:38
            if (scaled < MinimumDigitalVolume) scaled = MinimumDigitalVolume; // Digital.c:39
            v = (short)(scaled + MasterVolume);
        }
        // The sum is clamped to 15..127, so 79 plus a MasterVolume of 60 (139) is sent as 127. The
        // clamp also keeps the later byte cast lossless.
        if (v < MinimumDigitalVolume) v = MinimumDigitalVolume;          // Digital.c:46
        if (v > MaximumDigitalVolume) v = MaximumDigitalVolume;          // Digital.c:47
        if (CachedVolume != v)                                           // Digital.c:51
        {
            Device.SetDigitalVolume(v);                                  // Digital.c:54
            CachedVolume = (byte)v;                                      // Digital.c:55
        }
        // Only the default-pan branch updates CachedPan. The explicit branch below sends its level
        // every time and leaves CachedPan as it was.
        if ((ushort)pan == DefaultPan)                                   // Digital.c:59
        {
            if (descriptor.SamplePan != CachedPan)                       // Digital.c:61
            {
                Device.SetDigitalPan(descriptor.SamplePan);              // Digital.c:64
                CachedPan = descriptor.SamplePan;                        // Digital.c:65
            }
        }
        else
        {
            ushort level = Math.Min((ushort)pan, (ushort)LevelLimit);    // Digital.c:72
            // Explicit pans map into -128..0: pan 16 gives 127 - 1 - 127... that is, 127 - 127 =
            // 0, and pan 8 gives 63 - 127 = -64.
            Device.SetDigitalPan((short)((level << 3) - 1 - MaximumDigitalVolume));  // Digital.c:73
        }
        // The sample's block is formatted before the start, so the device plays the block just
        // selected.
        Device.FormatSample(descriptor.Block);                           // Digital.c:77
        Device.StartDigital();                                           // Digital.c:78
    }

    // The music path, Music.c:78.
    public void PlayTrack(int track, int volume)
    {
        // No track starts while the descriptor is 113 or the device state is 2 or 5.
        if (Music.DeviceDescriptor == 113 ||                             // Music.c:79
            Music.DeviceState is DigitalPlaying or 5) return;            // Music.c:80..81
        // Only the low byte of the volume counts, and it is capped at 127.
        byte level = (byte)volume > MaximumDigitalVolume ? (byte)MaximumDigitalVolume : (byte)volume;  // Music.c:86
        SoundDescriptor descriptor = Table[(byte)track].Descriptor;      // Music.c:88
        CurrentSound = (byte)track;                                      // Music.c:90
        // A playing sample is stopped before the new one is loaded.
        if (Device.DigitalStatus() == DigitalPlaying) Device.StopDigital();        // Music.c:91
        // If the load fails, the method returns with CurrentSound already set to the track while
        // LoadedSound keeps the previous sound.
        if (CurrentSound != LoadedSound && !Device.LoadSound((byte)track)) return;  // Music.c:93..94
        if (CurrentSound != LoadedSound && descriptor.Block == WholeSample)
            Device.RegisterSample(descriptor.Block);                     // Music.c:97
        // In sequence mode 1, when a sequence is live and SequenceFlag is 0, the sample starts at
        // the volume already set. In modes 0 and 1 otherwise, the volume is set first. In any
        // other mode nothing starts, but MasterVolume is still updated.
        if (Info.SequenceMode == 1 &&
            Device.SequenceStatus(ActiveSequence) == SequencePlaying && SequenceFlag == 0)
            StartPrepared(descriptor);                  // Music.c:102, a live sequence, nothing changing
        else if (Info.SequenceMode is 0 or 1)                            // Music.c:104
        {
            Device.SetDigitalVolume(level);                              // Music.c:107
            StartPrepared(descriptor);                                   // Music.c:108
        }
        // Storing level minus SampleVolume makes a later default-volume PlayDigital of the same
        // sample reproduce this level. For example, level 100 with SampleVolume 40 stores 60, and
        // 40 + 60 gives back 100.
        MasterVolume = (short)(level - descriptor.SampleVolume);         // Music.c:113
    }

    // Music.c:110..124.
    private void StartPrepared(SoundDescriptor descriptor)
    {
        Device.FormatSample(descriptor.Block);                           // Music.c:115, loaded just above
        Device.StartDigital();                                           // Music.c:116
        // Recording the loaded sound lets the next start of the same sound skip Device.LoadSound.
        LoadedSound = CurrentSound;                                      // Music.c:119
    }

    // ===== The effect channels, Effect.c ==================================

    public EffectSlotTable Effects { get; }
    /// <summary>
    /// Counts the channels held by effect slots. StopEffects releases them.
    /// </summary>
    public short ActiveEffects { get; set; }                      // SND_ACTIVE_EFFECT

    // Effect.c:9. Slot -1 releases every sounding channel and decrements
    // once per channel without a floor, so it can take the count below
    // zero. A slot holding a released channel is left alone.
    public void StopEffects(int slot)
    {
        // Nothing is released when the descriptor is 113, the device state is 2 or 5, or the
        // device type is 0 or Roland.
        if (Music.DeviceDescriptor == 113 || Music.DeviceState is DigitalPlaying or 5 ||
            Info.Type is 0 or RolandDeviceType) return;
        // The slot is narrowed to 16 bits, so 0xFFFF also selects every slot.
        slot = (short)slot;
        if (slot == AllEffects)
        {
            // Only slots 0 to 8 are scanned. A Channel of 17 marks a slot that holds no channel;
            // releasing a slot writes 17 back.
            for (int i = 0; i < 9; i++)
                if (Effects[i].Channel != 17)
                {
                    Device.ReleaseChannel(Effects[i].Channel);
                    Effects[i].Channel = 17;
                    ActiveEffects--;
                }
            return;
        }
        EffectSlot effect = Effects[slot];
        if (effect.Channel == 17) return;
        ReleaseEffect(effect);
        // A nonzero Link names a second slot that is released together with this one, unless it
        // has already been released.
        if (effect.Link != 0 && Effects[effect.Link].Channel != 17)
            ReleaseEffect(Effects[effect.Link]);
    }

    // Effect.c:24..26.
    private void ReleaseEffect(EffectSlot effect)
    {
        // Unlike the all-slots loop, this path never takes ActiveEffects below zero.
        Device.ReleaseChannel(effect.Channel);
        if (ActiveEffects > 0) ActiveEffects--;
        effect.Channel = 17;
    }

    // ===== The channel synthesiser, FM.C:673, FM.C:789 ====================

    // Channel voice messages for a sample. Velocity is sent raw.
    public void SetUpChannel(int sound, int volume, int pan)
    {
        SoundDescriptor descriptor = Table[(byte)sound].Descriptor;
        // The timbre is loaded only when the device reports it missing, so each start of the same
        // bank and patch does not reload it.
        if (!Device.TimbreLoaded(descriptor.Bank, descriptor.Patch))
            Device.LoadTimbre(descriptor.Bank, descriptor.Patch);
        // The order is bank, program, pitch-bend centre, volume, pan, and note-on last. This order
        // ensures the note sounds with the patch and levels already in place.
        Device.SendChannelMessage(Status(ControlChange, descriptor), BankController,
            descriptor.Bank);                                            // FM.C:1010
        Device.SendChannelMessage(Status(ProgramChange, descriptor), descriptor.Patch, 0);  // FM.C:1011
        Device.SendChannelMessage(Status(PitchBend, descriptor), 0, PitchBendCenter);       // FM.C:1012
        Device.SendChannelMessage(Status(ControlChange, descriptor), VolumeController,
            ChannelVolume(descriptor, volume));                          // FM.C:1013
        Device.SendChannelMessage(Status(ControlChange, descriptor), PanController,
            ChannelPan(descriptor, pan));                                // FM.C:1014
        Device.SendChannelMessage(Status(NoteOn, descriptor), descriptor.Key,
            descriptor.Velocity);                                        // FM.C:1017
    }

    // FM.C:789, the sequence-voice volume reset.
    public void SetVolumes(int sound, int volume, int pan)
    {
        // Sends only levels to a voice whose channel was just locked. It sends no note, bank or
        // program.
        SoundDescriptor descriptor = Table[(byte)sound].Descriptor;
        Device.SendChannelMessage(Status(ControlChange, descriptor), VolumeController,
            ChannelVolume(descriptor, volume));                          // FM.C:1045
        // With the default pan, the second message sets the pan controller to the descriptor's
        // DefaultPan. With an explicit pan, it sends the scaled pan level to the volume controller
        // (7).
        bool reset = (ushort)pan != DefaultPan;                          // FM.C:1047
        Device.SendChannelMessage(Status(ControlChange, descriptor),     // FM.C:1048
            reset ? VolumeController : PanController, ChannelPan(descriptor, pan));
    }

    // BuildVoiceStatus, FM.C:657.
    private static int Status(int kind, SoundDescriptor descriptor) =>
        kind | (ushort)(descriptor.Channel - 1);

    private static int ChannelVolume(SoundDescriptor descriptor, int volume)
    {
        // For explicit volume 6, Level gives 47, which is below 48 and is raised to 48. Volume 10
        // gives 79.
        if ((ushort)volume == DefaultVolume) return descriptor.DefaultVolume;    // FM.C:687
        int volume7 = Level((ushort)volume);                             // FM.C:697
        return volume7 < MinimumVolume ? MinimumVolume : volume7;        // FM.C:700..701
    }

    /// <summary>
    /// Unlike volume, a pan level gets no floor.
    /// </summary>
    private static int ChannelPan(SoundDescriptor descriptor, int pan) =>
        (ushort)pan == DefaultPan ? descriptor.DefaultPan                // FM.C:706
            : Level((ushort)pan);                                        // FM.C:711

    /// <summary>
    /// The level is capped at 16 before scaling, so 20 and 16 both give 127.
    /// </summary>
    private static byte Level(ushort level) =>
        (byte)((byte)(Math.Min(level, (ushort)LevelLimit) << 3) - 1);    // FM.C:697, FM.C:711
    /// <summary>
    /// Receives the track number in place of the sequencer whenever the device flags or the track's
    /// row carry the callback bit. DriverStarted decides whether BeginMusicTransition queues track
    /// 1.
    /// </summary>
    public Action<int>? MusicCallback { get; set; }               // SND_TIMER_MUSIC_CALLBACK
    public bool DriverStarted { get; set; }                       // SND_STARTED_MUSIC

    // SND_START_SLOT, the region's music slot.
    public byte MusicSlot { get => Music.RegionMusic; set => Music.RegionMusic = value; }

    // Music.c:288.
    public int SetMusicVolume(int volume)
    {
        // Under descriptor 113, the stored volume is returned unchanged and nothing is sent.
        if (Music.DeviceDescriptor == 113) return MusicVolume;                   // MUS.INC:70
        volume = (short)volume;
        // Volumes are clamped to 0..100, and Roland devices to at most 90. For example, 95 becomes
        // 90 on Roland and -5 becomes 0.
        if (volume > HighestMusicVolume) volume = HighestMusicVolume;            // MUS.INC:80
        if (volume < 0) volume = 0;                                  // MUS.INC:88
        if (Info.Type == RolandDeviceType && volume > HighestRolandMusicVolume)
            volume = HighestRolandMusicVolume;                           // MUS.INC:91
        MusicVolume = (byte)volume;                                      // MUS.INC:101
        // The third argument is the ramp time. Passing 0 applies the volume at once to whatever
        // ActiveSequence holds, even NoSequence.
        Device.SetSequenceVolume(ActiveSequence, MusicVolume, 0);
        return MusicVolume;
    }

    // Music.c:355.
    private void RetireMusicIfPlaying()
    {
        // Pump retires both the playing and the pending sequence.
        if (Device.SequenceStatus(ActiveSequence) == SequencePlaying) Pump();
    }

    // Music.c:358.
    public int SetSoundMode(int mode)
    {
        // Under descriptor 113, mode 5 is reported without changing anything.
        if (Music.DeviceDescriptor == 113) return 5;                     // Music.c:362
        mode = (short)mode;
        if (mode == 5)
        {
            // Mode 5 silences both music and effects. Mode 3 stops music and sets SequenceFlag.
            // Mode 2 stops effects only. Mode 4 clears SequenceFlag.
            RetireMusicIfPlaying();
            StopEffects(AllEffects);
        }
        if (mode == 3)
        {
            RetireMusicIfPlaying();
            SequenceFlag = 1;
        }
        if (mode == 2) StopEffects(AllEffects);
        if (mode == 4) SequenceFlag = 0;
        // The mode is stored last because Pump and StopEffects return early in states 3, 2 and 5.
        // Storing it first would stop them from releasing anything.
        Music.DeviceState = (short)mode;
        return mode;
    }

    // Music.c:86..189. Without a usable device, or for a track whose flags
    // lack the start-with-track bit, the device's default music starts.
    // Returns false only when the track's music cannot be loaded.
    public bool StartMusic(int sound)
    {
        // The observer gets the low byte of the id as text before any check.
        Exercise.Observer?.Invoke("music", ((byte)sound).ToString());
        sound = (short)sound;
        // The fallback path starts the device's default music without applying MusicVolume or
        // setting QueueMirror.
        if (Music.DeviceDescriptor == 113 || Music.DeviceState is 3 or 5 ||
            (MusicRowFlags(sound) & StartsWithTrack) == 0)        // Music.c:110..118
        {
            ActiveHandle = (short)Device.LoadDefaultMusic();                     // Music.c:113
            Device.StartSequence(ActiveHandle);                          // Music.c:117
            ActiveSequence = ActiveHandle;                               // Music.c:128
            return true;
        }
        if (!LoadMusic(sound)) return false;                             // Music.c:131
        Device.StartSequence(ActiveHandle);                              // Music.c:136
        ActiveSequence = ActiveHandle;                                   // Music.c:143
        // The volume is applied after the start, and to the sequence now recorded as active.
        SetMusicVolume(MusicVolume);                                     // Music.c:140
        Music.QueueMirror = 1;
        // Clearing ownership stops FreeSequenceBuffer from dropping SequenceBuffer.
        SequenceBufferOwned = false;                                     // Music.c:146
        return true;
    }

    // Music.c:205..286. Only a track whose flags carry the start-with-track
    // bit (4) reaches the sequencer; one that also carries the
    // handled-by-callback bit (2) goes to the callback instead.
    public void BeginMusicTransition(int sound)
    {
        sound = (short)sound;
        if (Music.DeviceDescriptor == 113 || Music.DeviceState is 3 or 5) return;  // Music.c:205..207
        // When the device flags carry the callback bit and a callback is set, every transition
        // goes to the callback, even for a track without the start bit.
        if ((Info.Flags & HandledByCallback) != 0 && MusicCallback != null)
        {
            MusicCallback(sound);                                        // Music.c:211..212
            return;
        }
        if ((MusicRowFlags(sound) & StartsWithTrack) == 0) return;            // Music.c:254
        SequenceFlag = 0;                                                // Music.c:255
        // Track 1 is queued before the track's own flags decide between the callback and the
        // sequencer.
        if (DriverStarted) Music.QueueTrack(FirstTrack);                           // Music.c:256
        if ((MusicRowFlags(sound) & HandledByCallback) != 0)                          // Music.c:258
        {
            // With no callback set, a callback-flagged track starts nothing.
            MusicCallback?.Invoke(sound);                               // Music.c:261
            return;
        }
        if (!LoadMusic(sound)) return;                               // Music.c:264
        StartLoadedMusic();                                          // Music.c:271
        SetMusicVolume(MusicVolume);
        Music.Transition = (byte)sound;                                  // Music.c:275
        Music.QueueMirror = 1;
    }

    // The flag byte of the slot's three-byte dispatcher row.
    private byte MusicRowFlags(int slot)
    {
        // Slot 2 reads index 7. An index past the array yields 0, which counts as no flags. Such a
        // slot takes the default-music path in StartMusic and is ignored by BeginMusicTransition.
        int off = (ushort)(slot * 3) + 1;
        return off < Music.TrackLimits.Length ? Music.TrackLimits[off] : (byte)0;
    }

    // The blocking variant: a playing sequence fades out, the wait runs
    // off the device counter, then the new music starts and fades in.
    public void PlayMusic(int milliseconds, int sound)
    {
        Exercise.Observer?.Invoke("music", ((byte)sound).ToString());
        milliseconds = (short)milliseconds;
        if (Music.DeviceDescriptor == 113 || Music.DeviceState is 3 or 5) return;
        // With nothing playing, the new music is loaded at volume 0 so that the fade-in below
        // rises from silence.
        if (ActiveSequence == NoSequence || Device.SequenceStatus(ActiveSequence) is SequenceFree or SequenceDone)
        {
            if (!LoadMusic((short)sound)) return;
            Device.SetSequenceVolume(ActiveHandle, 0, 0);
        }
        else
        {
            // The counter is reset before the fade-out starts, so the wait below measures from the
            // start of the fade.
            Device.ResetCounter();
            FadeMusic(milliseconds, FadeOutMode);
            // The loop spins until Device.Counter, compared as unsigned 16 bits, reaches the
            // duration. It depends on the device advancing that counter.
            do; while ((ushort)Device.Counter < (ushort)milliseconds);
            // Pump stops and clears the faded sequence before the next handle is loaded.
            Pump();
            if (!LoadMusic((short)sound)) return;
        }
        StartLoadedMusic();
        // For example, with MusicVolume 80 and 500 ms, the sequence is set to 0 and then ramps to
        // 80 over 500 ms.
        FadeMusic(milliseconds, FadeInMode);
        Music.Transition = (byte)sound;
    }

    // Music.c:469..482. -2 is the driver's already-loaded result, a success
    // with no new bytes.
    private bool LoadMusic(int sound)
    {
        int handle = Device.LoadMusic(sound);
        // Any other negative handle is a failure. A successful load replaces ActiveHandle.
        if (handle == -2) return true;                              // Music.c:471
        if (handle < 0) return false;
        ActiveHandle = (short)handle;                                // Music.c:481
        return true;
    }

    // Music.c:528..532.
    private void StartLoadedMusic()
    {
        // The start records the handle as the active sequence, which FadeMusic and Pump then act
        // on.
        if (Music.DeviceDescriptor == 113) return;
        Device.StartSequence(ActiveHandle);
        ActiveSequence = ActiveHandle;
    }

    // Music.c:543..568. A fade-out ramps to silence; any other mode ramps
    // to the music volume, a fade-in starting from silence.
    public void FadeMusic(int milliseconds, int mode)
    {
        // Without a live active sequence, no fade is sent.
        if (Music.DeviceDescriptor == 113 || Music.DeviceState is 3 or 5 ||
            ActiveSequence == NoSequence || Device.SequenceStatus(ActiveSequence) is SequenceFree or SequenceDone) return;
        // A fade-out ramps to 0. Every other mode ramps to MusicVolume, and the fade-in mode first
        // drops the volume to 0.
        int volume = mode != FadeOutMode ? MusicVolume : 0;              // Music.c:550..553
        if (mode == FadeInMode) Device.SetSequenceVolume(ActiveSequence, 0, 0);    // Music.c:535
        Device.SetSequenceVolume(ActiveSequence, volume, milliseconds);
    }

    // The substitution itself the timer does at Music.c:175..182.
    public byte[] Substitutes { get; set; }

    public void Play(int sound, int volume, int pan)
    {
        // The observer hears the id as requested, before any substitution.
        Exercise.Observer?.Invoke("sound", ((byte)sound).ToString());
        if (Music.DeviceDescriptor == 113 || Music.DeviceState is DigitalPlaying or 5) return;
        byte resolved = (byte)sound;                                // Sound.c:53..57
        // Substitution applies only on device 104, for an id inside the array whose entry is
        // nonzero; 0 means no substitute. The substitute goes to Start, not Play, so substitutes
        // do not chain.
        if (Music.DeviceDescriptor == SubstituteDevice && resolved < Substitutes.Length && Substitutes[resolved] != 0)
        {
            Start(Substitutes[resolved], volume, pan);              // Sound.c:59
            return;
        }
        Start(resolved, volume, pan);
    }

    // Retires the playing sequence and then the pending one, releasing the
    // pending sequence and its buffer.
    public void Pump()
    {
        // Nothing is retired while the descriptor is 113 or the device state is 3 or 5.
        if (Music.DeviceDescriptor == 113 || Music.DeviceState is 3 or 5) return;
        // When the device flags carry the callback bit and a callback is set, servicing is left
        // entirely to the callback.
        if ((Info.Flags & HandledByCallback) != 0 && ServiceCallback != null)
        {
            ServiceCallback();
            return;
        }
        if (ActiveSequence != NoSequence)
        {
            // A finished active sequence is only cleared. If no pending sequence remains, the
            // method ends there.
            if (Device.SequenceStatus(ActiveSequence) is SequenceFree or SequenceDone)
            {
                ActiveSequence = NoSequence;
                if (PendingSequence == NoSequence) return;
            }
            if (ActiveSequence != NoSequence)
            {
                // A still-playing active sequence is stopped, and the music driver's transition
                // and queue mirror are reset.
                Device.StopSequence(ActiveHandle);
                ActiveSequence = NoSequence;
                Music.Transition = 255;
                Music.QueueMirror = 0;
            }
        }
        if (PendingSequence == NoSequence) return;
        if (Device.SequenceStatus(PendingSequence) is SequenceFree or SequenceDone)
            PendingSequence = NoSequence;
        else
        {
            // The pending sequence is set to the music volume and then stopped.
            Device.SetSequenceVolume(PendingHandle, MusicVolume, 0);
            Device.StopSequence(PendingHandle);
            PendingSequence = NoSequence;
        }
        // The pending handle is released and the buffer freed whether the pending sequence had
        // finished or was stopped.
        Device.ReleaseSequence(PendingHandle);
        FreeSequenceBuffer();
    }

    private void FreeSequenceBuffer()
    {
        // An unowned buffer stays in place.
        if (SequenceBuffer == null || !SequenceBufferOwned) return;
        SequenceBuffer = null;
        SequenceBufferOwned = false;
    }

    // The busy FM slot with the most time left to play; slot 0 when none.
    public int LongestRemaining()
    {
        // Only busy slots of kinds 4 and 6 count, ranked by Length minus Elapsed. Ties keep the
        // earlier slot. For example, slot 12 (300 - 100) beats slot 40 (200 - 0). When no slot has
        // time left, the result is slot 0.
        int longest = 0, found = 0;
        for (int i = 0; i < SoundTable.Capacity; i++)
        {
            SoundSlot slot = Table[i];
            if (slot.State != 1 || slot.Kind is not (0x04 or 0x06)) continue;
            short remaining = (short)(slot.Descriptor.Length - slot.Descriptor.Elapsed);
            if (remaining > longest)
            {
                longest = remaining;
                found = i;
            }
        }
        return found;
    }

    public void StopSlot(int sound)
    {
        SoundSlot slot = Table[sound];
        // A free slot is left as it is, so stopping it twice changes the count only once.
        if (slot.State == 0) return;
        slot.State = 0;
        Device.ReleaseChannel(slot.Descriptor.Channel);
        ActiveSounds--;
        // Setting Elapsed to Length leaves the slot with no remaining time.
        slot.Descriptor.Elapsed = slot.Descriptor.Length;
    }

    // ===== The dispatch, Sound.c:217 ======================================

    // Start, in its runtime order: the dispatch by kind first, then the
    // room-making stop and the allocation. State values: 0 free, 1 busy.
    public void Start(int sound, int volume, int pan)
    {
        // Kinds outside 4 to 7 start nothing.
        SoundSlot slot = Table[(byte)sound];
        SoundDescriptor descriptor = slot.Descriptor;
        switch (slot.Kind)
        {
            case 0x04:
                // Kinds 4, 6 and 7 start only from a free slot, and only when the device type is
                // neither 0 nor Roland.
                if (slot.State == 0 && FmPathOpen()) StartVoice(sound, volume, pan, descriptor, slot);
                break;
            case 0x05:
                // The digital path, src/Digital.c:19.
                if ((Info.Flags & DigitalCapable) != 0) StartSample(sound, volume, pan, descriptor);
                break;
            case 0x06:
                if (slot.State == 0 && FmPathOpen()) StartSequenceVoice(sound, volume, pan, descriptor);
                break;
            case 0x07:
                // Kind 7 runs a sequence without locking a channel or changing ActiveSounds.
                if (slot.State == 0 && FmPathOpen() && descriptor.HasSequence != 0 && PrepareSequence(descriptor))
                    Device.StartSequence(PendingHandle);
                break;
        }
    }

    // FM.C:367, the FM path family's own close tests: type 0 (the PC speaker)
    // and type 3 (Roland) close it. Every other type falls through.
    private bool FmPathOpen() => Info.Type is not (0 or RolandDeviceType);

    // Sfx.c:166, kind 4.
    private void StartVoice(int sound, int volume, int pan, SoundDescriptor descriptor, SoundSlot slot)
    {
        // Room is made before the lock, so when ActiveSounds has reached Info.VoiceLimit a channel
        // is freed first.
        MakeRoom();                                                  // Sfx.c:214
        // The locked channel is stored in the descriptor, where SetUpChannel's status bytes read
        // it.
        descriptor.Channel = (byte)Device.LockChannel();             // Sfx.c:217
        SetUpChannel(sound, volume, pan);                            // Sfx.c:218
        ActiveSounds++;                                              // Sfx.c:219
        // Marking the slot busy makes it a candidate for LongestRemaining and stops it being
        // started again until StopSlot frees it.
        slot.State = 1;                                              // Sfx.c:220
    }

    // Sfx.c:255, kind 6: upload the sequence and start it at once.
    private void StartSequenceVoice(int sound, int volume, int pan, SoundDescriptor descriptor)
    {
        // When the sequence upload is refused, no channel is locked and no room is made.
        if (descriptor.HasSequence == 0 || !PrepareSequence(descriptor)) return;
        MakeRoom();                                                  // Sfx.c:299
        descriptor.Channel = (byte)Device.LockChannel();             // Sfx.c:302
        SetVolumes(sound, volume, pan);                              // Sfx.c:303
        Device.StartSequence(PendingHandle);                         // Sfx.c:305
    }

    // The count-limit branch shared by the two FM kinds.
    private void MakeRoom()
    {
        // For example, with VoiceLimit 8 and 8 active sounds, the slot with the longest remaining
        // time is stopped.
        if (Info.VoiceLimit <= ActiveSounds) StopSlot(LongestRemaining());
    }

    // Sfx.c:257: a sequence still playing in the second buffer keeps its
    // place, so this start is refused.
    private bool PrepareSequence(SoundDescriptor descriptor)
    {
        // Otherwise the new sequence's handle replaces PendingHandle.
        if (PendingHandle != NoSequence && Device.SequenceStatus(PendingHandle) == SequencePlaying) return false;
        PendingHandle = (short)Device.PrepareSequence(descriptor.SequenceIndex);       // Sfx.c:311
        return true;
    }

    private void StartSample(int sound, int volume, int pan, SoundDescriptor descriptor)
    {
        // CurrentSound is set even when the priority test below rejects the sample.
        CurrentSound = (byte)sound;                                  // Digital.c:23
        if (Device.DigitalStatus() == DigitalPlaying)                         // Digital.c:25
        {
            // While a sample plays, a lower-priority sample is dropped. One of equal or higher
            // priority stops the playing sample and takes over.
            if (descriptor.Priority < CurrentPriority) return;                 // Digital.c:25..26
        }
        else if (Device.DigitalStatus() == DigitalPlaying && descriptor.Priority < CurrentPriority) return;
        if (Device.DigitalStatus() == DigitalPlaying) Device.StopDigital(); // Digital.c:28
        // A failed load returns before the priority and LoadedSound are updated.
        if (CurrentSound != LoadedSound && !Device.LoadSound((byte)sound)) return;  // Digital.c:30..31
        if (CurrentSound != LoadedSound && descriptor.Block == WholeSample)
            Device.RegisterSample(descriptor.Block);                 // Digital.c:34
        switch (Info.SequenceMode)
        {
            // In mode 1 with a live sequence and SequenceFlag 0, no sample plays, but its priority
            // and loaded id are still recorded below.
            case 1:
                if (Device.SequenceStatus(ActiveSequence) == SequencePlaying && SequenceFlag == 0)
                    break;                                           // the nothing-to-do branches
                PlayDigital(sound, volume, pan);                     // Digital.c:41
                break;
            case 0:                                                  // Digital.c:53
                PlayDigital(sound, volume, pan);                     // Digital.c:55
                break;
            default:
                // Other sequence modes leave CurrentPriority and LoadedSound unchanged.
                return;
        }
        CurrentPriority = descriptor.Priority;                       // Digital.c:63
        LoadedSound = CurrentSound;                                  // Digital.c:64
    }
}
