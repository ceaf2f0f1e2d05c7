namespace DarkSun.Core.Frontend;

using System;
using DarkSun.Core.Audio;
using DarkSun.Core.World.Inventory;

/// <summary>
/// The options window's two pages: the settings page redraw and the credits page, with the input
/// handler that returns from the credits to the settings.
/// </summary>
public sealed class OptionsPages
{
    public const int MusicToggle = 16300, SoundToggle = 16301, AnimationsToggle = 16303;
    /// <summary>
    /// SetControlStates uses these same ids as literals: 16300..16309 plus 10308 and 11308.
    /// </summary>
    public const int FirstControl = 16300, LastControl = 16309, KeyControl = 10201;

    /// <summary>The user data the callback control carries on the credits page and on the settings page.</summary>
    public const uint KeyCallback = 523636, HoverCallback = 522968;

    /// <summary>The extra controls switched along with the settings controls.</summary>
    public const int FirstExtraControl = 10308, SecondExtraControl = 11308;

    /// <summary>The nine credit lines, string ids 9033..9041.</summary>
    private const int CreditLines = 9033, CreditCount = 9, VersionText = 9495;
    private const int CreditsX = 42, CreditsY = 19, CreditsStep = 8, VersionControl = 10307;
    private const int CreditsColourFirst = 255, CreditsColourSecond = 254, CreditsColourThird = 20;

    private readonly OptionsWindow _options;
    private readonly HudText _hud;
    private readonly AudioSettings _audio;
    private readonly SliderBar _sliders;
    private readonly PieceBitmaps _pieces;

    public OptionsPages(OptionsWindow options, HudText hud, AudioSettings audio, SliderBar sliders,
        PieceBitmaps pieces)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _hud = hud ?? throw new ArgumentNullException(nameof(hud));
        _audio = audio ?? throw new ArgumentNullException(nameof(audio));
        _sliders = sliders ?? throw new ArgumentNullException(nameof(sliders));
        _pieces = pieces ?? throw new ArgumentNullException(nameof(pieces));
    }

    /// <summary>The key press seen arms the return to the settings page.</summary>
    public bool KeySeen { get; set; }

    private PartsData Data => _hud.World.InterfaceData ?? throw new InvalidOperationException(
        "The interface data is not loaded (LoadExecutableTables).");

    private DarkSun.Core.World.Inventory.IWindowCanvas Main =>
        _hud.Window ?? throw new InvalidOperationException("The main window is not set (DS:11A4 is null).");

    private DarkSun.Core.World.Inventory.IWindowCanvas Own =>
        _options.Window ?? throw new InvalidOperationException(
            "The options window is not open (3FA9:0000 is null).");

    /// <summary>The settings page's button, toggle and slider redraw.</summary>
    public int Redraw(DarkSun.Core.World.Inventory.IWindowCanvas? window)
    {
        // With no window there is nothing to redraw; the reply is still zero.
        if (window is null)
        {
            return 0;
        }

        DarkSun.Core.World.Inventory.IWindowCanvas w = Main;
        w.Controls.CycleButton(MusicToggle, _audio.MusicSetting);
        w.Controls.CycleButton(SoundToggle, _audio.SoundSetting);
        w.Controls.CycleButton(AnimationsToggle, _hud.World.CombatState.AnimationMode);
        _sliders.Draw(w, 75, 26, _audio.SliderPosition, _audio.MusicSetting == 0 ? 0 : _audio.Volume);
        _sliders.Draw(w, 75, 45, OptionsMessage.EffectsMaximum, _audio.EffectsVolume);
        int difficulty = _hud.World.Difficulty;
        _sliders.Draw(w, 65, 64, 3, difficulty);
        // Same level-name lookup and centring as OptionsMessage.DifficultyArrow; keep the two in
        // step.
        string text = Data.Text(Data.Word((ushort)(9009 + (ushort)(difficulty << 2))));
        w.DrawText(text, (short)(106 - w.TextWidth(text) / 2), 66, 47, 17);
        return 0;
    }

    /// <summary>The about button's message: enter the credits page.</summary>
    public void ShowCredits()
    {
        DarkSun.Core.World.Inventory.IWindowCanvas window = Own;
        // Cleared on entry, so only a key press made on the credits page arms the return.
        KeySeen = false;
        // The settings redraw is detached while the credits show; Key reattaches Redraw when
        // leaving them.
        _options.Host.SetRedrawCallback(window, null!);
        // State 1 goes to the ten settings controls and both extra buttons; Key sets them back to
        // 0.
        SetControlStates(window, 1);
        _pieces.DrawWindowFrame(window.Left, window.Top);
        // Control 10201 carries the key callback while the credits show and the hover callback
        // otherwise.
        window.Controls.SetUserData(KeyControl, KeyCallback);
        System.Collections.Generic.IReadOnlyList<string> lines = Data.Texts(CreditLines, CreditCount);
        for (int i = 0; i < CreditCount; i++)
        {
            window.FormatText(CreditsX, CreditsY + i * CreditsStep, lines[i],
                0, CreditsColourFirst, CreditsColourSecond, window.TextColor, CreditsColourThird,
                window.ShadeColor);
        }

        _hud.World.CommandBar.ShowHelp(Main, VersionControl, Data.Text(VersionText));
        window.Refresh();
    }

    /// <summary>The credits page's input handler: a key press (64) arms the return, the next mouse
    /// action (32) restores the settings page. Always replies zero.</summary>
    public int Key(ReadOnlySpan<short> message)
    {
        switch (message[2])
        {
            // A mouse action before any key press is ignored. After a key press, it returns to the
            // settings page.
            case 32 when KeySeen:
                DarkSun.Core.World.Inventory.IWindowCanvas window = Own;
                _options.Host.SetRedrawCallback(window, Redraw);
                window.Controls.SetUserData(KeyControl, HoverCallback);
                SetControlStates(window, 0);
                Main.Redraw();
                window.Refresh();
                break;
            case 64:
                KeySeen = true;
                break;
        }

        return 0;
    }

    private static void SetControlStates(DarkSun.Core.World.Inventory.IWindowCanvas window, int state)
    {
        for (int id = 16300; id <= 16309; id++)
        {
            window.Controls.SetState(id, state);
        }

        window.Controls.SetState(10308, state);
        window.Controls.SetState(11308, state);
    }
}
