namespace DarkSun.Core.Frontend;

using DarkSun.Core.World;

/// <summary>
/// The options dialogue's open window: the canvases the handlers work over, the music handoff records,
/// and the close that settles both the window and the music.
/// </summary>
public sealed class OptionsWindow
{
    private readonly DarkSun.Core.World.Inventory.HudText _hud;
    private readonly MusicState _music;
    private readonly SoundGate _gate;

    public OptionsWindow(DarkSun.Core.World.Inventory.HudText hud, MusicState music, SoundGate gate)
    {
        _hud = hud;
        _music = music;
        _gate = gate;
    }

    public IOptionsScreen Host { get; set; } = NullOptionsScreen.Instance;

    /// <summary>The open window canvas; null once closed.</summary>
    public DarkSun.Core.World.Inventory.IWindowCanvas? Window { get; set; }

    /// <summary>The handoff record: music was playing at entry.</summary>
    public bool MusicWasPlaying { get; set; }

    /// <summary>The handoff record: the sound number of the music at entry.</summary>
    public byte MusicSound { get; set; }

    /// <summary>
    /// Close the options dialogue: restart the old music when audio was on at entry and the sound gate
    /// allows it, then close the window and forget it.
    /// </summary>
    public void Close()
    {
        // With music enabled and playing at entry, the entry sound plays again only if the gate's
        // Play returns true for it.
        if (_music.Enabled && MusicWasPlaying && _gate.Play(MusicSound))
        {
            Host.PlayEffect(MusicSound);
        }

        DarkSun.Core.World.Inventory.IWindowCanvas? window = Window;
        if (window is not null)
        {
            Host.CloseWindow(window);
        }

        // Cleared even when no window was open. Handlers that look up the main or options window
        // throw after this until the next open.
        Window = null;
        _hud.Window = null;
    }
}
