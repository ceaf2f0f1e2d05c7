namespace DarkSun.Core.World.Combat;

/// <summary>
/// The press-dispatch modes.
/// </summary>
public enum InputMode : short
{
    /// <summary>
    /// Values start at 1, so a default InputMode of 0 names no mode.
    /// </summary>
    Walk = 1, Look = 2, Use = 3, Attack = 4, Target = 5,
}
