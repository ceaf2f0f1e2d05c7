/*
 * Declares small data carriers for power handling: a mutable signed counter, an immutable hit
 * description, and a summary of psionic slot use.
 */
namespace DarkSun.Core.World.Powers
{
    public sealed class RepeatCounter
    {
        public sbyte Value { get; set; }
    }

    /// <summary>
    /// NullDamagePointer defaults to false, so callers may leave it out.
    /// </summary>
    public readonly record struct PowerHit(
        short Target, short Source, short Descriptor,
        ushort DamageMask, ushort DamageAuxiliary,
        byte Argument7, short Argument8, short Distance,
        byte Argument10, byte Level, byte SourceAllegiance,
        bool NullDamagePointer = false);

    public readonly record struct PsionicSummary(
        int Used, bool[] InUse, byte[] Second, byte[] First,
        int LevelsSpecial, int LevelsSecond, int LevelsFirst);
}
