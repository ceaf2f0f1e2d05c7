using DarkSun.Core.World;

namespace DarkSun.Core.Audio;

/// <summary>
/// Live audio settings and save-load policy.
/// </summary>
public sealed class AudioSettings {
    private readonly SoundEngine _sound;
    private readonly MusicState _music;
    private const int RestoredTrack = 1;

    /// <summary>Music setting.</summary>
    public short MusicSetting { get; set; }

    /// <summary>Sound setting.</summary>
    public short SoundSetting { get; set; }

    /// <summary>Volume.</summary>
    public byte Volume { get; set; }

    /// <summary>Slider position.</summary>
    public byte SliderPosition { get; set; }

    /// <summary>Effects volume.</summary>
    public byte EffectsVolume { get; set; }

    /// <summary>Creates the audio-settings object for the given sound engine and music state.</summary>
    public AudioSettings(SoundEngine sound, MusicState music) {
        _sound = sound;
        _music = music;
    }

    /// <summary>Applies new music and sound settings.</summary>
    public void Apply(int musicOn, int soundOn) {
        ApplyToggles(musicOn, soundOn);
    }

    /// <summary>
    /// Restores persisted audio settings while enforcing music availability.
    /// </summary>
    public void Restore(byte volume, byte effectsVolume, byte sliderPosition, short soundOn, short musicOn) {
        Volume = volume;
        EffectsVolume = effectsVolume;
        SliderPosition = sliderPosition;
        SoundSetting = soundOn;
        MusicSetting = musicOn;
        // MusicSetting already equals musicOn here, so ApplyToggles never starts a music
        // transition during a restore.
        ApplyToggles(musicOn, soundOn);

        // With music disabled, ApplyToggles has already zeroed both settings, so nothing is
        // replayed.
        if (!_music.Enabled) {
            return;
        }
        // When the device reports less than the stored volume, the slider is set to that stored
        // volume.
        if (MusicSetting != 0 && _sound.SetMusicVolume(Volume) < Volume) {
            SliderPosition = Volume;
        }
        if (SoundSetting != 0) {
            _sound.PlayTrack(RestoredTrack, EffectsVolume);
        }
    }

    private void ApplyToggles(int musicOn, int soundOn) {
        short music = (short)musicOn;
        short sound = (short)soundOn;
        if (_music.Enabled) {
            // Music and sound give 4, music only 2, sound only 3, and neither 5.
            _sound.SetSoundMode(music != 0 ? sound != 0 ? 4 : 2 : sound != 0 ? 3 : 5);
            if (MusicSetting != music) {
                _sound.BeginMusicTransition(_sound.MusicSlot);
                if (_sound.SetMusicVolume(Volume) < Volume) {
                    SliderPosition = Volume;
                }
            }
        } else {
            // A disabled music state always stores both settings as off.
            music = 0;
            sound = 0;
        }

        MusicSetting = music;
        SoundSetting = sound;
    }
}
