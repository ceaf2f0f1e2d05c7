/*
 * Adapts the game world to the combat layer's effect interface: hits and casts go to the world's
 * power system, and effect queries read the world's effect table. Scans start at the actor's first
 * entry of a kind and stop when the owner changes. Strength is the sum of caster levels, and the
 * power number decides how each level is found.
 */
using System;
using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Powers
{
    public sealed class PowerEffects : ICombatEffects
    {
        private readonly GameWorld _world;
        private const int FirstSpellPower = 138;
        private const int SpellSlotsPerMember = 34;

        public PowerEffects(GameWorld world) { _world = world; }

        public bool ApplyHit(in HitInfo hit, ref int damage)
            => _world.Powers.ApplyHit(in hit, ref damage) != PowerResult.None;

        public bool CastPower(in CastRequest request)
            => _world.Powers.Cast(in request) != 0;

        /// <summary>
        /// Ticks every live entry of this kind down by the condition's tick. An entry that reaches
        /// zero is removed, and if it came from a spell power cast by sources 0 to 3, its flag slot
        /// first loses bit 0x02.
        /// </summary>
        public void RemoveEffect(int actor, int kind)
        {
            ActorEffects actorEffects = _world.Effects;
            if (actorEffects == null) return;
            EffectTable effects = actorEffects.Table;

            int index = effects.FindKind((short)actor, (byte)kind);
            while (effects.Owner(index) == actor && index < effects.Count)
            {
                if (effects.Kind(index) != (byte)kind || effects.Countdown(index) == 0) { index++; continue; }

                effects.SetCountdown(index, (byte)(effects.Countdown(index) - Tick(actor, kind)));
                if (effects.Countdown(index) != 0) { index++; continue; }

                short power = effects.Parameter(index);
                short source = effects.Source(index);
                // Slots are laid out 34 per source, so source 2 with power 140 clears bit 0x02 of
                // slot 2 * 34 + 2 = 70.
                if (power >= FirstSpellPower && power < FirstSpellPower + SpellSlotsPerMember && source < 4) _world.CombatState.PowerFlags[source * SpellSlotsPerMember + power - FirstSpellPower] &= 0xFD;
                actorEffects.RemoveSerial((short)actor, effects.Serial(index));
            }
        }

        private int Tick(int actor, int kind) => _world.Powers.ConditionTick((short)actor, (short)kind);

        private int EffectStrengthOf(int actor, int kind) => EffectStrength(actor, kind);

        public void Heal(int actor, int amount) => _world.EffectServices.Heal((short)actor, (short)amount);

        /// <summary>
        /// Returns 0 when there is no effect table, and other kinds within the actor's run add
        /// nothing.
        /// </summary>
        public int EffectStrength(int actor, int kind)
        {
            EffectTable table = _world.Effects?.Table;
            if (table == null) return 0;

            int index = table.FindKind((short)actor, (byte)kind);
            int total = 0;

            for (; table.Owner(index) == actor && index < table.Count; index++)
            {
                if (table.Kind(index) != (byte)kind) continue;
                int source = table.Source(index);
                int power = table.Parameter(index);
                total += CasterLevel(source, power);
            }
            return total;
        }

        /// <summary>
        /// Below 138, returns the best skill among classes whose mask overlaps the power's school
        /// mask. From 138 to 171 it uses class 12, at exactly 190 the best of classes 1 to 4, and
        /// otherwise the highest of three signed bytes at offsets 36 to 38 of the source's record.
        /// </summary>
        internal int CasterLevel(int source, int power)
        {
            ObjectStore roster = _world.Objects;
            if (power < FirstSpellPower)
            {
                ExecutablePowerTable table = _world.PowerTable as ExecutablePowerTable;
                if (table == null || power < 0) return 0;

                uint mask = table.SchoolMask(power);
                int level = 0;
                for (int classId = 1; classId < 20; classId++)
                {
                    if ((table.ClassMask(classId) & mask) == 0) continue;
                    int value = CombatStats.SkillLevel(roster, source, classId);
                    // Classes 13 to 16 count seven lower, so a skill of 10 there competes as 3.
                    if (classId >= 13 && classId <= 16) value -= 7;
                    level = Math.Max(level, value);
                }
                return level;
            }
            if (power < 172)
            {
                return CombatStats.SkillLevel(roster, source, 12);
            }
            if (power == 190)
            {
                int level = 0;
                for (int klass = 1; klass < 5; klass++)
                    level = Math.Max(level, CombatStats.SkillLevel(roster, source, klass));
                return level;
            }

            Span<byte> defaults = _world.CombatRecords.CharacterOf(source);
            int mind = 0;
            for (int i = 0; i < 3; i++) mind = Math.Max(mind, (sbyte)defaults[36 + i]);
            return mind;
        }

        /// <summary>
        /// Yields the low two bits of the record's first byte, 0 to 3, or 4 when the power is -1 or
        /// there is no power table.
        /// </summary>
        public int PowerKind(int power)
        {
            if (power != -1)
            {
                IPowerTable table = _world.PowerTable;
                if (table != null) return table.Record(power)[0] & 3;
            }
            return 4;
        }
    }
    public sealed class NullCorePresentation : ICorePresentation
    {
        public static NullCorePresentation Instance { get; } = new NullCorePresentation();
        public void DamageShown(short damage, short target, ushort mask) {}
        public void TargetShown(short target) {}
    }
}
