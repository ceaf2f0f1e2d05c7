using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// Drives cast geometry against the world. Game.C owns the port because it is the one place that
/// knows about mouse buttons and the engine's viewport, so everything world-shaped it needs is lent
/// here: pointing at a creature, checking power reach, and reading which actors belong to which side.
/// </summary>
public sealed class PowerGeometry(GameWorld world, Targeting targeting) : IPowerGeometry
{
    /// <summary>
    /// Power numbers below this are magic, those from here up to PowerLimit are psionics, and
    /// anything from PowerLimit on casts at DefaultLevel.
    /// </summary>
    private const int FirstPsionic = 138;
    private const int PowerLimit = 172;
    private const byte DefaultLevel = 6;
    private const int PsionicDiscipline = 12;

    /// <summary>
    /// Every refusal is negative, so callers treat any value of -1 or below as illegal and anything
    /// above as accepted.
    /// </summary>
    private const int NotInSight = -4;
    private const int TooFar = -5;
    private const int SecondTooFar = -3;
    private const int WrongAllegiance = -2;
    private const int NothingThere = -1;

    /// <summary>TilePim's (9999, 9999), the greater return that asks the caller to carry on.</summary>
    private const int NoCreature = 9999;

    /// <summary>
    /// Seam for the creature lookup. Left null, <see cref="FindCreature"/> is used, so tests can
    /// replace the hit test without a viewport.
    /// </summary>
    public Func<int, int, int, int, int, int>? CreatureFinder { get; set; }

    public int FindCreature(int caster, int x, int y, int range, int mask)
    {
        var viewport = world.Engine.View;
        // The hit test takes viewport-relative coordinates, so the world point is shifted by the
        // view origin first.
        if (world.CombatInput.HitTest(x - viewport.X, y - viewport.Y) is not { } actor
            || world.Objects.Entry(actor).Kind != ObjectKind.Combatant)
        {
            return NothingThere;
        }

        // A target passes only when its allegiance shares at least one bit with the mask, so mask
        // 7 admits every side.
        if ((mask & world.CombatRecords.CombatantOf(actor)
            [CombatRecords.Allegiance]) == 0)
        {
            return WrongAllegiance;
        }

        // The cast binds to range before the division, so range is in pixels and footprint
        // distance in sixteen-pixel cells: range 128 allows 8.
        if (world.PathService.FootprintDistance(caster, actor) > (short)range / 16)
        {
            return TooFar;
        }

        var (casterX, casterY) = world.Actors.CachedPosition(caster);
        var (targetX, targetY) = world.Actors.CachedPosition(actor);

        // Sight is tested last, between the two tiles (pixel positions shifted right by four), so
        // a target both too far and hidden reports TooFar.
        return world.Obstructed(casterX >> 4, casterY >> 4, targetX >> 4, targetY >> 4) ? NotInSight : actor;
    }

    public int Legality(int caster, int power, ref int x, ref int y, ref int secondX, ref int secondY)
    {
        var table = targeting.Powers ?? throw new ScriptUnsupportedException("The power table is not loaded.");
        if (power < 0)
        {
            return NothingThere;
        }

        // Magic below spell 138 reads the caster's own level, psionics read discipline 12's level,
        // and anything above casts at sixth level (Game.C:5088-5093).
        var level = (byte)(power < FirstPsionic ? table.Level(caster, power)
            : power < PowerLimit ? CombatStats.ClassLevel(world.Objects, caster, PsionicDiscipline)
            : DefaultLevel);
        // Only the low three allegiance bits reach the mask.
        var allegiance = targeting.AllegianceMask(power, (byte)(Allegiance(caster) & 7));
        var record = new PowerRecord(table.Record(power));
        var kind = record.Kind;

        var range = kind == 6 ? targeting.ReachOf(power, level) : targeting.RangeAtLevel(power, level);
        var reach = targeting.ReachOf(power, level);
        // Outside kind 2 the second reach is zero, so the second point must sit exactly on the
        // first.
        var secondReach = kind == 2 ? reach : 0;

        if (kind is 3 or 4 or 5 or 7 or 8)
        {
            // Creature kinds return the found handle, or a negative code, instead of NoCreature.
            return (CreatureFinder ?? FindCreature)(caster, x, y, range, allegiance);
        }

        var (casterX, casterY) = world.Actors.CachedPosition(caster);

        // Both points are sight-tested from the caster before any distance is measured
        // (Game.C:5121-5125).
        if (world.Obstructed(casterX >> 4, casterY >> 4, x / 16, y / 16) ||
            world.Obstructed(casterX >> 4, casterY >> 4, secondX / 16, secondY / 16))
        {
            return NotInSight;
        }

        if (world.Areas.PixelDistance(casterX, casterY, x, y) > range)
        {
            return TooFar;
        }

        if (world.Areas.PixelDistance(x, y, secondX, secondY) > secondReach)
        {
            return SecondTooFar;
        }

        return NoCreature;
    }

    /// <summary>
    /// Combatant allegiance lives only in the combatant record.
    /// </summary>
    private int Allegiance(int caster) =>
        world.CombatRecords.CombatantOf(caster)[CombatRecords.Allegiance];
}
