using System.Buffers.Binary;

using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// The percent damage: after closing the dialogs, every combatant the
/// selector yields takes <c>damage = maximum * percent / 100</c>, and the
/// deaths are flushed at the end.
/// </summary>
public sealed class PercentDamage
{
    private GameWorld _world;

    public PercentDamage(GameWorld world) => _world = world;

    public void Apply(int selector, short percent)
    {
        // The dialogs are closed before any damage is presented.
        _world.EndDialogs();
        int handle = 0;
        do
        {
            // Next advances the handle and yields 9999 when nothing matches.
            int target = _world.Objects.Next(ref handle, selector);
            if (target != 9999 && _world.Objects.Entry(target).Kind == ObjectKind.Combatant)
            {
                Span<byte> combatant = _world.CombatRecords.Combatant(_world.Objects.Entry(target).Index);
                short maximum = BinaryPrimitives.ReadInt16LittleEndian(combatant[0..]);
                // Multiplying before dividing keeps small percents from rounding to zero. For
                // example, 25 percent of 80 gives 20.
                ushort amount = (ushort)(percent * maximum / 100);
                _world.Powers.PresentDamage((short)target, -1, 0, amount);
            }
        }
        while (handle < 320);
        // Deaths are flushed once, after every target has been hit.
        _world.Deaths.Flush();
    }
}
