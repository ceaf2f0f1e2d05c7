namespace DarkSun.Core.World.Combat;

/// <summary>A headless presentation: a swing animates nothing.</summary>
public sealed class NullAttackPresentation : IAttackPresentation
{
    /// <summary>Shared instance.</summary>
    public static NullAttackPresentation Instance { get; } = new();
    /// <summary>
    /// Returns at once, so an attack goes on without any animation.
    /// </summary>
    public void Swing(int attacker, int target, int direction, int distance, int itemId) { }
}
