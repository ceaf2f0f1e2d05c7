/*
 * Implements the power presentation with no output: every void member returns at once, Mode
 * reports zero, and CreateObject reports -1, which the interface treats as "no object".
 */
namespace DarkSun.Core.World.Powers;

/// <summary>
/// A presentation that shows nothing: sounds, animations and visuals are
/// dropped.
/// </summary>
public sealed class NullPowerPresentation : IPowerPresentation
{
    /// <summary>
    /// One shared instance can serve every caller, since the class keeps no state. EffectDrawn and
    /// FlagDrawn are not implemented here, so the interface's empty defaults apply.
    /// </summary>
    public static NullPowerPresentation Instance { get; } = new();

    public int Mode => 0;

    public void Sound(int sound)
    {
    }

    public void BeginAnimation()
    {
    }

    public int CreateObject(int image, int x, int y, int z) => -1;

    public void PlayObject(int handle)
    {
    }

    public void StartImpact(int handle, int x, int y)
    {
    }

    public void EndAnimation()
    {
    }

    public void EffectVisual(
        int descriptor, int level, int allegiance,
        int sourceX, int sourceY, int x1, int y1, int x2, int y2)
    {
    }

    public void FlagVisual(int descriptor, int x1, int y1, int allegiance)
    {
    }

    public void Pump()
    {
    }

    public void AfterDamage(int source, int descriptor)
    {
    }

    public void Message(int text)
    {
    }

    public void DamageShown(short damage, short target, ushort mask)
    {
    }

    public void TargetShown(short target)
    {
    }
}
