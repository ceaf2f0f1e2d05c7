/*
 * Plays story scenes through an IStoryScenesHost and, when a GameWorld is given, tears down and
 * reopens its scene around mode 0. Show maps a selector to a fixed scene sequence or a still
 * picture. Play runs one numbered scene and checks that the world clock did not move. Cleanup
 * always runs in the order ClearPages, CloseSceneFile, EndPlayer, then LeaveScene.
 */
using System;
using DarkSun.Core.World;

namespace DarkSun.Core.Cinematics;

/// <summary>
/// Plays the story movies and still pictures through a host, entering and
/// leaving scene mode around them.
/// </summary>
public sealed class StoryScenes
{
    public const int Opening = 0;
    public const int Arena = 1;
    public const int Finale = 100;
    public const int Picture = 200;
    public const int SecondPicture = 300;

    /// <summary>
    /// No case in Show matches this value, so it falls through to default and does nothing.
    /// </summary>
    private const int NoScenes = 1000;
    private const int PictureHold = 1000;

    private readonly IStoryScenesHost _host;
    private readonly GameWorld _world;

    public StoryScenes(IStoryScenesHost host, GameWorld world = null)
    {
        _host = host;
        _world = world;
    }

    public void Show(int selector)
    {
        if (!_host.Enabled)
            return;

        // Only Arena sets this to 1, which LeaveScene passes to LeaveMode; with a nonzero value,
        // LeaveScene does not reopen the world scene.
        int again = 0;
        switch (selector)
        {
            // Opening never enters a mode, which is why the check at the end skips LeaveScene for
            // it.
            case Opening:
                if (_host.OpenSceneFile())
                    PlayInOrder(1, 8);
                break;

            case Arena:
                again = 1;
                if (!EnterScene(1))
                    return;
                if (_host.OpenSceneFile() && _host.PlayScene(9))
                    _host.PlayScene(10);
                break;

            case Finale:
                _host.FadeToBlack();
                _host.PrepareDisplay();
                if (!EnterScene(0))
                    return;
                if (_host.OpenSceneFile() && _host.PlayScene(11) && _host.PlayScene(12))
                {
                    _host.FadeToBlack();
                    _host.PlayScene(13);
                }
                break;

            // Stills are shown around a held scene without entering a mode, and they return before
            // the shared cleanup.
            case Picture:
            case SecondPicture:
                _host.HoldScene();
                _host.FadeToBlack();
                if (_host.LoadStill(selector))
                {
                    _host.ShowStill();
                    _host.Wait(PictureHold);
                }
                _host.FadeToBlack();
                _host.ResumeScene();
                return;

            default:
                return;
        }

        // Only Opening, Arena and Finale reach this point. CloseSceneFile runs even if
        // OpenSceneFile failed.
        _host.ClearPages();
        _host.CloseSceneFile();
        _host.EndPlayer();
        if (selector != Opening)
            LeaveScene(again);
    }

    public bool Play(uint scene)
    {
        // This is null without a world, and the clock check after playback is then skipped.
        uint? clockBefore = _world?.Engine.Animations.Clock;

        if (!EnterScene(0))
            throw new InvalidOperationException("EnterMode refused mode 0");

        bool opened = false;
        bool played = false;
        try
        {
            opened = _host.OpenSceneFile();
            if (!opened)
                throw new InvalidOperationException("the cinematic file did not open");
            played = _host.PlayScene((int)scene);
        }
        finally
        {
            _host.ClearPages();
            if (opened)
                _host.CloseSceneFile();
            _host.EndPlayer();
            LeaveScene(0);
        }

        if (_world != null && _world.Engine.Animations.Clock != clockBefore)
            throw new InvalidOperationException("the scene lifecycle moved the world clock");

        return played;
    }

    public void Request(int selector) => Show(_host.Enabled ? selector : NoScenes);

    private bool EnterScene(int mode)
    {
        // The world scene is torn down before entering mode 0; if the host refuses, it is
        // reopened.
        if (mode == 0)
            _world?.TearDownScene();

        if (_host.EnterMode(mode))
            return true;

        if (mode == 0)
            _world?.Regions.OpenScene(true);
        return false;
    }

    private void LeaveScene(int again)
    {
        _host.LeaveMode(again);
        if (again == 0)
            _world?.Regions.OpenScene(true);
    }

    private void PlayInOrder(int first, int last)
    {
        // For 1 to 8, scenes 1 through 7 play in turn, and scene 8 plays only if none of them
        // failed.
        for (int scene = first; scene < last; scene++)
        {
            if (!_host.PlayScene(scene))
                return;
        }
        _host.PlayScene(last);
    }
}
