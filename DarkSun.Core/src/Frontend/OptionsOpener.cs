/*
 * Opens the options dialogue. It suspends the scene and switches input mode, records what music
 * was playing so OptionsWindow.Close can restart it, then opens template 16500 at (55, 42). The
 * canvas is shared with OptionsWindow and the HUD, and the HUD handlers draw through it until
 * Close clears both. The window's redraw hooks and the callback control's user data are installed
 * before it is shown.
 */
namespace DarkSun.Core.Frontend;

using System;
using DarkSun.Core.Audio;
using DarkSun.Core.World;
using DarkSun.Core.World.PartyScreens;

/// <summary>
/// The options dialogue's opening sequence: the suspended scene, the input mode, the music handoff
/// records and volume, the window, its callbacks, and the cursor.
/// </summary>
public sealed class OptionsOpener
{
    /// <summary>
    /// CallbackControl is the control whose user data holds the list button handler. OptionsPages
    /// swaps that user data between its key and hover handlers.
    /// </summary>
    public const int Template = 16500, WindowX = 55, WindowY = 42, InputMode = 2, CallbackControl = 10201;
    private const int Cursor = 6001, WaitCursor = 1;

    private readonly GameWorld _world;
    private readonly OptionsWindow _options;
    private readonly MusicState _music;
    private readonly AudioSettings _audio;
    private readonly SoundEngine _sound;
    private readonly ScreenOpenServices _s;
    private readonly ScreenHandles _handles;
    private readonly Func<bool> _musicPlaying;
    private readonly Func<byte> _playingVolume;

    public OptionsOpener(GameWorld world, OptionsWindow options, MusicState music, AudioSettings audio,
        SoundEngine sound, ScreenOpenServices s, ScreenHandles handles, Func<bool> musicPlaying,
        Func<byte> playingVolume)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _music = music ?? throw new ArgumentNullException(nameof(music));
        _audio = audio ?? throw new ArgumentNullException(nameof(audio));
        _sound = sound ?? throw new ArgumentNullException(nameof(sound));
        _s = s ?? throw new ArgumentNullException(nameof(s));
        _handles = handles ?? throw new ArgumentNullException(nameof(handles));
        _musicPlaying = musicPlaying ?? throw new ArgumentNullException(nameof(musicPlaying));
        _playingVolume = playingVolume ?? throw new ArgumentNullException(nameof(playingVolume));
    }

    /// <summary>The opened window; null when the resource did not open it.</summary>
    public GuiOpenWindow? GuiWindow { get; private set; }

    public void Open()
    {
        // The scene is suspended before anything opens; the exit button resumes it through
        // ResumeScene.
        _world.SuspendScene();
        _s.SetInputMode(InputMode);
        if (_music.Enabled)
        {
            // The handoff records are filled only when music is enabled, which matches the
            // condition Close checks before replaying MusicSound.
            _options.MusicWasPlaying = _musicPlaying();
            if (_options.MusicWasPlaying)
            {
                _options.MusicSound = _sound.MusicSlot;
            }

            if (_audio.MusicSetting != 0)
            {
                // With music on, the slider starts from the volume currently playing, so the first
                // arrow click steps from what is heard.
                _audio.Volume = _playingVolume();
            }
        }

        GuiOpenWindow? window = _s.OpenWindow(Template, WindowX, WindowY, _handles.Message);
        GuiWindow = window;
        if (window is null)
        {
            // When the template does not open, GuiWindow stays null and no canvas, callbacks or
            // cursor are set.
            return;
        }

        DarkSun.Core.World.Inventory.IWindowCanvas canvas = _s.Canvas(window);
        _options.Window = canvas;
        // Both references must be set, because the message, hover and page handlers reach the
        // window through HudText.Window and OptionsWindow.Window.
        _world.HudText.Window = canvas;
        GuiWindowCallbacks.SetBeforeControlsCallback(window, _handles.BeforeControls);
        GuiWindowCallbacks.SetAfterControlsCallback(window, _handles.AfterControls);
        window.Controls.SetUserData(CallbackControl, _handles.ListButton);
        _s.Gui.ShowWindow(window);
        _s.Display.Present();
        _s.SelectCursor(Cursor, WaitCursor);
    }
}
