namespace DarkSun.Core.Cinematics;

/// <summary>
/// The story movies of a game started without them: this host says no to
/// every request.
/// </summary>
/// <remarks>
/// Stateless, so one instance serves every character.
/// </remarks>
public sealed class NullStoryScenesHost : IStoryScenesHost
{
    public static NullStoryScenesHost Instance { get; } = new();

    /// <summary>
    /// Enabled is false, so Show and Request stop before any other call; Play still asks EnterMode,
    /// gets false and throws.
    /// </summary>
    public bool Enabled => false;
    public bool EnterMode(int mode) => false;
    public void LeaveMode(int again) { }
    public bool OpenSceneFile() => false;
    public void CloseSceneFile() { }
    public bool PlayScene(int scene) => false;
    public void EndPlayer() { }
    public void ClearPages() { }
    public void FadeToBlack() { }
    public void PrepareDisplay() { }
    public void HoldScene() { }
    public bool LoadStill(int id) => false;
    public void ShowStill() { }
    public void Wait(int ticks) { }
    public void ResumeScene() { }
}
