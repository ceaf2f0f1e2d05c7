/*
 * Routes the options dialogue's GUI messages and turns each button into a change of audio,
 * difficulty or animation settings. Message hands close events to OptionsWindow.Close, pointer
 * events to the HUD, and button events to Control, then flushes every message that did not close.
 * Each setting handler writes the shared AudioSettings or world state first, then redraws the
 * matching toggle or slider on the main window, then presents. The music and effects toggles are
 * kept in step with their volumes: stepping a volume up from off turns the setting on, and
 * stepping it down to zero turns it off.
 */
namespace DarkSun.Core.Frontend;

using System;
using DarkSun.Core.Audio;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;

/// <summary>
/// The options dialogue's message handler, with its effect services surface-bounded.
/// </summary>
public sealed class OptionsMessage
{
    /// <summary>The dialogue's button ids.</summary>
    public const int ExitButton = 10308, CommandsButton = 11308, MusicToggle = 16300, SoundToggle = 16301,
        AboutButton = 16302, AnimationsToggle = 16303, MusicUp = 16304, MusicDown = 16305,
        EffectsUp = 16306, EffectsDown = 16307, DifficultyUp = 16308, DifficultyDown = 16309;

    /// <summary>The volume steps per arrow click, and the effects volume's maximum.</summary>
    public const int MusicStep = 6, EffectsStep = 7, EffectsMaximum = 127;

    /// <summary>The probe track's number.</summary>
    public const int VolumeTrack = 0x47;
    /// <summary>
    /// Base id of a word table of difficulty track numbers, two bytes per level, read as
    /// DifficultyTracks + level * 2.
    /// </summary>
    private const int DifficultyTracks = 9025;

    /// <summary>
    /// Camera step sizes: animated mode uses 4 for the first two steps and 16 for the rest, plain
    /// mode uses 16 for all four.
    /// </summary>
    private const int AnimatedStep = 4, PlainStep = 16;

    private readonly GameWorld _world;
    private readonly OptionsWindow _options;
    private readonly OptionsPages _pages;
    private readonly AudioSettings _audio;
    private readonly MusicState _music;
    private readonly SoundEngine _sound;
    private readonly SliderBar _sliders;
    private readonly OptionsMessageServices _services;

    public OptionsMessage(GameWorld world, OptionsWindow options, OptionsPages pages, AudioSettings audio,
        MusicState music, SoundEngine sound, SliderBar sliders, OptionsMessageServices services)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _pages = pages ?? throw new ArgumentNullException(nameof(pages));
        _audio = audio ?? throw new ArgumentNullException(nameof(audio));
        _music = music ?? throw new ArgumentNullException(nameof(music));
        _sound = sound ?? throw new ArgumentNullException(nameof(sound));
        _sliders = sliders ?? throw new ArgumentNullException(nameof(sliders));
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    private PartsData Data => _world.InterfaceData ?? throw new InvalidOperationException(
        "The interface data is not loaded (LoadExecutableTables).");

    private DarkSun.Core.World.Inventory.IWindowCanvas Main =>
        _world.HudText.Window ?? throw new InvalidOperationException(
            "The main window is not set (DS:11A4 is null).");

    /// <summary>
    /// The message handler: a close ends the dialogue and replies -1; mouse messages go to the HUD's
    /// main-window handler and button messages to their control; then the post-message flush.
    /// </summary>
    public int Message(GuiMessage message)
    {
        // A close replies -1 and skips the flush; every other event replies 0 after the flush.
        if (message.Event == GuiEvent.Close)
        {
            _options.Close();
            return -1;
        }

        if (message.Event == GuiEvent.Five)
        {
            // OptionsWindow.Close is passed along so that a pointer action handled by the HUD can
            // close the dialogue itself.
            _services.Hud.Main(message, _options.Close);
        }
        else if (message.Event == GuiEvent.Control)
        {
            Control(message.ControlId);
        }

        _services.Flush();
        return 0;
    }

    private void Control(int control)
    {
        switch (control)
        {
            // Exit closes the window first, which restarts the entry music, then resumes the
            // suspended scene and refreshes the display.
            case ExitButton:
                _options.Close();
                _world.ResumeScene();
                _services.RefreshDisplay();
                break;
            case CommandsButton:
                _options.Close();
                _services.OpenCommandBar();
                break;
            case MusicDown or MusicUp:
                MusicArrow(control);
                break;
            case MusicToggle:
                ToggleMusic();
                break;
            case SoundToggle:
                ToggleSound();
                break;
            case EffectsDown or EffectsUp:
                EffectsArrow(control);
                break;
            case DifficultyDown or DifficultyUp:
                DifficultyArrow(control);
                break;
            case AboutButton:
                _pages.ShowCredits();
                break;
            case AnimationsToggle:
                ToggleAnimations();
                break;
        }
    }

    /// <summary>
    /// Music volume steps by 6 and is capped at SliderPosition. Stepping down from 10 gives 4, but
    /// stepping down from 5 sets 0 and turns music off. Stepping up while music is off turns it on
    /// and sets Volume to 6, and the addition below then brings it to 12 before the cap.
    /// </summary>
    private void MusicArrow(int control)
    {
        int amount = MusicStep;
        if (control == MusicDown)
        {
            // Stepping down from a volume of 6 or less lands at exactly 0 instead of going below
            // it.
            if (_audio.Volume > amount)
            {
                amount = -amount;
            }
            else
            {
                _audio.Volume = 0;
                amount = 0;
            }
        }

        if (_audio.MusicSetting == 0 && control == MusicUp)
        {
            _audio.Apply(1, _audio.SoundSetting);
            Main.Controls.CycleButton(MusicToggle, _audio.MusicSetting);
            _audio.Volume = (byte)amount;
        }

        // The cap is applied after the addition, so the volume never goes past the music bar's
        // current length.
        _audio.Volume = (byte)(_audio.Volume + amount);
        if (_audio.Volume > _audio.SliderPosition)
        {
            _audio.Volume = _audio.SliderPosition;
        }

        // Reaching zero from either arrow switches music off and updates its toggle to match.
        if (_audio.Volume == 0)
        {
            _audio.Apply(0, _audio.SoundSetting);
            Main.Controls.CycleButton(MusicToggle, _audio.MusicSetting);
        }

        // When music is enabled and the engine reports a volume below the one requested,
        // SliderPosition is set to the requested volume.
        if (_music.Enabled && _sound.SetMusicVolume(_audio.Volume) < _audio.Volume)
        {
            _audio.SliderPosition = _audio.Volume;
        }

        MusicSlider();
        _services.Present();
    }

    private void ToggleMusic()
    {
        _audio.Apply(_audio.MusicSetting == 0 ? 1 : 0, _audio.SoundSetting);
        Main.Controls.CycleButton(MusicToggle, _audio.MusicSetting);
        MusicSlider();
    }

    private void ToggleSound()
    {
        // The setting is applied before the probe, so the probe plays only when sound has just
        // been turned on.
        _audio.Apply(_audio.MusicSetting, _audio.SoundSetting == 0 ? 1 : 0);
        HearEffects();
        Main.Controls.CycleButton(SoundToggle, _audio.SoundSetting);
        EffectsSlider();
    }

    /// <summary>Same overflow branches as the music arrows.</summary>
    private void EffectsArrow(int control)
    {
        int amount = EffectsStep;
        if (control == EffectsDown)
        {
            if (_audio.EffectsVolume > amount)
            {
                amount = -amount;
            }
            else
            {
                _audio.EffectsVolume = 0;
                amount = 0;
            }
        }

        if (_audio.SoundSetting == 0 && control == EffectsUp)
        {
            _audio.Apply(_audio.MusicSetting, 1);
            Main.Controls.CycleButton(SoundToggle, _audio.SoundSetting);
            _audio.EffectsVolume = 1;
        }

        _audio.EffectsVolume = (byte)(_audio.EffectsVolume + amount);
        if (_audio.EffectsVolume > EffectsMaximum)
        {
            _audio.EffectsVolume = EffectsMaximum;
        }

        if (_audio.EffectsVolume == 0)
        {
            _audio.Apply(_audio.MusicSetting, 0);
            Main.Controls.CycleButton(SoundToggle, _audio.SoundSetting);
        }

        HearEffects();
        EffectsSlider();
        _services.Present();
    }

    /// <summary>Step the difficulty within 0..3, redraw its slider and name, and play its track.</summary>
    private void DifficultyArrow(int control)
    {
        // The level is clamped to 0..3. For example, Up at 3 stays 3 and Down at 0 stays 0.
        int level = _world.Difficulty + (control == DifficultyUp ? 1 : -1);
        level = level >= 4 ? 3 : level;
        level = level < 0 ? 0 : level;
        _world.Difficulty = level;
        DarkSun.Core.World.Inventory.IWindowCanvas window = Main;
        _sliders.Draw(window, 65, 64, 3, level);
        // The level's name is found through a word table at 9009 + level * 4. The text is centred
        // on x = 106 by subtracting half its width.
        string text = Data.Text(Data.Word((ushort)(9009 + (ushort)(level << 2))));
        window.DrawText(text, (short)(106 - window.TextWidth(text) / 2), 66, 47, 17);
        _services.Present();
        // The difficulty track plays only when music is enabled and sound is on, at the effects
        // volume.
        if (_music.Enabled && _audio.SoundSetting != 0)
        {
            _services.PlayTrack((byte)Data.Word(DifficultyTracks + level * 2), _audio.EffectsVolume);
        }
    }

    /// <summary>Toggles the combat animation mode and the camera's step sizes.</summary>
    private void ToggleAnimations()
    {
        CombatState combat = _world.CombatState;
        // The mode flips between 0 and 1. The camera steps and the toggle button both follow the
        // new value.
        combat.AnimationMode = (short)(combat.AnimationMode == 0 ? 1 : 0);
        if (combat.AnimationMode != 0)
        {
            _world.Camera.SetSteps(AnimatedStep, AnimatedStep, PlainStep, PlainStep);
        }
        else
        {
            _world.Camera.SetSteps(PlainStep, PlainStep, PlainStep, PlainStep);
        }

        Main.Controls.CycleButton(AnimationsToggle, combat.AnimationMode);
    }

    /// <summary>
    /// Music bar: x = 75, y = 26, up to the slider position, the lit extent zero while music is off.
    /// Effects bar: x = 75, y = 45, of 127, lit at the effects volume while sound is on.
    /// </summary>
    private void MusicSlider()
    {
        // While music is off the bar is drawn with nothing lit, but its length still shows
        // SliderPosition.
        _sliders.Draw(Main, 75, 26, _audio.SliderPosition, _audio.MusicSetting == 0 ? 0 : _audio.Volume);
    }

    private void EffectsSlider()
    {
        _sliders.Draw(Main, 75, 45, EffectsMaximum, _audio.SoundSetting == 0 ? 0 : _audio.EffectsVolume);
    }

    /// <summary>Play track 71 at the effects volume to probe the setting.</summary>
    private void HearEffects()
    {
        // The probe is skipped when music is disabled or sound is off, so turning sound off is
        // silent.
        if (_music.Enabled && _audio.SoundSetting != 0)
        {
            _services.PlayTrack(VolumeTrack, _audio.EffectsVolume);
        }
    }
}
