/*
 * Resolves spells, psionic powers, direct powers and weapon hits against actors: paying for and
 * rolling a cast, finding the targets in its area, gating, saving, dealing damage and applying the
 * per-power effect. Casts enter through Cast, SpellCast or PsionicCast and reach DirectCastBody.
 * It draws the launch and area visuals, collects targets with TargetList, rolls damage and runs
 * Resolve on each target; combat hits enter through ApplyHit or ApplyToTarget instead. Resolve
 * runs Ineligible, PassesTargetGate and Resists, then Save, AdjustDamage and Dispatch, whose
 * Primary and Secondary switches apply the effect each descriptor carries. Follow-up casts and
 * hits found along the way are pushed onto a six-slot deferred stack, which DirectCast and
 * ApplyToTarget drain after the outer call returns. PsionicRoll carries the last psionic check's
 * roll between PsionicCast and PsychicDefence.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;

namespace DarkSun.Core.World.Powers;

/// <summary>
/// Resolves a power or attack hit: target eligibility, immunity and save checks, the damage,
/// the condition the power applies, and the effect each power number carries.
/// </summary>
public sealed class PowerEngine
{
    /// <summary>
    /// Built on first use by the Outlines property, which hands it RotatePoint and RandomRange, so
    /// the outline shapes use this engine's rotation and dice.
    /// </summary>
    private EffectOutlines? _outlines;

    /// <summary>The handle a summoned helper is placed into.</summary>
    private const int SummonHandle = 4;

    /// <summary>
    /// Class and flag arguments passed to ActorCreation.Create for a summoned helper; SummonRace is
    /// written into the new character record's byte 24, the byte CharacterRace reads.
    /// </summary>
    private const int SummonClass = 4;
    private const int SummonFlags = 6;
    private const byte SummonRace = 14;

    /// <summary>The power-record byte value that marks no effect visual.</summary>
    private const int NoMarkerKind = 255;

    /// <summary>The area shapes an effect visual names.</summary>
    private const int MarkerRectangle = 0, MarkerRing = 1, MarkerSector = 2;

    /// <summary>
    /// Used both as the class number passed to CombatStats.ClassLevel for the psionic cast level
    /// and as the byte offset of the level inside a deferred record.
    /// </summary>
    private const int PsionicDiscipline = 12;
    /// <summary>
    /// Stride of CombatState.PowerFlags: each party member owns 34 flag bytes, one per psionic
    /// index, and PsychicDefence walks the same 34 slots.
    /// </summary>
    private const int FlagsPerMember = 34;
    /// <summary>
    /// Set in a member's power flag byte after a successful check; PsychicDefence only counts
    /// defences whose flag byte carries this bit.
    /// </summary>
    private const int PreparedBit = 2;
    /// <summary>
    /// Psionic index n is cast as descriptor n + 138, and Cast subtracts it back for descriptors
    /// 138 to 171, so descriptor 150 is psionic index 12.
    /// </summary>
    private const int FirstPsionicDescriptor = 138;
    /// <summary>
    /// A psionic record byte 2 equal to this skips marking the power prepared. The same value is
    /// passed as the area index of the hits that DirectCastBody, DrainDeferred, RestScript and
    /// ConditionTick build, and it equals neither of the area-index values PassesTargetGate tests
    /// for (0 and a member index of 0 to 2).
    /// </summary>
    private const int FirstCostlessMark = 99;
    /// <summary>
    /// Message numbers handed to the presentation: too few points, a fumbled or blocked check, and
    /// a failed check.
    /// </summary>
    private const int NotEnoughPoints = 1554;
    private const int CheckFumbled = 1574;
    private const int CheckFailed = 1605;
    /// <summary>
    /// Capacity handed to ShapePoints; the points array holds 256 entries, so the limit leaves room
    /// to spare.
    /// </summary>
    private const int EffectPointLimit = 250;

    /// <summary>
    /// Descriptors from 172 up skip the spell and psionic paths in Cast, are cast at level 6 by
    /// DescriptorLevel, and count as power group 3 in Group.
    /// </summary>
    private const int FirstDirectDescriptor = 172;
    /// <summary>
    /// A descriptor flag under which every target of DirectCastBody fires the attack event and, in
    /// mode 0 or 1, may get its side byte set to 2.
    /// </summary>
    private const int AttackTriggerFlag = 0x4000;

    /// <summary>
    /// Bounds of the pixel area in which LaunchPresentation creates animation objects; a caster
    /// outside them only produces the sounds.
    /// </summary>
    private const int MapWidthPixels = 2048;
    private const int MapHeightPixels = 1568;

    /// <summary>
    /// Power 73 also needs InListedRegion in CastableNow, and an effect of kind 73 on an actor
    /// shifts its saves and damage by one, up or down depending on whether its caster shares the
    /// actor's side byte.
    /// </summary>
    private const int RegionBoundPower = 73;

    private const ushort CombatIconHidden = 0x0029;

    /// <summary>The weapon descriptor — an attack, not a table entry.</summary>
    private const int WeaponBlow = -1;

    /// <summary>The null power number the resolution returns at once for.</summary>
    private const int NullPowerDescriptor = 192;
    /// <summary>
    /// Descriptor accepts only 0 to 195 and throws otherwise; Cast refuses 196 and above through
    /// DescriptorCount before anything is looked up.
    /// </summary>
    private const int PowerLimit = 196;
    /// <summary>
    /// Duration returns this for descriptors whose scale word holds it, and Resolve uses it for
    /// every condition while PassivePower is set.
    /// </summary>
    private const short UnlimitedDuration = -9999;
    private const int DescriptorCount = 196;

    private const int CombatAbility = 34;
    private const int CombatRaiseCounter = 36;
    /// <summary>
    /// Offset 29 of a combatant record is read throughout as its side byte; on a character record
    /// the same offset is the raise count RaiseDead spends and CanRevive tests.
    /// </summary>
    private const int CharacterRaiseCounter = 29;
    private const int CharacterLevel = 36;
    /// <summary>
    /// Bits of DispatchFrame.Pending; Dispatch acts on them once per dispatch, in the order target
    /// recalculation (1), source recalculation (2), target refresh (8), source refresh (4).
    /// </summary>
    private const byte RecalculateTarget = 1;
    private const byte RecalculateSource = 2;
    private const byte RefreshTarget = 8;
    private const byte RefreshSource = 4;
    /// <summary>
    /// Descriptor queued from the target back at its source, at level 6, when the target holds
    /// condition 18 as a hit passes its gate.
    /// </summary>
    private const int ReflectedDescriptor = 78;
    /// <summary>
    /// A descriptor flag that makes Resolve skip the power in modes 0 and 1; as a damage mask it
    /// marks retaliation hits and the siphon's damage.
    /// </summary>
    private const int RetaliationMask = 512;
    private const int GateLevel = 6;
    /// <summary>
    /// Chance out of 100 that condition 25 refuses a short-reach spell and queues a self-cast;
    /// ResistancePercent also adds this value under condition 32.
    /// </summary>
    private const int DeflectChance = 75;
    private const int ItemPriorityThreshold = 6;
    /// <summary>
    /// Combatant record byte holding the score PsychicDefence starts from, less 7.
    /// </summary>
    private const int WisdomOffset = 38;
    /// <summary>
    /// Item word that makes descriptor 195 resisted when it is found on the target's next weapon.
    /// </summary>
    private const int SeenItemType = 30021;
    /// <summary>
    /// Start of the character record's save bytes; Save reads byte 54 plus the column
    /// SaveCategoryMap gives.
    /// </summary>
    private const int SaveBytes = 54;
    /// <summary>
    /// Largest number of owners a visible-object search lists before it stops.
    /// </summary>
    private const int ListLimit = 64;
    /// <summary>
    /// Number of object handles walked by VisibleBox and RotatedRectangle.
    /// </summary>
    private const int Handles = 320;

    /// <summary>
    /// Shared repeat counter for SpellCast and PsionicCast calls that pass none, so the repeat
    /// count of such casts carries over from one call to the next.
    /// </summary>
    private readonly RepeatCounter _dataSegmentCounter;
    private IPowerPresentation _presentation;

    /// <summary>The deferred-call stack's fixed slots.</summary>
    private const int DeferredSlots = 6;

    /// <summary>One deferred call's seed: target, source and descriptor as words, the level as a byte.</summary>
    private const int DeferredRecordSize = 14;

    /// <summary>The descriptor a queued self-cast uses.</summary>
    private const int OverflowDescriptor = 191;

    /// <summary>The null power number a queued null cast uses.</summary>
    private const int NullDescriptor = 192;
    private const int QueuedLevel = 6;
    /// <summary>
    /// Index of the top occupied deferred slot; -1 means the stack is empty, and Push allows at
    /// most index 5.
    /// </summary>
    private sbyte _deferredTop = -1;

    /// <summary>The six seed records, fourteen bytes apart; the damage word is written back after a call.</summary>
    private readonly byte[] _deferredRecords = new byte[DeferredSlots * DeferredRecordSize];
    /// <summary>
    /// Per-slot tag: EnqueueCast writes 0 for a queued cast and EnqueueCore 1 for a queued hit;
    /// DrainDeferred skips any other value.
    /// </summary>
    private readonly ushort[] _deferredTags = new ushort[DeferredSlots];

    /// <param name="world">The session this operates on.</param>
    public PowerEngine(GameWorld world)
    {
        World = world;
        CorePresentation = NullCorePresentation.Instance;
        _dataSegmentCounter = new RepeatCounter();
    }

    /// <summary>Casts a spell: faces the caster toward the second point and casts at the caster's spell level.</summary>
    public short SpellCast(short source, short target, short index, short x1, short y1, short x2, short y2, RepeatCounter? counter, int display)
    {
        // A zero-length aim leaves the facing alone; otherwise the direction from the first point
        // to the second is written into word 56 of the caster's combatant record before the cast.
        if (x1 != x2 || y1 != y2)
        {
            short facing = World.PathService.Builder.Direction(x1, y1, x2, y2);
            CombatRecords.SetWord(World.CombatRecords.CombatantOf(source), 56, facing);
        }

        // The cast level is the power table's level for this caster and index, truncated to a
        // byte; a null counter falls back to the shared counter so the repeat bookkeeping still
        // runs.
        IPowerTable table = World.PowerTable
            ?? throw new ScriptUnsupportedException("The power descriptor table is not loaded.");
        return DirectCast(source, target, index, (byte)table.Level(source, index), x1, y1, x2, y2, counter ?? _dataSegmentCounter, display);
    }

    /// <summary>Casts a psionic power: pays its cost, rolls the check and casts at the psionic class level.</summary>
    public short PsionicCast(short source, short target, short index, short x1, short y1, short x2, short y2, RepeatCounter? counter, int display)
    {
        // Cost and the check are handled only on a first pass. When a counter with a non-zero
        // value is given the cast is a repeat: nothing is charged and the PsionicRoll left by the
        // earlier check decides. The same earlier roll decides when World.Psionics.CanStart
        // refuses.
        CombatRecords records = World.CombatRecords;
        IPowerTable table = World.PowerTable
            ?? throw new ScriptUnsupportedException("The power descriptor table is not loaded.");
        IPowerPresentation present = Presentation;
        int cost = 0;
        if (!(counter != null && counter.Value != 0) && World.Psionics.CanStart(source, index))
        {
            int baseCost;
            // Index 15 costs twice what the target's signed character byte 27 lacks of 24, so a
            // byte of 18 costs 12.
            if (index == 15)
            {
                Span<byte> character = records.CharacterOf(target);
                baseCost = (short)(24 - (sbyte)character[27]) << 1;
            }
            else if (index is 20 or 21)
            {
                // Indexes 20 and 21 cost by the target's highest class level in bands: below 6
                // costs 3, below 11 costs 8, below 16 costs 13, and anything higher 18.
                int highest = CombatStats.HighestLevel(World.Objects, target);
                if (highest < 6)
                {
                    baseCost = 3;
                }
                else if (highest < 11)
                {
                    baseCost = 8;
                }
                else if (highest < 16)
                {
                    baseCost = 13;
                }
                else
                {
                    baseCost = 18;
                }
            }
            else
            {
                // Every other index reads its cost from byte 1 of its psionic record.
                baseCost = table.PsionicRecordByte(index, 1);
            }

            cost = (short)baseCost;
            // A negative cost, which arises when index 15 meets a byte 27 above 24, is treated as
            // free rather than as a refund.
            if (cost < 0)
            {
                cost = 0;
            }

            Span<byte> combat = records.CombatantOf(source);
            // Points are word 2 of the caster's combatant record; too few refuses the cast with 0
            // before any roll, and only party handles below 4 get the message.
            if (CombatRecords.Word(combat, 2) < cost)
            {
                if (source < SummonHandle)
                {
                    present.Message(NotEnoughPoints);
                }

                return 0;
            }

            // The check result is stored in PsionicRoll so that later repeat passes and
            // PsychicDefence can read it.
            PsionicRoll = PsionicCheck(source, index, 0);
            if (PsionicRoll > 0)
            {
                // Only party members get the prepared bit, and only for powers whose record byte 2
                // is not 99; the flag byte sits at member × 34 + index.
                if (table.PsionicRecordByte(index, 2) != FirstCostlessMark && source < SummonHandle)
                {
                    World.CombatState.PowerFlags[source * FlagsPerMember + index] |= PreparedBit;
                }
            }
            else
            {
                if (PsionicRoll == -1)
                {
                    present.Message(CheckFumbled);
                }
                else if (source < SummonHandle)
                {
                    present.Message(CheckFailed);
                }

                // A failed or fumbled check still charges at once half of record byte 1 by integer
                // division, whatever cost was computed above: a byte of 9 charges 4.
                int halfCost = table.PsionicRecordByte(index, 1) / 2;
                CombatRecords.SetWord(combat, 2, CombatRecords.Word(combat, 2) - halfCost);
            }
        }

        // Also reached on repeat passes, so a repeat whose earlier check failed casts nothing and
        // returns 0.
        if (PsionicRoll <= 0)
        {
            return 0;
        }

        // The full cost is taken only on the first pass and only after a successful check; repeat
        // passes are free.
        if (counter == null || counter.Value == 0)
        {
            Span<byte> payer = records.CombatantOf(source);
            CombatRecords.SetWord(payer, 2, CombatRecords.Word(payer, 2) - cost);
        }

        // The cast level is the caster's class level in class 12, and the index is shifted into
        // the psionic descriptor range before DirectCast.
        byte level = (byte)CombatStats.ClassLevel(World.Objects, source, PsionicDiscipline);
        return DirectCast(source, target, index + FirstPsionicDescriptor, level, x1, y1, x2, y2, counter ?? _dataSegmentCounter, display);
    }

    /// <summary>Rolls a psionic check; -1 is a fumble or a blocked power, 0 a failure, else the successful roll.</summary>
    public sbyte PsionicCheck(short source, short power, byte bonus)
    {
        // A power the source does not know fails with 0 before any roll is drawn.
        IPowerTable table = World.PowerTable;
        if (!World.Psionics.Knows(source, power))
        {
            return 0;
        }

        // While any actor holds an effect of kind 30, casting is contested. The holder itself is
        // blocked outright; anyone else must roll a first d20 no higher than their own power
        // level, and is still blocked when a second d20 lands between the first roll and the
        // holder's block score, inclusive.
        int blocker = FirstOwnerOfKind(30);
        if (blocker != 9999)
        {
            if (blocker == source)
            {
                return -1;
            }

            int score = CombatStats.AbilityScore(World.Objects, blocker, 3);
            // Psionic record 32's byte 0, read signed and shifted right by 3, is the holder's
            // modifier; the block score adds ability score 3 and the holder's level in power 32,
            // minus 1. Score 14, byte 0x10 (modifier 2) and level 3 give 18.
            int modifier = (sbyte)table.PsionicRecordByte(32, 0) >> 3;
            short blockScore = (short)(score + modifier + PowerLevelValue(blocker, 32) - 1);
            byte powerLevel = PowerLevelValue(source, power);
            sbyte first = (sbyte)RandomRange(1, 20);
            if (first > powerLevel)
            {
                return -1;
            }

            sbyte second = (sbyte)RandomRange(1, 20);
            if (second <= blockScore && second >= first)
            {
                return -1;
            }
        }

        // Byte 0 of the power's record packs the ability: the low three bits pick which score, and
        // the whole byte read signed and shifted right by 3 is a modifier. Byte 0xF2 picks score 2
        // with modifier -2; with a score of 15, bonus 0 and power level 3 the number to reach is
        // 15.
        byte ability = table.PsionicRecordByte(power, 0);
        sbyte needed = (sbyte)(CombatStats.AbilityScore(World.Objects, source, ability & 7) + bonus + ((sbyte)ability >> 3)
            + PowerLevelValue(source, power) - 1);
        sbyte roll = (sbyte)RandomRange(1, 20);
        // A natural 20 always fails and a natural 1 always succeeds; otherwise the roll must not
        // exceed the number, so against 15 a 12 returns 12 and a 16 returns 0.
        if (roll == 20)
        {
            return 0;
        }

        if (needed < roll && roll != 1)
        {
            return 0;
        }

        return roll;
    }

    /// <summary>
    /// Level of the power for this handle from the spell service, truncated to a byte.
    /// </summary>
    private byte PowerLevelValue(int handle, int power) => (byte)World.Spells.Level(handle, power);

    /// <summary>The owner of the first effect of the kind, or 9999 when none is held.</summary>
    private int FirstOwnerOfKind(int kind)
    {
        // Only the first 192 effect entries are scanned, in table order, so with several holders
        // the one at the lowest index is reported; a world without effects reports none.
        EffectTable? table = World.Effects?.Table;
        if (table == null)
        {
            return 9999;
        }

        for (int index = 0; index < 192; index++)
        {
            if (table.Kind(index) == (byte)kind)
            {
                return table.Owner(index);
            }
        }

        return 9999;
    }

    /// <summary>A roll from low to high inclusive, scaled from the generator's fifteen-bit range.</summary>
    private int RandomRange(int low, int high)
    {
        // The draw is scaled as draw × span / 32768, so for 1 to 20 a draw of 16384 gives 1 + 10 =
        // 11. An empty or inverted range returns low without drawing.
        if ((short)low < (short)high)
        {
            return (short)(low + (short)((long)World.Random.Next() * (short)(high - low + 1) / 32768L));
        }

        return (short)low;
    }

    private EffectOutlines Outlines => _outlines ??= new EffectOutlines(World, RotatePoint, RandomRange);

    /// <summary>Shows a power's effect visual over its area and hands the drawn outline to the presentation.</summary>
    internal void EffectVisualCast(
        IPowerPresentation present, short source, short descriptor, byte level, byte allegiance,
        short sourceX, short sourceY, short x1, short y1, short x2, short y2)
    {
        // Byte 23 of the power record selects the visual row; without one nothing is drawn and no
        // drawing is handed on.
        ReadOnlySpan<byte> record = World.PowerTable.Record(descriptor);
        if (record[23] == NoMarkerKind)
        {
            return;
        }

        present.EffectVisual(descriptor, level, allegiance, sourceX, sourceY, x1, y1, x2, y2);
        sbyte shape = (sbyte)record[23];
        byte[] visual = EffectVisualRow(shape);
        // AreaGeometry gives the size, centre and angle for the aim points, and AreaOffsets turns
        // the size into width, length and offsets, the same steps AreaMarkers and TargetList use.
        int size = AreaGeometry(descriptor, level, source, x1, y1, x2, y2, out short centreX, out short centreY, out int angle);
        (short width, short length, short offsetX, short offsetY) = AreaOffsets(descriptor, size);
        OutlinePoint[] points = new OutlinePoint[256];
        // The arguments come from the visual row: byte 5 bits 2-3 pick the shape, byte 5's high
        // nibble is multiplied by 64, byte 6's low nibble is read signed and multiplied by 64 plus
        // 256 (a nibble of 15 gives 192, a nibble of 1 gives 320), and byte 10's low two bits are
        // passed last.
        int count = Outlines.ShapePoints(
            (byte)((visual[5] >> 2) & 3),
            (short)(((visual[5] >> 4) & 15) << 6),
            (short)((((short)(visual[6] << 12) >> 12) << 6) + 256),
            (short)angle, width, length, offsetX, offsetY, (byte)(visual[10] & 3), points, EffectPointLimit);

        int lifetime;
        // A word of 30000 at bytes 12-13 is kept as the lifetime. Otherwise the lifetime is that
        // word times a dice count: byte 10 bits 2-7 dice of byte 11's low-nibble sides, plus byte
        // 11's high nibble times the level. A word of 10 with 2d4 rolling 5 and a high nibble of 1
        // at level 6 gives 10 × 11 = 110.
        if (BinaryPrimitives.ReadInt16LittleEndian(visual.AsSpan(12)) == 30000)
        {
            lifetime = 30000;
        }
        else
        {
            short repeats = (short)(Dice.Roll(World.Random.Next, (visual[10] >> 2) & 63, visual[11] & 15, 0)
                + (short)(((visual[11] >> 4) & 15) * level));
            lifetime = BinaryPrimitives.ReadUInt16LittleEndian(visual.AsSpan(12)) * repeats;
        }

        World.Engine.View.ScrollStep = 8;
        (short X, short Y)[] outline = points.Take(count).Select(point => (point.X, point.Y)).ToArray();
        present.EffectDrawn(new EffectVisualDrawing(
            descriptor, shape, visual[2] & 15, centreX, centreY, outline,
            BinaryPrimitives.ReadInt16LittleEndian(visual.AsSpan(14)), lifetime,
            BinaryPrimitives.ReadInt16LittleEndian(visual.AsSpan(16)), level, allegiance));
    }

    /// <summary>Shows a flag power and places the creature it summons next to the target point.</summary>
    internal void FlagVisualCast(IPowerPresentation present, short source, short descriptor, short x1, short y1, byte allegiance)
    {
        // The flag visual shows even when no creature follows; the summon goes ahead only when
        // handle 4 is empty, and an occupied slot posts a notice instead.
        present.FlagVisual(descriptor, x1, y1, allegiance);
        if (World.Objects.Entry(SummonHandle).Kind != 0)
        {
            World.Notice(OriginalText.Get(OriginalMessage.SummoningUnanswered));
            return;
        }

        int image = source;

        // Pick rolls one die of the given sides and returns the matching image; a roll outside the
        // list returns the captured fallback, which is still the caster's handle at the time Pick
        // runs.
        int Pick(int sides, params int[] images)
        {
            int roll = Dice.Roll(World.Random.Next, 1, sides);
            if (roll < 1 || roll > images.Length)
            {
                return image;
            }

            return images[roll - 1];
        }

        // Each descriptor with a creature maps to a fixed image or a random pick; any other
        // descriptor keeps the caster's handle as the image number.
        image = descriptor switch
        {
            35 => Pick(3, 269, 150, 279),
            42 => 286,
            49 => Pick(3, 152, 167, 166),
            59 => Pick(4, 176, 175, 173, 164),
            65 => Pick(3, 53, 156, 160),
            66 => 153,
            83 => 239,
            90 => 176,
            91 => 173,
            92 => 164,
            93 => 175,
            106 => 170,
            123 => 177,
            124 => 172,
            125 => 165,
            126 => 174,
            _ => image,
        };

        present.FlagDrawn(descriptor, image, x1, y1, allegiance);
        // The search starts from the target point's tile (pixels divided by 16); when no tile is
        // found nothing is created and no notice is posted.
        if (!new PlacementSearch(() => World.Map, World.Engine.View, null)
            .Find(x1 / 16, y1 / 16, 0, false, 0, out int column, out int row))
        {
            return;
        }

        ActorCreation? creation = World.Creation;
        // A missing creation service or a negative result from Create also leaves the slot empty
        // without a notice.
        if (creation == null || creation.Create(image, SummonHandle, column, row, 0, SummonClass, SummonFlags) < 0)
        {
            return;
        }

        // The helper's combatant side byte is set to 1; its character record gets byte 60 set to 1
        // and race 14, and it is then given order 11 toward the selected actor.
        World.CombatRecords.Combatant(SummonHandle)[CharacterRaiseCounter] = 1;
        Span<byte> character = World.CombatRecords.Character(SummonHandle);
        character[60] = 1;
        character[24] = SummonRace;
        World.IssueOrder(SummonHandle, 11, World.Registers.SelectedActor, 0);
    }

    /// <summary>The outline points that mark a power's area while it is being aimed.</summary>
    internal int AreaMarkers(
        short descriptor, short source, short x1, short y1, short x2, short y2, short spacing, Span<OutlinePoint> list, short room)
    {
        // An attack (-1) and targeting types 3 to 5, 7 and 8 in record byte 12 show no markers.
        if (descriptor == -1)
        {
            return 0;
        }

        ReadOnlySpan<byte> record = World.PowerTable.Record(descriptor);
        byte targeting = record[12];
        if (targeting is (>= 3 and <= 5) or 7 or 8)
        {
            return 0;
        }

        // The level used for the area size is the one the caster would cast at, from
        // DescriptorLevel, so the markers grow with the caster's level as the real area does.
        byte level = DescriptorLevel(source, descriptor);
        int size = AreaGeometry(descriptor, level, source, x1, y1, x2, y2, out short centreX, out short centreY, out int angle);
        (short width, short length, short offsetX, short offsetY) = AreaOffsets(descriptor, size);
        short turn = (short)angle;
        // The usable room is the smaller of the requested room and the list length, and never
        // below 0.
        int limit = Math.Clamp(room, 0, list.Length);
        int count;
        // A power without a visual gets a full ring only when its reach at level one is non-zero.
        // Otherwise the visual's shape bits (byte 5 bits 2-3) pick rectangle, ring or sector, and
        // the fourth value shows nothing.
        if (record[23] == NoMarkerKind)
        {
            count = World.Targeting.ReachOf(descriptor, 1) != 0
                ? Outlines.FullRingPoints(turn, width, length, offsetX, offsetY, spacing, list, (short)limit)
                : 0;
        }
        else
        {
            count = ((EffectVisualRow((sbyte)record[23])[5] >> 2) & 3) switch
            {
                MarkerRectangle => Outlines.RectangleOutline(turn, width, length, offsetX, offsetY, spacing, list.Slice(0, limit)),
                MarkerRing => Outlines.FullRingPoints(turn, width, length, offsetX, offsetY, spacing, list, (short)limit),
                MarkerSector => SectorMarkers(turn, width, length, offsetX, offsetY, spacing, list, limit),
                _ => 0,
            };
        }

        // AreaGeometry may move the centre away from the first point, and then every point moves
        // by centre minus first point: with centre (100,60) and first point (90,60) each point
        // moves 10 to the right.
        if (x1 != centreX || y1 != centreY)
        {
            short shiftX = (short)(x1 - centreX);
            short shiftY = (short)(y1 - centreY);
            for (int point = 0; point < count; point++)
            {
                list[point] = new OutlinePoint((short)(list[point].X - shiftX), (short)(list[point].Y - shiftY));
            }
        }

        return count;
    }

    /// <summary>The arc and the two edges of a sector's outline.</summary>
    private int SectorMarkers(short turn, short width, short length, short offsetX, short offsetY, short spacing, Span<OutlinePoint> list, int room)
    {
        // The half-angle is the angle to the point (length/2, -width) on the 256-step circle; the
        // arc runs from turn minus half to turn plus half, wrapped to 0-255, so turn 10 with half
        // 20 spans 246 to 30.
        int half = World.Areas.Angle(0, 0, (short)(length / 2), (short)-width);
        short from = (short)((256 - half + turn) & 0xff);
        short to = (short)((half + turn) & 0xff);
        int count = Outlines.RingPoints(from, to, 0, width, width, offsetX, offsetY, spacing, list, (short)room);
        // The two radial edges are appended after the arc, each into the room still left, so the
        // three parts share one list and the total counts all of them.
        count += Outlines.EdgePoints(from, (short)(width / 2), 0, 0, 0, spacing, list.Slice(count, room - count));
        return count + Outlines.EdgePoints(to, (short)(width / 2), 0, 0, 0, spacing, list.Slice(count, room - count));
    }

    /// <summary>Applies a combat hit through the power resolution.</summary>
    public PowerResult ApplyHit(in HitInfo hit, ref int damage)
    {
        // The combat hit's fields are narrowed to the power model's shorts and bytes and the
        // damage travels as an unsigned word; on return the adjusted damage is written back as a
        // short.
        ushort working = (ushort)damage;
        PowerHit powerHit = new(
            (short)hit.Target, (short)hit.Attacker, (short)hit.Power, (ushort)hit.Flags, (ushort)hit.DoubledDamage,
            (byte)(hit.Ranged ? 1 : 0), (short)hit.FlankBits, (short)hit.Distance, (byte)hit.Swing,
            (byte)hit.AttackerLevel, (byte)hit.AttackerAllegiance, false);
        PowerResult result = ApplyToTarget(in powerHit, ref working);
        damage = (short)working;
        return result;
    }

    /// <summary>Applies a power a script casts during rest.</summary>
    public PowerResult RestScript(short descriptor, short target, short caster, byte ability)
    {
        ushort damage = 0;
        // The allegiance is the low three bits of the caster's side byte and damage starts at 0,
        // so only the power's condition and effects act unless AdjustDamage raises it. Area index
        // 99 keeps the trait follow-ups in PassesTargetGate from queuing.
        byte allegiance = (byte)(Records.CombatantOf(caster)[CharacterRaiseCounter] & 7);
        PowerHit hit = new(target, caster, descriptor, 0, 0, 0, 0, 8, FirstCostlessMark, ability, allegiance, false);
        return ApplyToTarget(in hit, ref damage);
    }

    /// <summary>A condition's per-round effect; kind 1 deals 2d4 through descriptor 18.</summary>
    public int ConditionTick(short actor, short kind)
    {
        // The 2d4 is rolled for every kind, but only kind 1 uses it: a self-hit through descriptor
        // 18 at the effect's strength as level, with mask 0x40, helpless-target damage 8 and
        // allegiance 7. The return is 1 for every kind.
        ushort damage = (ushort)Dice.Roll(World.Random.Next, 2, 4);
        if (kind == 1)
        {
            byte strength = (byte)World.CombatEffects.EffectStrength(actor, kind);
            PowerHit hit = new(actor, actor, 18, 0x40, 8, 0, 2, 8, FirstCostlessMark, strength, 7, false);
            ApplyToTarget(in hit, ref damage);
        }

        return 1;
    }

    /// <summary>The presentation casts draw through; null falls back to the silent one.</summary>
    public IPowerPresentation Presentation
    {
        get => _presentation ?? NullPowerPresentation.Instance;
        set
        {
            // Setting also replaces CorePresentation, so both properties refer to the same object
            // after a set; null falls back to the silent presentation for both.
            _presentation = value ?? NullPowerPresentation.Instance;
            CorePresentation = _presentation;
        }
    }

    /// <summary>Called for each object a dispelling power removes effects from.</summary>
    public Action<int, int>? EffectObjectRemoval { get; set; }

    /// <summary>Casts by descriptor range: direct, psionic or spell.</summary>
    public short Cast(in CastRequest request)
    {
        // Ranges decide the path: 196 and above cast nothing; a non-zero Auxiliary or 172 to 195
        // go straight to DirectCast at the request's level; 138 to 171 become psionic index
        // descriptor minus 138; the rest are spells. Descriptor 150 casts psionic index 12.
        short descriptor = (short)request.Descriptor;
        if (descriptor >= DescriptorCount)
        {
            return 0;
        }

        short source = (short)request.Source;
        short target = (short)request.Target;
        short x1 = (short)request.X1;
        short y1 = (short)request.Y1;
        short x2 = (short)request.X2;
        short y2 = (short)request.Y2;
        if (request.Auxiliary != 0 || descriptor >= FirstDirectDescriptor)
        {
            return DirectCast(source, target, descriptor, request.Level, x1, y1, x2, y2, request.Counter, request.Display);
        }

        if (descriptor >= FirstPsionicDescriptor)
        {
            return PsionicCast(source, target, (short)(descriptor - FirstPsionicDescriptor), x1, y1, x2, y2, request.Counter, request.Display);
        }

        return SpellCast(source, target, descriptor, x1, y1, x2, y2, request.Counter, request.Display);
    }

    /// <summary>Casts and then runs the queued follow-up calls.</summary>
    public short DirectCast(int source, int target, int descriptor, byte level, int x1, int y1, int x2, int y2, RepeatCounter? counter, int display)
    {
        // The deferred stack is drained only after the whole cast body, every target included, has
        // returned, so follow-ups queued by any target run afterwards, newest first.
        short repeat = DirectCastBody(source, target, descriptor, level, x1, y1, x2, y2, counter, display);
        DrainDeferred();
        return repeat;
    }

    /// <summary>Shows the cast, resolves it on every target and returns whether the cast repeats.</summary>
    public short DirectCastBody(int source, int target, int descriptor, byte level, int x1, int y1, int x2, int y2, RepeatCounter? counter, int display)
    {
        IPowerPresentation present = Presentation;
        IPowerTable table = World.PowerTable
            ?? throw new ScriptUnsupportedException("The power descriptor table is not loaded.");
        short caster = (short)source;
        short power = (short)descriptor;
        short fromX = (short)x1;
        short fromY = (short)y1;
        short toX = (short)x2;
        short toY = (short)y2;
        ushort auxiliary = 0;
        short impactX, impactY;
        // With a target handle, the impact point is the target's position (record words at 3 and
        // 5) plus half its signed bytes 18 and 19, and both aim points collapse onto it. Without
        // one the impact is the midpoint of the two points: (100,40) and (140,80) give (120,60).
        if ((short)target != -1)
        {
            Span<byte> actor = World.Actors.RecordBytes(target);
            impactX = (short)(BinaryPrimitives.ReadInt16LittleEndian(actor[3..]) + (sbyte)actor[18] / 2);
            impactY = (short)(BinaryPrimitives.ReadInt16LittleEndian(actor[5..]) + (sbyte)actor[19] / 2);
            fromX = toX = impactX;
            fromY = toY = impactY;
        }
        else
        {
            impactX = (short)((short)(fromX + toX) / 2);
            impactY = (short)((short)(fromY + toY) / 2);
        }

        (ushort sourceXu, ushort sourceYu) = World.Actors.CachedPosition(source);
        short sourceX = (short)sourceXu;
        short sourceY = (short)sourceYu;
        ushort flags = new PowerDescriptor(table.Record(power)).Flags;
        // A negative source casts with allegiance 7; otherwise the raw side byte is used, and the
        // targeting mask later takes its low three bits.
        byte allegiance = source < 0 ? (byte)7 : World.CombatRecords.CombatantOf(source)[CharacterRaiseCounter];

        // With display 0 only the power's sound plays: no launch animation, effect visual or flag
        // summon.
        if (display == 0)
        {
            present.Sound(new PowerDescriptor(table.Record(power)).Sound);
        }
        else
        {
            LaunchPresentation(present, table, power, source, sourceX, sourceY, impactX, impactY);
            PowerDescriptor record = new(table.Record(power));
            present.Sound(record.Sound);
            // A descriptor with an effect visual draws it; only one without a visual can run the
            // flag summon, and only when descriptor flag bit 1 is set.
            if (record.EffectVisual != -1)
            {
                EffectVisualCast(present, caster, power, level, allegiance, sourceX, sourceY, fromX, fromY, toX, toY);
            }
            else if ((flags & 1) != 0)
            {
                FlagVisualCast(present, caster, power, fromX, fromY, allegiance);
            }

            // When the visual row's type nibble (byte 2, low four bits) is not 1, the cast ends
            // after drawing: no targets are collected, no damage is rolled and CloseCast gets
            // result 0.
            if (record.EffectVisual != -1 && (EffectVisualRow(record.EffectVisual)[2] & 15) != 1)
            {
                return CloseCast(present, caster, power, counter, 0);
            }
        }

        List<int> targets;
        // A given target is used without filtering here; Ineligible applies the same race and side
        // rules during Resolve. An area cast lists targets by the allegiance mask, and Filter
        // drops those the rules refuse.
        if ((short)target != -1)
        {
            targets = [target];
        }
        else
        {
            byte allegianceMask = World.Targeting.AllegianceMask(power, (byte)(allegiance & 7));
            targets = TargetList(caster, power, fromX, fromY, allegianceMask, false);
        }

        int result = 0;
        foreach (int hitTarget in targets)
        {
            (ushort targetX, ushort targetY) = World.Actors.CachedPosition(hitTarget);
            // Each target gets its own distance from the caster and its own damage roll; auxiliary
            // is passed by reference, so it holds the maximum of the latest roll that had dice.
            short distance = (short)World.Areas.PixelDistance(sourceX, sourceY, (short)targetX, (short)targetY);
            ushort damage = RollDamageKeeping(power, level, ref auxiliary);
            ushort hitMask = new PowerDescriptor(table.Record(power)).DamageMask;
            PowerHit hit = new((short)hitTarget, caster, power, hitMask, auxiliary, 0, 0, distance, FirstCostlessMark, level, allegiance, false);
            // Each target's result replaces the previous one, so CloseCast sees only the last
            // target's result.
            result = (byte)Resolve(in hit, ref damage);
            if ((flags & AttackTriggerFlag) != 0)
            {
                // In mode 0 or 1, a party caster (handle below 4) hitting a handle above 4 sets
                // the target's side byte to 2 and moves the mode to 1; handle 4, the summon slot,
                // is not changed.
                if (World.Registers.Mode is 0 or 1 && hitTarget > 4 && caster < 4)
                {
                    World.CombatRecords.CombatantOf(hitTarget)[CharacterRaiseCounter] = 2;
                    World.Registers.Mode = 1;
                }

                World.Attacks.AttackEvent.Invoke(caster, hitTarget);
            }
        }

        ushort damageMask = new PowerDescriptor(table.Record(power)).DamageMask;
        // Descriptors 26, 98 and 194, and any power whose mask has bit 2, also search the visible
        // objects in the same area and report each owner to EffectObjectRemoval; with no handler
        // set nothing happens.
        if (power is 26 or 98 or 194 || (damageMask & 2) != 0)
        {
            byte removalMask = World.Targeting.AllegianceMask(power, (byte)(allegiance & 7));
            foreach (int removed in TargetList(caster, power, fromX, fromY, removalMask, true))
            {
                EffectObjectRemoval?.Invoke(removed, 0);
            }
        }

        return CloseCast(present, caster, power, counter, result);
    }

    /// <summary>Ends a cast and advances its repeat counter; 1 means the cast repeats.</summary>
    private short CloseCast(IPowerPresentation present, short source, short descriptor, RepeatCounter? counter, int result)
    {
        // The presentation is pumped once before the damage step and twice after it. When bit 0 of
        // the result is set, the caster's invisibility is broken and the after-damage step runs.
        present.Pump();
        if ((result & 1) != 0)
        {
            World.Rules.BreakInvisibility(source, descriptor);
            present.AfterDamage(source, descriptor);
        }

        present.Pump();
        present.Pump();
        if (counter == null)
        {
            return 0;
        }

        // The repeat total is record byte 0 bits 2-7, and the counter counts the passes already
        // repeated. With bits giving 3, the counter goes 0 to 1 and 1 to 2 returning 1, then
        // resets to 0 returning 0, so a caller that recasts while 1 comes back runs the power
        // three times.
        int repeats = ((World.PowerTable.Record(descriptor)[0] >> 2) & 63) - 1;
        if (counter.Value < repeats)
        {
            counter.Value++;
            return 1;
        }

        counter.Value = 0;
        return 0;
    }

    /// <summary>Plays a power's launch animation and its projectile toward the impact point.</summary>
    private void LaunchPresentation(
        IPowerPresentation present, IPowerTable table, short descriptor, int source, short px, short py, short impactX, short impactY)
    {
        PowerDescriptor record = new(table.Record(descriptor));
        Span<byte> actor = World.Actors.RecordBytes(source);
        bool onMap = px >= 0 && px < MapWidthPixels && py >= 0 && py < MapHeightPixels;
        short launch = record.LaunchAnimation;
        // Both parts need presentation mode 1. In it the sounds play wherever the caster stands,
        // but objects are created only when the caster's cached position lies inside the map
        // bounds.
        if (launch != -1 && present.Mode == 1)
        {
            present.Sound(record.LaunchSound);
            if (onMap)
            {
                present.BeginAnimation();
                // The launch object is placed two pixels below the caster and given the caster
                // record's byte 13; a negative handle means creation failed, and nothing plays.
                int handle = present.CreateObject(launch, px, py + 2, actor[13]);
                if (handle > -1)
                {
                    present.PlayObject(handle);
                }

                present.EndAnimation();
            }
        }

        if (record.Projectile != NoMarkerKind && present.Mode == 1)
        {
            present.Sound(record.ProjectileSound);
            if (onMap)
            {
                present.BeginAnimation();
                // The projectile starts above the caster by signed byte 13 plus half of signed
                // byte 19 less 3: bytes of 10 and 9 lift it 10 + 3 = 13 pixels.
                int lift = (sbyte)actor[13] + ((sbyte)actor[19] - 3) / 2;
                int projectile = present.CreateObject(table.ProjectileImage((sbyte)record.Projectile), px, py - lift, 0);
                if (projectile > -1)
                {
                    present.StartImpact(projectile, impactX, impactY);
                    present.PlayObject(projectile);
                }

                present.EndAnimation();
            }
        }
    }

    /// <summary>The eighteen bytes of an effect visual row.</summary>
    private byte[] EffectVisualRow(int selector) =>
        Enumerable.Range(0, 18).Select(offset => Gate.VisualByte(selector, offset)).ToArray();

    /// <summary>Whether a member may cast the power now.</summary>
    public bool CastableNow(int member, int power)
    {
        // Party handles skip the book check entirely while the book is unlimited, including the
        // region rule for power 73; everyone else needs the power in the book.
        if ((short)member < SummonHandle && World.CombatAi.Book.PartyUnlimited)
        {
            return true;
        }

        if (!World.CombatAi.Book.Holds(member, power))
        {
            return false;
        }

        return power != RegionBoundPower || InListedRegion();
    }

    public ICorePresentation CorePresentation { get; set; }

    /// <summary>When set, the conditions powers apply last without limit.</summary>
    public bool PassivePower { get; set; }

    /// <summary>Resolves a hit and then runs the queued follow-up calls.</summary>
    public PowerResult ApplyToTarget(in PowerHit hit, ref ushort damage)
    {
        // Effects 23 and 24 come off the source before resolving whenever the descriptor is
        // melee-like or NullDamagePointer is false; the hits built in this class all pass false.
        if (IsMeleeDescriptor(hit.Descriptor) || !hit.NullDamagePointer)
        {
            World.CombatEffects.RemoveEffect(hit.Source, 23);
            World.CombatEffects.RemoveEffect(hit.Source, 24);
        }

        PowerResult result = Resolve(in hit, ref damage);
        DrainDeferred();
        return result;
    }

    /// <summary>
    /// The repeat info's low two bits equal to 0 or 2 count as melee; an attack (-1) does not, and
    /// Descriptor throws for numbers outside the table.
    /// </summary>
    private bool IsMeleeDescriptor(short descriptor) =>
        descriptor != -1 && (Descriptor(descriptor).RepeatInfo & 3) is 0 or 2;

    /// <summary>Resolves one hit: the gates, the save, the condition, the damage and the power's effect.</summary>
    public PowerResult Resolve(in PowerHit hit, ref ushort damage)
    {
        CombatRecords records = Records;
        short target = hit.Target;
        short source = hit.Source;
        short descriptor = hit.Descriptor;
        PowerResult result = PowerResult.None;
        ObjectKind kind = records.Kind(target);
        // A combatant whose record word 22 reads 41 is not affected at all and gets no sound. The
        // gates that follow stop at the first refusal, and a refusal by Ineligible also skips the
        // side effects PassesTargetGate would have, such as consuming condition 2 or queuing a
        // reflection.
        if (kind == ObjectKind.Combatant && (ushort)CombatRecords.Word(records.CombatantOf(target), 22) == 41)
        {
            return result;
        }

        if (descriptor == NullPowerDescriptor)
        {
            return result;
        }

        // Items skip every gate and save: any damage is applied unchanged and reported.
        if (kind == ObjectKind.Item)
        {
            if (damage > 0)
            {
                World.Damage.Apply(target, (short)damage);
                result = PowerResult.Damage;
            }

            return result;
        }

        bool attack = descriptor == -1;
        // Powers carrying the retaliation flag do nothing in modes 0 and 1.
        if (!attack && (Descriptor(descriptor).Flags & RetaliationMask) != 0 && World.Registers.Mode is 0 or 1)
        {
            return result;
        }

        ActorConditions targetConditions = World.ConditionsOf(target);
        ActorConditions sourceConditions = World.ConditionsOf(source);
        short condition = 0;
        short duration = 0;
        if (!attack)
        {
            condition = Descriptor(descriptor).Condition;
            // The duration is rolled once here, before the gates, so the same value serves the
            // condition below and every effect Dispatch applies.
            duration = PassivePower ? UnlimitedDuration : Duration(descriptor, hit.Level);
        }

        bool saved = false;
        // Resists may replace this with the share of damage that gets through; 100 stands for the
        // whole hit.
        uint percent = 100;
        if (Ineligible(target, source, targetConditions, descriptor, hit.Argument7, hit.Argument8)
            || !PassesTargetGate(target, source, targetConditions, sourceConditions, descriptor, hit.DamageMask, damage,
                hit.Distance, hit.Argument10, hit.Level, hit.SourceAllegiance)
            || Resists(target, targetConditions, descriptor, hit.DamageMask, ref percent, hit.Level))
        {
            return Finish(in hit, result);
        }

        if (!attack)
        {
            ushort flags = Descriptor(descriptor).Flags;
            // Attacks never save. A save halves the share, or zeroes it when descriptor flag
            // 0x8000 is set. A failed save (or no save at all) applies the power's condition,
            // first removing any condition of that kind unless the duration scale is -1.
            saved = Save(target, source, descriptor, hit.Level);
            if (saved)
            {
                percent = (flags & 0x8000) != 0 ? 0u : percent >> 1;
            }
            else if (condition != 0)
            {
                ActorEffects effects = World.Effects
                    ?? throw new ScriptUnsupportedException("The actors' effects are not held by this world.");
                if (Descriptor(descriptor).DurationScale != -1)
                {
                    effects.RemoveKind(target, (byte)condition);
                }

                effects.ApplyChecked(target, source, descriptor, (sbyte)condition, duration, 0);
                result |= PowerResult.Effect;
            }
        }

        damage = AdjustDamage(damage, hit.DamageAuxiliary, target, source, targetConditions, hit.DamageMask, descriptor, (short)(saved ? 1 : 0));
        // The share applies after AdjustDamage: 20 damage that was saved against, with a 50
        // percent share, becomes 20 × 25 / 100 = 5.
        damage = (ushort)(damage * percent / 100u);
        if (damage > 0)
        {
            result |= PowerResult.Damage;
            PresentDamage(target, descriptor, hit.DamageMask, damage);
        }

        short impact = attack ? (short)-1 : ImpactAnimation(descriptor);
        Dispatch(target, source, targetConditions, descriptor, (byte)(saved ? 1 : 0), ref result, hit.Level, hit.SourceAllegiance, duration);
        // An effect without damage plays the power's sound and, in scene mode 1, the impact
        // animation at the target unless its actor flags carry 0x80; in other scene modes the core
        // presentation is told instead. Damage already showed itself through PresentDamage.
        if ((result & PowerResult.Effect) != 0 && (result & PowerResult.Damage) == 0)
        {
            if (!attack)
            {
                World.CombatHost.Sound(Descriptor(descriptor).Sound);
            }

            if (World.SceneMode == 1)
            {
                ActorTable actors = World.Actors;
                if (impact != -1 && (actors.Flags(target) & 0x80) == 0)
                {
                    (ushort impactX, ushort impactY) = actors.CachedPosition(target);
                    World.Engine.View.CreateAnimateRemove(impact, impactX, impactY, target < SummonHandle ? 1 : 0);
                }
            }
            else
            {
                CorePresentation.TargetShown(target);
            }
        }

        return Finish(in hit, result);
    }

    /// <summary>Plays an attack's hit or miss sound.</summary>
    private PowerResult Finish(in PowerHit hit, PowerResult result)
    {
        // Only attacks make a sound here: a hit plays the target character's word 66, or 4 when
        // that is 0, and a miss or a refused attack plays 5.
        if (hit.Descriptor == -1)
        {
            if ((result & PowerResult.Damage) != 0)
            {
                short hitSound = CombatRecords.Word(Records.CharacterOf(hit.Target), 66);
                World.CombatHost.Sound(hitSound != 0 ? hitSound : 4);
            }
            else
            {
                World.CombatHost.Sound(5);
            }
        }

        return result;
    }

    /// <summary>The animation shown on an affected target, from the descriptor or its effect visual.</summary>
    private short ImpactAnimation(short descriptor)
    {
        // The descriptor's own impact wins; otherwise bytes 3 and 4 of its visual row form a
        // little-endian animation number, and no visual means no animation.
        PowerDescriptor record = Descriptor(descriptor);
        if (record.Impact != -1)
        {
            return record.Impact;
        }

        sbyte visual = record.EffectVisual;
        if (visual == -1)
        {
            return -1;
        }

        return (short)(Gate.VisualByte(visual, 3) | Gate.VisualByte(visual, 4) << 8);
    }

    /// <summary>The duration of the condition a power applies at the given level.</summary>
    public short Duration(short descriptor, byte level)
    {
        // Attacks have no duration, and levels below 1 count as 1.
        if (descriptor == -1)
        {
            return 0;
        }

        if (level < 1)
        {
            level = 1;
        }

        PowerDescriptor record = Descriptor(descriptor);
        if (record.DurationScale == UnlimitedDuration)
        {
            return UnlimitedDuration;
        }

        // The result is scale × (dice + word 5 × (level + bonus) / divisor). The divisor is byte
        // 29's low three bits, with 0 counting as 1; the bonus is byte 30's high nibble read
        // signed; the dice are byte 4's low-nibble count of high-nibble sides. Word 10, level 6,
        // byte 30 of 0x20, divisor 2 and 1d6 rolling 3 at scale 1 give 3 + 40 = 43.
        int divisor = record.Bytes[29] & 7;
        if (divisor < 1)
        {
            divisor = 1;
        }

        int levelBonus = (short)(record.Bytes[30] << 8) >> 12;
        int scaled = (ushort)record.Word(5) * (level + levelBonus) / divisor;
        int rolled = Dice.Roll(World.Random.Next, record.Bytes[4] & 15, (record.Bytes[4] >> 4) & 15, 0);
        int total = record.DurationScale * (rolled + scaled);
        // Totals above 32767 are capped there.
        return (short)(total > 32767 ? 32767 : total);
    }

    /// <summary>Shows and applies damage to a target.</summary>
    public void PresentDamage(short target, short descriptor, ushort mask, ushort damage)
    {
        // A power whose level-one reach exceeds 8 adds 1000 to non-zero damage against a target
        // with trait 23. Effect 2 is then removed whatever the damage.
        if (damage != 0 && descriptor != -1 && World.Targeting.ReachOf(descriptor, 1) > 8 && World.Rules.Trait(target, 23))
        {
            damage += 1000;
        }

        World.CombatEffects.RemoveEffect(target, 2);
        // Scene mode 1 shows the amount together with the mask; other modes only mark the target.
        // The damage is applied after it is shown.
        if (World.SceneMode == 1)
        {
            CorePresentation.DamageShown((short)damage, target, mask);
        }
        else
        {
            CorePresentation.TargetShown(target);
        }

        World.Damage.Apply(target, (short)damage);
    }

    /// <summary>The session this operates on.</summary>
    public GameWorld World { get; }

    /// <param name="descriptor">The power descriptor number.</param>
    public PowerDescriptor Descriptor(int descriptor)
    {
        // The table must be loaded and the number in 0 to 195; both failures throw rather than
        // return a default record.
        IPowerTable? table = World.PowerTable
            ?? throw new ScriptUnsupportedException("The power descriptor table is not loaded.");
        return descriptor < 0 || descriptor >= PowerLimit
            ? throw new ScriptUnsupportedException($"Descriptor {descriptor} is outside the table.")
            : new PowerDescriptor(table.Record(descriptor));
    }

    /// <summary>The combatant roster behind the hit model's samples.</summary>
    private CombatRecords Records => World.CombatRecords;

    /// <summary>
    /// These accessors expose the stack; setting a tag to anything but 0 or 1 makes DrainDeferred
    /// skip that slot.
    /// </summary>
    public int DeferredTop => _deferredTop;
    public ushort DeferredTag(int slot) => _deferredTags[slot];
    public void SetDeferredTag(int slot, ushort tag) => _deferredTags[slot] = tag;

    /// <summary>One queued call's record.</summary>
    /// <returns>The seed: target, source, descriptor as words, then the level byte.</returns>
    public System.ReadOnlySpan<byte> DeferredRecord(int slot) =>
        _deferredRecords.AsSpan(slot * DeferredRecordSize, DeferredRecordSize);

    /// <summary>Queues a follow-up cast.</summary>
    public void EnqueueCast(short target, short source, short descriptor, byte level)
    {
        // Push either grows the stack or throws, so the slot written below is always the new top.
        // Only the first six bytes and the level are written; the other bytes keep what the slot
        // held before.
        if (!Push(source))
        {
            return;
        }

        _deferredTags[_deferredTop] = 0;
        Span<byte> record = Slot(_deferredTop);
        // Layout: target at byte 0, source at 2, descriptor at 4, as little-endian words, and the
        // level at byte 12.
        BinaryPrimitives.WriteInt16LittleEndian(record, target);
        BinaryPrimitives.WriteInt16LittleEndian(record[2..], source);
        BinaryPrimitives.WriteInt16LittleEndian(record[4..], descriptor);
        record[PsionicDiscipline] = level;
    }

    /// <summary>Queues a follow-up hit with its mask, damage, distance and allegiance.</summary>
    public void EnqueueCore(
        short target, short source, short descriptor, ushort mask, ushort damage,
        short distance, byte level, byte allegiance)
    {
        if (!Push(source))
        {
            return;
        }

        // A queued hit also stores the mask at 6, the damage at 8, the distance at 10 and the
        // allegiance at 13; DrainDeferred passes twice the stored damage as the helpless-target
        // damage.
        _deferredTags[_deferredTop] = 1;
        Span<byte> record = Slot(_deferredTop);
        BinaryPrimitives.WriteInt16LittleEndian(record, target);
        BinaryPrimitives.WriteInt16LittleEndian(record[2..], source);
        BinaryPrimitives.WriteInt16LittleEndian(record[4..], descriptor);
        BinaryPrimitives.WriteUInt16LittleEndian(record[6..], mask);
        BinaryPrimitives.WriteUInt16LittleEndian(record[8..], damage);
        BinaryPrimitives.WriteInt16LittleEndian(record[10..], distance);
        record[PsionicDiscipline] = level;
        record[13] = allegiance;
    }

    /// <summary>Queues the self-cast descriptor on the target.</summary>
    public void QueueSelfCast(short target) => EnqueueCast(target, target, OverflowDescriptor, QueuedLevel);

    /// <summary>Queues the null power number from the source onto the target.</summary>
    public void QueueNullCast(short target, short source) => EnqueueCast(target, source, NullDescriptor, QueuedLevel);

    /// <summary>Queues a cast only when the source carries the trait.</summary>
    public void EnqueueIfTrait(short target, short source, int kind, short descriptor)
    {
        // The follow-up is cast at the source's highest class level.
        if (World.Rules.Trait(source, (byte)kind))
        {
            EnqueueCast(target, source, descriptor, (byte)CombatStats.HighestLevel(World.Objects, source));
        }
    }

    /// <summary>Runs the queued calls from the top of the stack down.</summary>
    public void DrainDeferred()
    {
        // Slots run newest first; each slot is popped before its call, so calls it queues run next.
        while (_deferredTop > -1)
        {
            sbyte slot = _deferredTop--;
            Span<byte> seed = Slot(slot);
            short target = BinaryPrimitives.ReadInt16LittleEndian(seed);
            short source = BinaryPrimitives.ReadInt16LittleEndian(seed[2..]);
            short descriptor = BinaryPrimitives.ReadInt16LittleEndian(seed[4..]);
            byte level = seed[PsionicDiscipline];
            (ushort targetX, ushort targetY) = World.Actors.CachedPosition(target);

            // EnqueueCast tags a slot 0 and EnqueueCore tags it 1; SetDeferredTag may change it
            // afterwards. Tag 0 casts, tag 1 resolves a hit, and any other tag is skipped.
            if (_deferredTags[slot] == 0)
            {
                // A queued cast aims both points at the target's cached position and runs without
                // a counter and with display 1, so it draws its visuals and searches its area like
                // a fresh cast.
                DirectCastBody(source, target, descriptor, level, targetX, targetY, targetX, targetY, null, 1);
                continue;
            }

            if (_deferredTags[slot] != 1)
            {
                continue;
            }

            ushort mask = BinaryPrimitives.ReadUInt16LittleEndian(seed[6..]);
            ushort damage = BinaryPrimitives.ReadUInt16LittleEndian(seed[8..]);
            short distance = BinaryPrimitives.ReadInt16LittleEndian(seed[10..]);
            byte allegiance = seed[13];
            // The queued hit is rebuilt with area index 99, so it queues no trait follow-ups of
            // its own.
            PowerHit hit = new(target, source, descriptor, mask, (ushort)(damage << 1), 0, 0, distance,
                FirstCostlessMark, level, allegiance, false);
            Resolve(in hit, ref damage);
            // Resolve may change the damage, so the adjusted value is written back into bytes 8-9
            // of the slot, where DeferredRecord shows it, unless a call queued during Resolve now
            // holds the slot.
            if (_deferredTop < slot)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(DeferredSlot(slot)[8..], damage);
            }
        }
    }

    private System.Span<byte> Slot(int slot) => _deferredRecords.AsSpan(slot * DeferredRecordSize, DeferredRecordSize);

    private System.Span<byte> DeferredSlot(int slot) => Slot(slot);

    /// <summary>
    /// Six entries at most; a seventh throws ScriptFatalException instead of overwriting a slot.
    /// </summary>
    private bool Push(short source)
    {
        if (_deferredTop >= DeferredSlots - 1)
        {
            throw new ScriptFatalException(
                $"The deferred power stack overflows (source {source}); the original recurses until its stack is gone.");
        }

        _deferredTop++;
        return true;
    }

    /// <summary>
    /// Applies the effect a descriptor carries beyond its own condition, then the pending
    /// recalculations and refreshes.
    /// </summary>
    /// <param name="target">The handle the effect lands on.</param>
    /// <param name="source">The handle that caused the effect.</param>
    /// <param name="targetConditions">The target's own conditions.</param>
    /// <param name="descriptor">The power descriptor number.</param>
    /// <param name="saved">Non-zero when the target saved, which skips the secondary effect.</param>
    /// <param name="level">The caster level.</param>
    /// <param name="allegiance">The source's allegiance byte.</param>
    /// <param name="duration">The effect duration <see cref="Duration"/> computed once before the save.</param>
    /// <param name="result">PowerResult outputs, ORed with their previous content.</param>
    public void Dispatch(
        short target, short source, ActorConditions targetConditions, short descriptor, byte saved,
        ref PowerResult result, byte level, byte allegiance, short duration)
    {
        // The frame copies the inputs, so Primary and Secondary share the working result, the
        // pending bits and the magnitude by reference.
        ArgumentNullException.ThrowIfNull(targetConditions);

        DispatchFrame frame = new()
        {
            Target = target,
            Source = source,
            Snapshot = targetConditions,
            Descriptor = descriptor,
            Saved = saved,
            Level = level,
            Allegiance = allegiance,
            Duration = duration,
        };

        // Primary runs even after a save; Secondary runs only when the target failed or had no
        // save. Recalculations and refreshes then run once each, however many effects asked for
        // them.
        Primary(ref frame);
        if (frame.Saved == 0)
        {
            Secondary(ref frame);
        }

        if ((frame.Pending & 1) != 0)
        {
            World.EffectServices.Recalculate(frame.Target);
        }

        if ((frame.Pending & 2) != 0)
        {
            World.EffectServices.Recalculate(frame.Source);
        }

        if ((frame.Pending & 8) != 0)
        {
            Refresh(frame.Target);
        }

        if ((frame.Pending & 4) != 0)
        {
            Refresh(frame.Source);
        }

        result |= frame.Result;
    }

    /* The primary effect runs whether or not the target saved. */
    private void Primary(ref DispatchFrame frame)
    {
        switch ((PowerId)frame.Descriptor)
        {
            case PowerId.RemoveInvisibility:
                Effects().RemoveKind(frame.Target, 23);
                frame.Result |= PowerResult.Effect;
                break;
            case PowerId.FreeMovement20:
            case PowerId.FreeMovement105:
            case PowerId.FreeMovement117:
                Effects().RemoveKind(frame.Target, 47);
                // Condition 47 is always removed; condition 34 is removed only when condition 35
                // is absent from the conditions Resolve passed in.
                if (!frame.Snapshot.Has(35))
                {
                    Effects().RemoveKind(frame.Target, 34);
                }

                frame.Result |= PowerResult.Effect;
                break;
            case PowerId.StrengthBonus23:
            case PowerId.StrengthBonus148:
                AddStrengthBonus(ref frame);
                break;
            case PowerId.TakeCondition13AndStrengthBonus:
                // Condition 13 moves from the target to the source: it is applied to the source
                // for the frame's duration and then removed from the target. The strength bonus
                // follows either way.
                if (frame.Snapshot.Has(13))
                {
                    Effects().ApplyChecked(frame.Source, frame.Target, frame.Descriptor, 13, frame.Duration, 0);
                    Effects().RemoveKind(frame.Target, 13);
                    frame.Result |= PowerResult.Effect;
                }

                AddStrengthBonus(ref frame);
                break;
            case PowerId.DispelByChance26:
            case PowerId.DispelByChance98:
                DispelByChance(ref frame);
                break;
            case PowerId.ChangeMovement29:
            case PowerId.ChangeMovement37:
                ChangeMovement(ref frame);
                break;
            case PowerId.SiphonLevelDice:
                // The dice count is half the level rounded down, so level 7 rolls 3d6 and levels 0
                // and 1 roll no dice.
                SiphonDamage(ref frame, Dice.Roll(World.Random.Next, frame.Level >> 1, 6));
                break;
            case PowerId.SiphonD6:
                SiphonDamage(ref frame, Dice.Roll(World.Random.Next, 1, 6));
                break;
            case PowerId.SlayRace14At60:
            case PowerId.SlayRace14At107:
                SlayRace14(ref frame);
                break;
            case PowerId.HealD8:
                Heal(ref frame, (short)Dice.Roll(World.Random.Next, 1, 8));
                break;
            case PowerId.Heal2D8Plus1:
                Heal(ref frame, (short)(Dice.Roll(World.Random.Next, 2, 8) + 1));
                break;
            case PowerId.Heal3D8Plus3:
                Heal(ref frame, (short)(Dice.Roll(World.Random.Next, 3, 8) + 3));
                break;
            case PowerId.HealTwo:
                Heal(ref frame, 2);
                break;
            case PowerId.GrantItem79:
                GiveItemCondition(ref frame, 30024, 72);
                break;
            case PowerId.GrantItem85:
                GiveItemCondition(ref frame, 30025, 70);
                break;
            case PowerId.GrantItem89:
                GiveItemCondition(ref frame, 30026, 71);
                break;
            case PowerId.TemporaryHitPointsD8:
                // Temporary hit points last 600 and ask for a target refresh, which folds them
                // into the current points.
                AddTemporaryHitPoints(frame.Target, frame.Source, (byte)Dice.Roll(World.Random.Next, 1, 8), frame.Descriptor);
                frame.Pending |= RefreshTarget;
                frame.Result |= PowerResult.Effect;
                break;
            case PowerId.RaiseStrengthToBase:
                RaiseStrengthToBase(ref frame);
                break;
            case PowerId.HealOrCurse:
                HealOrCurse(ref frame);
                break;
            case PowerId.Effect50For60:
                Effects().ApplyChecked(frame.Target, frame.Source, frame.Descriptor, 50, 60, 0);
                frame.Result |= PowerResult.Effect;
                break;
            case PowerId.RaiseDead:
                RaiseDead(ref frame);
                break;
            case PowerId.QueueFollowUpAndWearItem:
                // Descriptor 195 is queued on the target at the frame's level; WearOutItem returns
                // true in every case, so this case always reports an effect.
                EnqueueCast(frame.Target, frame.Source, 195, frame.Level);
                if (WearOutItem(frame.Target))
                {
                    frame.Result |= PowerResult.Effect;
                }

                break;
            case PowerId.RecalculateTarget153:
                frame.Pending |= RecalculateTarget;
                break;
            case PowerId.DrainToHeal:
                DrainToHeal(ref frame);
                break;
            case PowerId.ShareStrength:
                ShareAbility(ref frame);
                break;
            case PowerId.HalveToTwentyPercent:
                HalveToTwentyPercent(ref frame);
                break;
            case PowerId.StrengthPenalty172:
                Effects().ApplyChecked(frame.Target, frame.Source, frame.Descriptor, 68, frame.Duration, NoMarkerKind);
                frame.Result |= PowerResult.Effect;
                break;
            case PowerId.CorrodeArmor178:
            case PowerId.CorrodeArmor186:
                if (CorrodeArmor(frame.Target))
                {
                    frame.Result |= PowerResult.Effect;
                }

                break;
            case PowerId.CorrodeWeapon:
                if (CorrodeWeapon(frame.Target))
                {
                    frame.Result |= PowerResult.Effect;
                }

                break;
            case PowerId.DeathCheck:
                // The death check runs even when the target saved, because it rolls on its own.
                DeathCheck(frame.Target, frame.Source, ref frame.Result, frame.Level);
                break;
            case PowerId.RemoveListedConditions:
                RemoveListedConditions(ref frame);
                break;
        }
    }

    /* The secondary effect runs only when the target did not save. */
    private void Secondary(ref DispatchFrame frame)
    {
        // Only reached when the target did not save. The two flat damages bypass PresentDamage, so
        // nothing is shown and neither trait 23 nor effect 2 is considered.
        switch ((PowerId)frame.Descriptor)
        {
            case PowerId.StrengthPenalty3:
                // Descriptors 3 and 183 apply the same condition 68 and differ only in the
                // auxiliary byte, 255 or 251.
                AddStrengthModifier(ref frame, NoMarkerKind);
                break;
            case PowerId.StrengthPenalty183:
                AddStrengthModifier(ref frame, 251);
                break;
            case PowerId.Damage10000:
                World.Damage.Apply(frame.Target, 10000);
                frame.Result |= PowerResult.Damage;
                break;
            case PowerId.Damage1000:
                World.Damage.Apply(frame.Target, 1000);
                frame.Result |= PowerResult.Damage;
                break;
            case PowerId.RecalculateTarget62:
                frame.Pending |= RecalculateTarget;
                break;
        }
    }

    /// <summary>The world's effect table; an effect power without one is unsupported.</summary>
    private ActorEffects Effects() =>
        World.Effects ?? throw new ScriptUnsupportedException("The world holds no effects.");

    private Span<byte> TargetCombat(in DispatchFrame frame) => Records.CombatantOf(frame.Target);

    private Span<byte> SourceCombat(in DispatchFrame frame) => Records.CombatantOf(frame.Source);

    private Span<byte> TargetCharacter(in DispatchFrame frame) => Records.CharacterOf(frame.Target);

    /// <summary>+1d6 Strength (or adrenalin control for descriptor 148) for the duration, then a recalculation.</summary>
    private void AddStrengthBonus(ref DispatchFrame frame)
    {
        // The 1d6 goes into the effect's auxiliary byte; descriptor 148 files it under the
        // adrenalin kind and every other caller under Strength.
        EffectKind kind = frame.Descriptor == 148 ? EffectKind.AdrenalinControl : EffectKind.Strength;
        byte amount = (byte)Dice.Roll(World.Random.Next, 1, 6);
        Effects().ApplyChecked(frame.Target, frame.Source, frame.Descriptor, (sbyte)(byte)kind, frame.Duration, amount);
        frame.Result |= PowerResult.Effect;
        frame.Pending |= RecalculateTarget;
    }

    /// <summary>Chance-removes every held condition the exceptions do not name.</summary>
    private void DispelByChance(ref DispatchFrame frame)
    {
        // Each held condition 0 to 73 outside the exception list gets its own d100 against level ×
        // 5 + 50 − strength × 5: level 8 against strength 4 removes it on 70 or less.
        ReadOnlySpan<byte> exceptions = [4, 13, 19, 30, 32, 35, 49, 50, 51, 54];
        for (int condition = 0; condition < 74; condition++)
        {
            if (!frame.Snapshot.Has(condition) || exceptions.Contains((byte)condition))
            {
                continue;
            }

            int strength = World.CombatEffects.EffectStrength(frame.Target, condition);
            short chance = (short)(frame.Level * 5 + 50 - strength * 5);
            if (chance >= Dice.Roll(World.Random.Next, 1, 100))
            {
                Effects().RemoveKind(frame.Target, (byte)condition);
                frame.Result |= PowerResult.Effect;
            }
        }
    }

    /// <summary>Removes the ten listed conditions the target holds.</summary>
    private void RemoveListedConditions(ref DispatchFrame frame)
    {
        // Listed conditions are removed without a roll, and only those present in the conditions
        // Resolve passed in.
        ReadOnlySpan<byte> listed = [1, 3, 8, 11, 12, 17, 31, 33, 45, 47];
        for (int condition = 0; condition < 74; condition++)
        {
            if (frame.Snapshot.Has(condition) && listed.Contains((byte)condition))
            {
                Effects().RemoveKind(frame.Target, (byte)condition);
                frame.Result |= PowerResult.Effect;
            }
        }
    }

    /// <summary>Halves the moves at speed class 1; doubles them at class 4, capped at twenty times the record byte.</summary>
    private void ChangeMovement(ref DispatchFrame frame)
    {
        // Moves are kept per object-table index in CombatState. Speed class 1 halves them rounding
        // down; class 4 doubles them up to twenty times signed byte 0x1b of the target's combatant
        // record, so a byte of 6 caps at 120 and 70 moves become 120; other classes are left
        // alone.
        int index = World.Objects.Entry(frame.Target).Index;
        int speedClass = CombatStats.SpeedClass(World, frame.Target);
        CombatState state = World.CombatState;
        if (speedClass == 1)
        {
            state.SetMoves(index, (short)(state.Moves(index) / 2));
            return;
        }

        if (speedClass != 4)
        {
            return;
        }

        short cap = (short)(((sbyte)TargetCombat(in frame)[0x1b] << 1) * 10);
        short twice = (short)(state.Moves(index) * 2);
        state.SetMoves(index, twice);
        if (cap < twice)
        {
            state.SetMoves(index, cap);
        }
    }

    /// <summary>Slays a race-14 target unless 11 minus the level plus its record byte beats a d20.</summary>
    private void SlayRace14(ref DispatchFrame frame)
    {
        // The slay needs race 14 and a d20 at least 11 − level + signed character byte 0x24: level
        // 9 with byte 2 needs 4, so 17 rolls in 20 slay. The 1000 damage goes through
        // PresentDamage with mask 0xffff.
        short chance = (short)(11 - frame.Level + (sbyte)TargetCharacter(in frame)[0x24]);
        if (chance > Dice.Roll(World.Random.Next, 1, 20) || TargetCharacter(in frame)[0x18] != 14)
        {
            return;
        }

        PresentDamage(frame.Target, -1, 0xffff, 1000);
        frame.Result |= PowerResult.Damage;
    }

    /// <summary>Heals the target.</summary>
    private void Heal(ref DispatchFrame frame, short amount)
    {
        World.EffectServices.Heal(frame.Target, amount);
        frame.Result |= PowerResult.Effect;
    }

    /// <summary>Damages the target and grants the roll to the source as temporary hit points.</summary>
    private void SiphonDamage(ref DispatchFrame frame, int roll)
    {
        // The same roll is both the damage to the target, sent with mask 512, and the temporary
        // hit points given to the source; the source refresh folds them in.
        DamageAndTemporaryHitPoints(frame.Target, frame.Source, (byte)roll, (ushort)roll, frame.Descriptor);
        frame.Result |= PowerResult.Damage | PowerResult.Effect;
        frame.Pending |= RefreshSource;
    }

    /// <summary>Gives the target an item and the condition that goes with it.</summary>
    private void GiveItemCondition(ref DispatchFrame frame, short item, sbyte kind)
    {
        // No condition is applied when the item cannot be created. Magnitude is still 0 here,
        // since only ShareAbility sets it within a frame.
        if (!CreateItemInSlot(1, item, frame.Target, 3))
        {
            return;
        }

        Effects().ApplyChecked(frame.Source, frame.Target, frame.Descriptor, kind, frame.Duration, frame.Magnitude);
        frame.Result |= PowerResult.Effect;
    }

    /// <summary>Brings the current Strength back up to the base it started from.</summary>
    private void RaiseStrengthToBase(ref DispatchFrame frame)
    {
        // The current value is combat byte 0x22 and the base is character byte 0x1b, both read
        // signed; a current value at or above the base is left unchanged.
        Span<byte> combat = TargetCombat(in frame);
        sbyte baseValue = (sbyte)TargetCharacter(in frame)[0x1b];
        if ((sbyte)combat[0x22] >= baseValue)
        {
            return;
        }

        combat[0x22] = (byte)baseValue;
        frame.Result |= PowerResult.Effect;
    }

    /// <summary>Heals a same-side target 2d6, otherwise applies condition 34 unless it saved.</summary>
    private void HealOrCurse(ref DispatchFrame frame)
    {
        // Same side means the target's side byte equals the frame's allegiance exactly; such
        // targets are healed 2d6 whatever the save. Others get condition 34 unless they saved, and
        // the result reports damage even though no points are taken.
        if (TargetCombat(in frame)[CharacterRaiseCounter] == frame.Allegiance)
        {
            Heal(ref frame, (short)Dice.Roll(World.Random.Next, 2, 6));
            return;
        }

        if (frame.Saved == 0)
        {
            Effects().ApplyChecked(frame.Target, frame.Source, frame.Descriptor, 34, frame.Duration, 0);
        }

        frame.Result |= PowerResult.Damage;
    }

    /// <summary>Raises a revivable dead target to one hit point, spending a raise from each counter.</summary>
    private void RaiseDead(ref DispatchFrame frame)
    {
        // CanRevive requires both raise counters positive and combat byte 0x1c equal to 5. A raise
        // spends one from character byte 29 and one from combat byte 0x24, sets the hit points
        // (combat word 0) to 1 and byte 0x1c to 1, and clears bit 0x10 in the target's
        // visible-object flags.
        if (!CanRevive(frame.Target))
        {
            return;
        }

        Span<byte> character = TargetCharacter(in frame);
        Span<byte> combat = TargetCombat(in frame);
        if (character[CharacterRaiseCounter] == 0 || combat[0x24] == 0)
        {
            combat[0x1c] = 8;
            return;
        }

        character[CharacterRaiseCounter]--;
        combat[0x24]--;
        CombatRecords.SetWord(combat, 0, 1);
        combat[0x1c] = 1;
        frame.Result |= PowerResult.Effect;
        VisibleRecord record = World.Resolver.Visible.Get(World.Actors.VisibleIndex(frame.Target));
        World.Resolver.Visible.Set(
            World.Actors.VisibleIndex(frame.Target), record with { Flags = (byte)(record.Flags & 0xef) });
    }

    /// <summary>Heals the target with the caster's current points above five, capped by the target's deficit.</summary>
    private void DrainToHeal(ref DispatchFrame frame)
    {
        // The deficit is character word 8 minus combat word 0, the spare is the caster's combat
        // word 0 minus 5, and the smaller is moved: a target at 25 of 40 and a caster at 12 move
        // 7, leaving the caster at 5.
        short deficit = (short)(CombatRecords.Word(TargetCharacter(in frame), 8) - CombatRecords.Word(TargetCombat(in frame), 0));
        short available = (short)(CombatRecords.Word(SourceCombat(in frame), 0) - 5);
        short amount = deficit < available ? deficit : available;
        if ((ushort)amount == 0)
        {
            return;
        }

        World.EffectServices.Heal(frame.Target, amount);
        Span<byte> caster = SourceCombat(in frame);
        CombatRecords.SetWord(caster, 0, CombatRecords.Word(caster, 0) - amount);
        frame.Result |= PowerResult.Effect;
    }

    /// <summary>The shared ability transfer; the shift goes into the target, twice that out of the source.</summary>
    private void ShareAbility(ref DispatchFrame frame)
    {
        // Room is how far the target's byte 0x22 is below 24, spare is half of how far the
        // source's byte 0x22 is above 3, and the smaller is the shift. A target at 18 and a source
        // at 15 give room 6 and spare 6, so the target gets +6 as kind 64, the source −12 as kind
        // 65, and both are recalculated.
        short room = (short)(24 - (sbyte)TargetCombat(in frame)[0x22]);
        short spare = (short)((short)((sbyte)SourceCombat(in frame)[0x22] - 3) / 2);
        sbyte shift = (sbyte)(room < spare ? 24 - TargetCombat(in frame)[0x22] : spare);
        frame.Magnitude = (byte)shift;
        if (shift <= 0)
        {
            return;
        }

        Effects().ApplyChecked(frame.Target, frame.Source, frame.Descriptor, 64, frame.Duration, frame.Magnitude);
        Effects().ApplyChecked(frame.Source, frame.Source, frame.Descriptor, 65, frame.Duration, (byte)-(frame.Magnitude << 1));
        frame.Result |= PowerResult.Effect;
        frame.Pending |= 1 | 2;
    }

    /// <summary>Unless saved, reduces the current hit points to a fifth of the maximum.</summary>
    private void HalveToTwentyPercent(ref DispatchFrame frame)
    {
        // The floor is a fifth of character word 8, computed as twice the word divided by 10; a
        // target at 35 of 50 drops to 10 through a loss of 25 shown with mask 0. A target already
        // at or below the floor is untouched.
        if (frame.Saved != 0)
        {
            return;
        }

        short current = (short)((short)(CombatRecords.Word(TargetCharacter(in frame), 8) << 1) / 10);
        short loss = (short)(CombatRecords.Word(TargetCombat(in frame), 0) - current);
        if (loss <= 0)
        {
            return;
        }

        PresentDamage(frame.Target, -1, 0, (ushort)loss);
        frame.Result |= PowerResult.Damage;
    }

    /// <summary>Applies condition 68 with the given auxiliary byte, then a recalculation.</summary>
    private void AddStrengthModifier(ref DispatchFrame frame, byte auxiliary)
    {
        Effects().ApplyChecked(frame.Target, frame.Source, frame.Descriptor, 68, frame.Duration, auxiliary);
        frame.Pending |= RecalculateTarget;
        frame.Result |= PowerResult.Effect;
    }

    /// <summary>
    /// Adds the actor's temporary hit point effects onto its current hit points; when those
    /// exceed the character's maximum, the maximum plus the temporary points is set instead.
    /// </summary>
    public void Refresh(short actor)
    {
        // Only combatants are refreshed. The walk starts at the actor's lower bound in the effect
        // table and sums the signed auxiliary bytes of its kind-69 entries, so entries of 5 and 3
        // add 8.
        if (World.Objects.Entry(actor).Kind != ObjectKind.Combatant)
        {
            return;
        }

        EffectTable table = Effects().Table;
        int pending = 0;
        for (int index = table.LowerBound(actor); table.Owner(index) == actor && index < table.Count; index++)
        {
            if (table.Kind(index) == 69)
            {
                pending = (short)(pending + (sbyte)table.Auxiliary(index));
            }
        }

        if (pending == 0)
        {
            return;
        }

        Span<byte> combat = Records.CombatantOf(actor);
        // The maximum is word 8 of the character record that combat word 4 points to.
        short card = CombatRecords.Word(Records.Character(CombatRecords.Word(combat, 4)), 8);
        if ((short)(card - CombatRecords.Word(combat, 0)) < 0)
        {
            CombatRecords.SetWord(combat, 0, card + pending);
            return;
        }

        CombatRecords.SetWord(combat, 0, CombatRecords.Word(combat, 0) + pending);
    }

    /// <summary>
    /// Whether the target may not be affected at all; an eligible target gets <c>false</c>.
    /// Some refusals queue a self-cast on the target.
    /// </summary>
    /// <param name="target">The handle the queued casts are filed against.</param>
    /// <param name="descriptor">The power descriptor number; <c>-1</c> is an attack.</param>
    /// <param name="targetConditions">The target's own conditions.</param>
    /// <param name="argument7">The area flag the refusals run under.</param>
    public bool Ineligible(
        short target, short source, ActorConditions targetConditions, short descriptor, byte argument7, short argument8)
    {
        // Handles that are not character footprints are never refused here. The refusals under
        // argument7 apply only when it is non-zero: condition 28 refuses with a self-cast, and a
        // race-8 target of level 7 or more refuses on a d20 above 8.
        if (!TryCombatant(target, out int combat, out _))
        {
            return false;
        }

        if (!TargetKindAllows(target, source, descriptor))
        {
            return true;
        }

        if (argument7 != 0)
        {
            if (targetConditions.Has(28))
            {
                QueueSelfCast(target);
                return true;
            }

            if (OgreHigh(target))
            {
                return true;
            }
        }

        // Initiative -1 together with condition 5 refuses attacks and short-reach powers, those
        // with a level-one reach of 8 or less.
        if (World.CombatState.Initiative[combat] == -1 && (descriptor == -1 || ReachAtLevelOne(descriptor) <= 8)
            && targetConditions.Has(5))
        {
            return true;
        }

        if (descriptor == -1)
        {
            return false;
        }

        // Condition 26 refuses spells of groups 1 to 3 and descriptor 139; save category 4 is
        // refused under condition 28 without the self-cast.
        if (targetConditions.Has(26))
        {
            if (GroupOneToThree(descriptor))
            {
                return true;
            }

            if (descriptor == 139)
            {
                return true;
            }
        }

        if (SaveCategoryFour(descriptor) && targetConditions.Has(28))
        {
            return true;
        }

        switch (descriptor)
        {
            case 8:
                // Descriptor 8 under condition 46 is refused with a self-cast only when argument8
                // is 0 or 1.
                if (argument8 is 0 or 1 && targetConditions.Has(46))
                {
                    QueueSelfCast(target);
                    return true;
                }

                return false;
            default:
                return false;
        }
    }

    /// <summary>Whether the power's race and side restrictions allow the target.</summary>
    private bool TargetKindAllows(short target, short source, short descriptor)
    {
        // Same side is an exact comparison of the two side bytes. RaceOneToSeven and
        // RaceOneToSevenOrTwelve return false for a target that is not a character footprint.
        Span<byte> targetCombat = World.CombatRecords.CombatantOf(target);
        Span<byte> sourceCombat = World.CombatRecords.CombatantOf(source);
        bool sameSide = sourceCombat[CharacterRaiseCounter] == targetCombat[CharacterRaiseCounter];
        switch (descriptor)
        {
            case 60 or 107: // race 14 only
                return IsRace(target, 14);
            case 31 or 190: // race 9 only
                return IsRace(target, 9);
            case 82: // races 1 through 7 and 12
                return RaceOneToSevenOrTwelve(target);
            case 2 or 30 or 86: // races 1 through 7
                return RaceOneToSeven(target);
            case 69 or 80: // a same-side target with nobody nearby
                return NearbyOthers(target) == 0 && sameSide;
            case 29: // same side only
                return sameSide;
            case 34 or 37 or 70: // the other side only
                return !sameSide;
            default:
                return true;
        }
    }

    /// <summary>Whether the free follow-up hit fires, and whether the race takes none.</summary>
    internal static (bool Fire, bool Take) RetaliationRace(short creatureWord, sbyte race, short target) =>
        creatureWord != 0
            ? (target == 8, false)
            : (race == 8, race != 8);

    /// <param name="target">The handle that would receive the hit.</param>
    /// <param name="source">The handle that caused it; reflected spells are cast back at it.</param>
    /// <param name="targetConditions">The target's own conditions.</param>
    /// <param name="sourceConditions">The source's own conditions.</param>
    /// <param name="descriptor">The power descriptor number; <c>-1</c> is an attack.</param>
    /// <param name="mask">The hit's damage mask.</param>
    /// <param name="damage">The hit's unhalved damage.</param>
    /// <param name="distance">The targeting distance in pixels.</param>
    /// <param name="argument10">The caller's area index.</param>
    /// <param name="level">The power level the follow-up casts use.</param>
    /// <param name="allegiance">The source's allegiance byte.</param>
    public bool PassesTargetGate(
        short target, short source, ActorConditions targetConditions, ActorConditions sourceConditions, short descriptor, ushort mask, ushort damage,
        short distance, byte argument10, byte level, byte allegiance)
    {
        // Reaching here consumes condition 2, and condition 18 queues descriptor 78 from the
        // target back at the source at level 6; neither refuses the hit.
        bool effective = true;

        int race = 0;
        if (targetConditions.Has(2))
        {
            World.CombatEffects.RemoveEffect(target, 2);
        }

        if (targetConditions.Has(18))
        {
            EnqueueCast(source, target, ReflectedDescriptor, 6);
            World.CombatEffects.RemoveEffect(target, 18);
        }

        // Only short-reach spells and direct powers, not psionics 138 to 171, meet the
        // deflections: condition 25 refuses three times in four, consuming itself and queuing a
        // self-cast.
        if (descriptor != -1 && ReachAtLevelOne(descriptor) <= 8)
        {
            if (descriptor < FirstPsionicDescriptor || descriptor >= FirstDirectDescriptor)
            {
                if (targetConditions.Has(25) && Dice.Roll(World.Random.Next, 1, 100) <= DeflectChance)
                {
                    World.CombatEffects.RemoveEffect(target, 25);
                    QueueSelfCast(target);
                    return false;
                }

                // Condition 43 with flag 0x80, or condition 44 (consumed) with a group 1-3 spell
                // that has no visual, sends the same power back: it is queued with the source as
                // its target at the original level, and the hit is refused.
                bool movingAsleep = targetConditions.Has(43) && FlagsBit7(descriptor)
                    && ReachAtLevelOne(descriptor) <= 8;
                if (!movingAsleep && targetConditions.Has(44) && GroupOneToThree(descriptor)
                    && Descriptor(descriptor).EffectVisual == -1)
                {
                    World.CombatEffects.RemoveEffect(target, 44);
                    movingAsleep = true;
                }

                if (movingAsleep)
                {
                    EnqueueCast(source, target, descriptor, level);
                    return false;
                }
            }
        }

        // This block needs the source adjacent (footprint distance 1 or less) and a character
        // footprint. race ends as the highest member index 0 to 2 whose signed character byte 0x2b
        // + index is positive, or 0 when none is.
        if (Adjacent(source, target) && TryCombatant(source, out int sourceCombat, out int sourceCharacter))
        {
            Span<byte> combat = World.CombatRecords.Combatant(sourceCombat);
            Span<byte> character = World.CombatRecords.Character(sourceCharacter);
            for (int member = 0; member < 3; member++)
            {
                if ((sbyte)character[0x2b + member] > 0)
                {
                    race = member;
                }
            }

            (bool fire, bool take) = RetaliationRace(CombatRecords.Word(combat, 0x16), (sbyte)character[0x18], target);

            // With combat word 0x16 non-zero, take is false and fire needs the target handle to be
            // 8; with it zero, race 8 fires and any other race takes, which skips all the
            // follow-ups below.
            if (!take)
            {
                // Area index 0 queues the trait-gated follow-ups 172 to 187 on the target, with
                // 184 only on a 1 in 10; trait 24 queues both 186 and 187.
                if (argument10 == 0)
                {
                    EnqueueIfTrait(target, source, 2, 172);
                    EnqueueIfTrait(target, source, 3, 173);
                    EnqueueIfTrait(target, source, 4, 174);
                    EnqueueIfTrait(target, source, 24, 186);
                    EnqueueIfTrait(target, source, 16, 178);
                    if (Dice.Roll(World.Random.Next, 1, 10) == 1)
                    {
                        EnqueueIfTrait(target, source, 25, 184);
                    }

                    EnqueueIfTrait(target, source, 24, 187);
                }

                // An area index equal to race queues 176, 177 and 119 by trait, and with fire set
                // a source of level 5 or more queues 189 at level 6. With area index 0 and race 0
                // both groups queue.
                if (argument10 == race)
                {
                    EnqueueIfTrait(target, source, 13, 176);
                    EnqueueIfTrait(target, source, 14, 177);
                    EnqueueIfTrait(target, source, 15, 119);

                    if (fire && CombatStats.HighestLevel(World.Objects, source) >= 5)
                    {
                        EnqueueCast(target, source, 189, 6);
                    }
                }
            }

            // Condition 42 against a race-9 source, under mask bit 0x100, is consumed. If the
            // target then saves against descriptor 39 at level 6, a 2d6 hit with the retaliation
            // mask is queued from target to source, followed by a null cast, and this hit fails;
            // the null cast, pushed last, is drained first.
            if (targetConditions.Has(42) && (mask & 0x100) != 0 && IsRace(source, 9))
            {
                World.CombatEffects.RemoveEffect(target, 42);
                if (Save(target, source, 39, 6))
                {
                    Span<byte> targetCombat = World.CombatRecords.CombatantOf(target);
                    byte retaliationSide = (byte)(targetCombat[CharacterRaiseCounter] & 7);
                    int retaliationDamage = Dice.Roll(World.Random.Next, 2, 6);
                    EnqueueCore(source, target, -1, RetaliationMask, (ushort)retaliationDamage, 1, 6, retaliationSide);
                    QueueNullCast(target, source);
                    effective = false;
                }
            }

            // A source holding condition 52 deals 1000 to a race-14 target here, and the gate
            // still passes.
            if (TryCombatant(target, out _, out int targetCharacter) && sourceConditions.Has(52)
                && World.CombatRecords.Character(targetCharacter)[0x18] == 14)
            {
                PresentDamage(target, -1, 0xffff, 1000);
            }
        }

        return effective;
    }

    /// <summary>Creates an item of the template in a numbered worn slot of the receiver's inventory.</summary>
    private bool CreateItemInSlot(int count, int template, int receiver, int slot)
    {
        // The first object Next yields under the receiver must be a character or combatant; the
        // template is used as its absolute value. A handle of 0 counts as failure and posts the
        // notice.
        ObjectStore objects = World.Objects;
        int walker = 0, item = objects.Next(ref walker, receiver);
        int handle = 0;
        if (item != 9999 && objects.Entry(item).Kind is ObjectKind.Character or ObjectKind.Combatant)
        {
            handle = World.CreateItems(item, Math.Abs((short)template), count, slot);
        }

        if (handle != 0)
        {
            return true;
        }

        World.Notice(OriginalText.Get(OriginalMessage.WeaponInHand));
        return false;
    }

    /// <summary>A d20 under eight minus the weapon's corrode count destroys the next carried weapon.</summary>
    internal bool CorrodeWeapon(short actor)
    {
        // Only the first weapon NextWeapon finds is tested. It is destroyed when a d20 is below 8
        // minus its corrode byte 20: a byte of 2 destroys it on 1 to 5, and a byte of 8 or more
        // never does.
        AttackList list = new();
        list.Collect(World, actor);
        int weapon = list.NextWeapon(Records, -2, 1, out _);
        if (weapon == -1)
        {
            return false;
        }

        sbyte corrode = (sbyte)Records.Item(list.Index(weapon))[20];
        if (Dice.Roll(World.Random.Next, 1, 20) >= 8 - corrode)
        {
            return false;
        }

        World.Notice(OriginalText.Get(OriginalMessage.WeaponCorroded) + "\n");
        World.Contents.Graphs.Release(list.Bytes, weapon);
        return true;
    }

    /// <summary>
    /// Picks the carried item with the fewest uses below six and, on a d20 under fifteen minus
    /// its repeat count, uses one up.
    /// </summary>
    private bool WearOutItem(short actor)
    {
        // Only list entries of kind 1 are considered; the lowest signed use count wins, ties go to
        // the earlier entry, and an item with 6 or more uses is never picked. A use is consumed
        // when a d20 is below 15 minus byte 20, so a byte of 4 consumes one on 1 to 10.
        AttackList list = new();
        int count = list.Collect(World, actor);
        int used = -1;
        int lowest = 6;
        for (int memory = 0; memory < count; memory++)
        {
            if (list.Kind(memory) != 1)
            {
                continue;
            }

            sbyte uses = (sbyte)Records.Item(list.Index(memory))[16];
            if (uses < lowest)
            {
                used = memory;
                lowest = uses;
            }
        }

        if (used != -1)
        {
            sbyte repeat = (sbyte)Records.Item(list.Index(used))[20];
            if (Dice.Roll(World.Random.Next, 1, 20) < 15 - repeat)
            {
                list.Consume(World, list.Index(used), used, 1);
            }
        }

        return true;
    }

    /// <summary>
    /// Carried armour of type 0, 6 or 9 with no corrode count, or failing a d20 under ten minus
    /// it, is destroyed.
    /// </summary>
    /// <returns>True when an item corroded.</returns>
    private bool CorrodeArmor(short actor)
    {
        // Items are tried in list order and the first one destroyed ends the walk. A corrode byte
        // 15 of 0 is destroyed without a roll; a byte of 3 needs a d20 under 7.
        AttackList list = new();
        int count = list.Collect(World, actor);
        for (int memory = 0; memory < count; memory++)
        {
            if (list.Kind(memory) != 1)
            {
                continue;
            }

            Span<byte> record = Records.Item(list.Index(memory));
            sbyte type = (sbyte)record[17];
            if (type is not (0 or 6 or 9))
            {
                continue;
            }

            sbyte corrode = (sbyte)record[15];
            if (corrode == 0 || Dice.Roll(World.Random.Next, 1, 20) < 10 - corrode)
            {
                World.Notice(OriginalText.Get(OriginalMessage.ArmorCorroded) + "\n");
                World.Contents.Graphs.Release(list.Bytes, memory);
                return true;
            }
        }

        return false;
    }

    /// <summary>Slays a race-9 target whose level, set against the caster's, loses a d20 roll.</summary>
    internal void DeathCheck(short target, short source, ref PowerResult result, byte level)
    {
        // Only race-9 characters are tested. Signed byte 0x24 above 4 gains 1, capped at 13; the
        // level is capped at 14 and drops 1 above 10 and again above 12. The chance is (byte −
        // level) × 3 + 10, with 22 lowered to 20, and a d20 at or above it slays: byte 6 at level
        // 12 gives (7 − 11) × 3 + 10 = −2, a certain slay; byte 8 at level 5 gives 22, so only a
        // 20.
        _ = source;
        if (ActorFootprint.Character(World.Objects, target) is not { } characterIndex)
        {
            return;
        }

        Span<byte> character = Records.Character(characterIndex);
        if ((sbyte)character[24] != 9)
        {
            return;
        }

        int memory = (sbyte)character[0x24];
        if (memory > 4)
        {
            memory = Math.Min(memory + 1, 13);
        }

        int given = Math.Min((int)level, 14);
        if (given > 10)
        {
            given--;
            if (given > 12)
            {
                given--;
            }
        }

        short chance = (short)((memory - given) * 3 + 10);
        if (chance == 22)
        {
            chance = 20;
        }

        if (Dice.Roll(World.Random.Next, 1, 20) >= chance)
        {
            PresentDamage(target, -1, 0xffff, 1000);
            result |= PowerResult.Damage;
        }
    }

    /// <summary>Whether a dead target of a revivable race with positive scores and counters can be raised.</summary>
    private bool CanRevive(short target)
    {
        // Races 3 and 9 are never raised; character byte 0x1b, combat byte 0x22 and both raise
        // counters must be positive as signed bytes, and combat byte 0x1c must be 5.
        Span<byte> combatant = Records.CombatantOf(target);
        Span<byte> character = Records.CharacterOf(target);
        return character[24] != 3 && character[24] != 9 && (sbyte)character[0x1b] > 0
            && (sbyte)combatant[0x22] > 0 && (sbyte)character[CharacterRaiseCounter] > 0
            && (sbyte)combatant[0x24] > 0 && combatant[0x1c] == 5;
    }

    /// <summary>Grants temporary hit points as condition 69 for 600.</summary>
    internal void AddTemporaryHitPoints(short target, short source, byte auxiliary, short descriptor)
    {
        // Temporary hit points are condition 69 for 600, with the amount in the auxiliary byte;
        // Refresh sums these bytes later.
        Effects().ApplyChecked(target, source, descriptor, 69, 600, auxiliary);
        World.EffectServices.RestoreStatus(target);
    }

    /// <summary>Damages the target and grants the source temporary hit points.</summary>
    private void DamageAndTemporaryHitPoints(short target, short source, byte auxiliary, ushort damage, short descriptor)
    {
        PresentDamage(target, -1, RetaliationMask, damage);
        Effects().ApplyChecked(source, source, descriptor, 69, 600, auxiliary);
        World.EffectServices.RestoreStatus(source);
    }

    /// <summary>
    /// Whether a caster may use a power of the category now: paralysis refuses every one,
    /// blindness ranged attacks and long-range powers, inability to attack and fear the attacks,
    /// and the casting conditions the spells.
    /// </summary>
    /// <param name="category">The power's category word.</param>
    /// <param name="actor">The character.</param>
    /// <param name="power">The character-table power number.</param>
    public bool MayUse(short category, short actor, short power)
    {
        // Paralysis refuses first, for every category. Categories this switch does not name are
        // allowed, and the region rule covers powers 73, 116 and 134.
        ReadOnlySpan<byte> conditions = World.ConditionsOf(actor).Bytes;
        if (ActorConditions.Test(conditions, EffectKind.Paralyzed))
        {
            return false;
        }

        switch ((PowerUseCategory)(ushort)category)
        {
            case PowerUseCategory.Never:
                return false;
            case PowerUseCategory.RangedAttack:
                if (ActorConditions.Test(conditions, EffectKind.Blind))
                {
                    return false;
                }

                goto case PowerUseCategory.Attack;
            case PowerUseCategory.Attack:
            case PowerUseCategory.AttackToo:
                return !ActorConditions.Test(conditions, EffectKind.CantAttack)
                    && !ActorConditions.Test(conditions, EffectKind.Afraid);
            case PowerUseCategory.Casting:
                return !ActorConditions.Test(conditions, EffectKind.NoSpellUse)
                    && !ActorConditions.Test(conditions, EffectKind.Afraid)
                    && !ActorConditions.Test(conditions, EffectKind.Feeblemind)
                    && !ActorConditions.Test(conditions, EffectKind.Berserk);
            case PowerUseCategory.Power:
                if (power == -1)
                {
                    return false;
                }

                if (HasLongRange(power) && ActorConditions.Test(conditions, EffectKind.Blind))
                {
                    return false;
                }

                if (World.Rules.IsMeleePower(power)
                    && (ActorConditions.Test(conditions, EffectKind.CantAttack)
                    || ActorConditions.Test(conditions, EffectKind.Afraid)))
                {
                    return false;
                }

                return power is 73 or 116 or 134 ? InListedRegion() : true;
            case PowerUseCategory.Movement:
                return !ActorConditions.Test(conditions, EffectKind.Stuck)
                    && !ActorConditions.Test(conditions, EffectKind.Paralyzed);
            default:
                return true;
        }
    }

    /// <summary>Whether the power's range at level one exceeds 28.</summary>
    internal bool HasLongRange(short power) => World.Targeting.RangeAtLevel(power, 1) > 28;

    /// <summary>Whether the current region context is one the region-bound powers work in.</summary>
    internal bool InListedRegion()
    {
        // Contexts up to 12 (negative ones included), 15 to 27, 31 to 38, 42 and 43 are listed;
        // 13, 14, 28 to 30 and 39 to 41 are not.
        short context = World.Registers.RegionContext;
        if (context is <= 12 or (>= 15 and <= 27) or (>= 31 and <= 38) or 42 or 43)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Whether the target's protections or resistances refuse the hit outright; a target that does
    /// not resist is <c>false</c>, and <paramref name="percent"/> receives the fraction of the hit that gets through.
    /// </summary>
    /// <param name="target">The handle to test.</param>
    /// <param name="targetConditions">The target's own conditions.</param>
    /// <param name="descriptor">The power descriptor number; <c>-1</c> is an attack.</param>
    /// <param name="mask">The hit's damage mask.</param>
    /// <param name="percent">The surviving percentage of the hit.</param>
    /// <param name="level">The power level.</param>
    public bool Resists(short target, ActorConditions targetConditions, short descriptor, ushort mask, ref uint percent, byte level)
    {
        // With a non-zero mask, condition 48 is consumed whenever held but refuses only masks
        // touching 0x38; condition 53 is consumed only when it refuses such a mask.
        if (mask != 0)
        {
            if (targetConditions.Has(48))
            {
                World.CombatEffects.RemoveEffect(target, 48);
                if ((mask & 0x38) != 0)
                {
                    return true;
                }
            }

            if ((mask & 0x38) != 0 && targetConditions.Has(53))
            {
                World.CombatEffects.RemoveEffect(target, 53);
                return true;
            }
        }

        // Mask bit 2 is refused outright by a target with class-3 level 5 or more.
        if ((mask & 2) != 0 && (sbyte)CombatStats.ClassLevel(World.Objects, target, 3) >= 5)
        {
            return true;
        }

        // The share from PsychicPercent replaces the incoming percent; a share of 0 refuses, and
        // attacks stop here with the share set.
        percent = (uint)PsychicPercent(target, targetConditions, mask);
        if (percent == 0)
        {
            return true;
        }

        if (descriptor == -1)
        {
            return false;
        }

        // Only spells 0 to 137 roll magic resistance; psionic and direct descriptors skip it.
        if (descriptor is >= 0 and < 138 && ResistanceRoll(target, descriptor, level))
        {
            return true;
        }

        if (targetConditions.Has(29) || targetConditions.Has(21))
        {
            sbyte caused = Descriptor(descriptor).Condition;
            if (caused is 34 or 47)
            {
                return true;
            }
        }

        // Flag bits 0x26 (against ability 4) and bit 0x08 (against ability 3) refuse when the
        // power group is at most the score minus 18: a score of 20 refuses groups 2 and below, and
        // direct descriptors, being group 3, need 21.
        if (FlagsMask26(descriptor) && Group(descriptor) <= (short)(SignedAbilityScore(target, 4) - 18))
        {
            return true;
        }

        if (FlagsBit3(descriptor) && Group(descriptor) <= (short)(SignedAbilityScore(target, 3) - 18))
        {
            return true;
        }

        // Race 9 refuses powers with flag bits 0x26 and hits whose mask carries 0x100 or bit 0.
        if (IsRace(target, 9)
            && (FlagsMask26(descriptor) || (mask & 0x100) != 0 || (mask & 1) != 0))
        {
            return true;
        }

        if (World.Rules.Trait(target, 5) && FlagsBit2(descriptor))
        {
            return true;
        }

        if (World.Rules.Trait(target, 21) && descriptor == 11)
        {
            return true;
        }

        // A long-reach power (level-one reach above 8) whose visual type nibble is not 1 is
        // refused by trait 0 or 1, or by trait 9 when the type is 2.
        if (ReachAtLevelOne(descriptor) > 8 && Descriptor(descriptor).EffectVisual != -1
            && (Gate.VisualType(Descriptor(descriptor).EffectVisual) & 15) != 1
            && (World.Rules.Trait(target, 0) || World.Rules.Trait(target, 1)
                || (World.Rules.Trait(target, 9) && (Gate.VisualType(Descriptor(descriptor).EffectVisual) & 15) == 2)))
        {
            return true;
        }

        // Descriptor 24 is refused by a combatant whose word 0x16 is 12, descriptor 155 by
        // condition 49, and descriptor 195 when the target's next weapon has item word 30021.
        switch (descriptor)
        {
            case 24:
                return CombatRecords.Word(World.CombatRecords.CombatantOf(target), 0x16) == 12;
            case 155:
                return targetConditions.Has(49);
            case 195:
            {
                AttackList list = new();
                list.Collect(World, target);
                return HoldsWeapon(SeenItemType, list);
            }
        }

        return false;
    }

    /// <summary>A combatant's ability score read as a signed byte.</summary>
    private int SignedAbilityScore(short target, int which) =>
        (sbyte)CombatStats.AbilityScore(World.Objects, target, which);

    /// <summary>The target's magic resistance percentage against the descriptor.</summary>
    public sbyte ResistancePercent(short target, short descriptor, byte level)
    {
        // The value starts from signed character byte 0x29 plus 75 under condition 32 for powers
        // with flag bits 0x26, and a zero start returns at once. Condition 31 halves it,
        // descriptor 64 subtracts level + 30, and the floor is 0: 60 halved to 30 at level 10 ends
        // at 0.
        int percent = (sbyte)World.CombatRecords.CharacterOf(target)[0x29];
        ActorConditions conditions = World.ConditionsOf(target);
        if (conditions.Has(32) && FlagsMask26(descriptor))
        {
            percent += DeflectChance;
        }

        if (percent == 0)
        {
            return 0;
        }

        if (conditions.Has(31))
        {
            percent /= 2;
        }

        if (descriptor == 0x40)
        {
            percent -= level + 30;
        }

        if (percent < 0)
        {
            percent = 0;
        }

        return (sbyte)percent;
    }

    /// <summary>Whether a d100 roll falls under the resistance percentage.</summary>
    internal bool ResistanceRoll(short target, short descriptor, byte level) =>
        Dice.Roll(World.Random.Next, 1, 100) < (byte)ResistancePercent(target, descriptor, level);

    /// <summary>
    /// The percentage of a hit that gets through: the strongest matching resistance record value,
    /// halved by matching protections, zeroed by condition 37 or a successful psychic defence.
    /// </summary>
    private int PsychicPercent(short target, ActorConditions conditions, ushort mask)
    {
        // Handles that are not character footprints take the whole hit. Combat word 0x16 picks a
        // resistance record; among its four entries the highest value whose mask overlaps the
        // hit's mask is the share, and with no match the share is 100.
        int percent = -1;
        if (!TryCombatant(target, out int combat, out _))
        {
            return 100;
        }

        ushort race = (ushort)CombatRecords.Word(World.CombatRecords.Combatant(combat), 0x16);
        byte recordIndex = Gate.ResistanceRecord(race);
        if (recordIndex != 0)
        {
            for (int entry = 0; entry < 4; entry++)
            {
                byte value = Gate.ResistanceValue(recordIndex, entry);
                if ((short)(Gate.ResistanceMask(recordIndex, entry) & mask) > 0 && value > percent)
                {
                    percent = value;
                }
            }
        }

        if (percent == -1)
        {
            percent = 100;
        }

        // Conditions 36, 40, 41 and 20 gather protected mask bits (4, 2, 0x80, and 2 with 4). The
        // share halves only when the hit touches them and carries no other bit apart from 0x200:
        // condition 40 with mask 0x202 halves, mask 0x203 does not.
        int doubled = 0;
        if (conditions.Has(36))
        {
            doubled = 4;
        }

        if (conditions.Has(40))
        {
            doubled |= 2;
        }

        if (conditions.Has(41))
        {
            doubled |= 0x80;
        }

        if (conditions.Has(20))
        {
            doubled |= 6;
        }

        if ((mask & doubled) != 0 && (mask & ~(doubled | 0x200)) == 0)
        {
            percent /= 2;
        }

        // Condition 37 zeroes any hit whose mask holds nothing outside 0x286, a zero mask
        // included; a mask of exactly 0x400 is zeroed by a successful psychic defence.
        if ((mask & ~0x286) == 0 && conditions.Has(37))
        {
            percent = 0;
        }

        if (mask == 0x400 && PsychicDefence(target, mask))
        {
            percent = 0;
        }

        return percent;
    }

    /// <summary>
    /// A psychic defence: the wisdom-minus-seven base, raised by the best prepared defence a party
    /// member can pay for, or by another actor's record byte; two rolls must both beat the psionic roll.
    /// </summary>
    private bool PsychicDefence(short actor, ushort mask)
    {
        // The base is signed combat byte 38 minus 7. A party member may raise it with the best
        // prepared defence among its 34 slots whose kind byte is 0xfe, valued at flag bits 3-7
        // plus half the cost; it is taken only when higher and affordable from word 2, and only
        // the cost finally chosen is paid.
        if (!TryCombatant(actor, out int combat, out int character))
        {
            return false;
        }

        if (mask != 0x400)
        {
            return false;
        }

        Span<byte> combatStats = World.CombatRecords.Combatant(combat);
        int score = (sbyte)combatStats[WisdomOffset] - 7;
        if (actor < SummonHandle)
        {
            int prepared = 0;
            for (int memory = 0; memory < FlagsPerMember; memory++)
            {
                if (Gate.SpecialKind(memory) == 0xfe && (World.Psionics.Flags(actor, memory) & PreparedBit) != 0)
                {
                    int cost = Gate.SpecialCost(memory);
                    int better = ((World.Psionics.Flags(actor, memory) >> 3) & 0x1f) + cost / 2;
                    if (better > score && cost <= CombatRecords.Word(combatStats, 2))
                    {
                        score = better;
                        prepared = cost;
                    }
                }
            }

            CombatRecords.SetWord(combatStats, 2, CombatRecords.Word(combatStats, 2) - prepared);
        }
        else
        {
            // Other actors use signed character byte 0x24 when it is higher than the base.
            sbyte memory = (sbyte)World.CombatRecords.Character(character)[0x24];
            if (memory > score)
            {
                score = memory;
            }
        }

        // The score is at least 1, and the defence holds only when the last PsionicRoll is below
        // two separate rolls of 1 to score: with score 10 against a roll of 4, each draw wins six
        // times in ten.
        if (score < 1)
        {
            score = 1;
        }

        return PsionicRoll < RandomRange(1, score) && PsionicRoll < RandomRange(1, score);
    }

    /// <summary>Rolls a power's damage; <paramref name="auxiliary"/> receives the maximum roll.</summary>
    public ushort RollDamage(short descriptor, byte level, out ushort auxiliary)
    {
        // The out value starts at 0, so a power without dice reports 0 as its maximum.
        auxiliary = 0;
        return RollDamageKeeping(descriptor, level, ref auxiliary);
    }

    /// <summary>
    /// Rolls a power's damage from its dice bytes at the caster's level (capped at ten); a power
    /// without damage dice rolls zero and leaves <paramref name="auxiliary"/> untouched.
    /// </summary>
    internal ushort RollDamageKeeping(short descriptor, byte level, ref ushort auxiliary)
    {
        // Attacks roll nothing here; their damage arrives with the hit.
        if (descriptor == -1)
        {
            return 0;
        }

        IPowerTable table = World.PowerTable
            ?? throw new ScriptUnsupportedException("The power descriptor table is not loaded.");

        // Levels above 10 count as 10.
        if (level > 10)
        {
            level = 10;
        }

        ReadOnlySpan<byte> record = table.Record(descriptor);
        byte damage = record[28];
        byte dice = record[29];
        byte repeats = record[30];
        // Byte 28 packs a count per step (bits 5-7) and a bonus per step (bits 0-4); byte 29 a
        // base count (bits 3-7) and a level divisor (bits 0-2); byte 30 a signed level offset
        // (high nibble) and the die sides (low nibble). When every one of these parts is zero
        // there is no damage.
        if ((damage >> 5 & 7) == 0 && (damage & 0x1f) == 0 && (dice >> 3 & 0x1f) == 0
            && (repeats & 0xf) == 0)
        {
            return 0;
        }

        // A divisor of 0 is set to 1 and patched back into the table, so later reads of the record
        // see the change too.
        if ((dice & 7) == 0)
        {
            dice = (byte)((dice & 0xf8) | 1);
            table.Patch(descriptor, 29, dice);
        }

        // Level 5 with byte 30 at 0x26, byte 29 at 0x0A and byte 28 at 0x41: steps (5 + 2) / 2 =
        // 3, dice 1 + 2 × 3 = 7, bonus 1 × 3 = 3, so 3 + 7d6 is rolled and the maximum 3 + 42 = 45
        // goes to auxiliary. Fewer than one step counts as one.
        int level0 = (sbyte)repeats >> 4;
        int multiplicand = (short)(level + level0) / (dice & 7);
        if (multiplicand < 1)
        {
            multiplicand = 1;
        }

        short countResidual = (short)(((dice >> 3) & 0x1f) + ((damage >> 5 & 7) * multiplicand));
        short added = (short)((damage & 0x1f) * multiplicand);
        int sides = repeats & 0xf;
        auxiliary = unchecked((ushort)(short)(added + countResidual * sides));
        return unchecked((ushort)(short)(added + Dice.Roll(World.Random.Next, countResidual, sides)));
    }

    /// <summary>Rolls a power's saving throw against the target's save byte for the power's category.</summary>
    /// <param name="target">The handle making the save.</param>
    /// <param name="source">The caster handle.</param>
    /// <param name="descriptor">The power descriptor number.</param>
    /// <param name="level">The power level.</param>
    public bool Save(short target, short source, short descriptor, byte level)
    {
        // Only powers with save flag bit 0 allow a save; category 6 (bits 5-7), paralysis or
        // combat byte 28 equal to 3 also deny it, so such targets take the full effect.
        PowerDescriptor record = Descriptor(descriptor);
        byte saveFlags = record.SaveFlags;
        if ((saveFlags & 1) == 0)
        {
            return false;
        }

        ushort mask = record.DamageMask;
        ActorConditions conditions = World.ConditionsOf(target);
        ActorConditions causerConditions = World.ConditionsOf(source);
        int category = saveFlags >> 5 & 7;
        if (category == 6)
        {
            return false;
        }

        Span<byte> combatStats = Records.CombatantOf(target);
        if (conditions.Has((int)EffectKind.Paralyzed) || combatStats[28] == 3)
        {
            return false;
        }

        // The category maps to a column, and character byte 54 plus that column is the number to
        // reach: flags 0x81 give category 4, column 3, byte 57.
        short filed = PowerEngine.SaveCategoryMap[category];
        byte target_ = Records.CharacterOf(target)[SaveBytes + filed];
        byte number = (byte)Dice.Roll(World.Random.Next, 1, 20);

        // A natural 1 fails and a natural 20 saves before any adjustment; masks touching 0x86
        // double the roll, and the adjustments are then added in byte arithmetic.
        if (number == 1)
        {
            return false;
        }

        if (number == 20)
        {
            return true;
        }

        if ((mask & 0x86) != 0)
        {
            number = (byte)(number << 1);
        }

        number = (byte)(number + SaveAdjustment(target, source, conditions, causerConditions, (short)category, descriptor, level));

        // The modifier is flag bits 1 to 4 read as a signed value, bit 0 being the save bit: flags
        // 0x09 add 4, flags 0x1F subtract 1.
        number = (byte)(number + SignedModifier(saveFlags));

        return number >= target_;
    }

    /// <summary>The save flags' low five bits read as a signed adjustment.</summary>
    private static int SignedModifier(byte flags) => ((short)((flags & 0x1f) << 11)) >> 12;

    /// <summary>The save roll's adjustments for one hit.</summary>
    private short SaveAdjustment(
        short target, short source, ActorConditions targetBits, ActorConditions sourceBits, short category, short descriptor, byte level)
    {
        // Adjustments accumulate in an unsigned value that wraps, and the final cast to short
        // turns it back into a signed sum, so subtractions come out negative.
        CombatRecords records = Records;
        ObjectStore objects = World.Objects;
        CombatRules rules = World.Rules;
        Span<byte> combatStats = records.CombatantOf(target);
        Span<byte> characterStats = records.CharacterOf(target);

        int level1 = CombatStats.HighestLevel(objects, target);
        PowerDescriptor record = Descriptor(descriptor);
        ushort mask = record.DamageMask;
        ushort flags = record.Flags;
        uint adjustment = 0;
        // Raw condition bytes are tested directly: byte 5 bit 0x20 costs 1, spirit armour adds 3
        // except in category 1, and barkskin and blessing add 1 each.
        if ((targetBits[5] & 0x20) != 0)
        {
            adjustment--;
        }

        if (targetBits.Has(EffectKind.SpiritArmor) && category != 1)
        {
            adjustment += 3;
        }

        if (targetBits.Has(EffectKind.Barkskin))
        {
            adjustment += 1;
        }

        if (targetBits.Has(EffectKind.Blessed))
        {
            adjustment += 1;
        }

        if (rules.IsAlignment369(source) && (targetBits[4] & 0x40) != 0)
        {
            adjustment += 2;
        }

        if ((mask & 0x80) != 0 && (targetBits[5] & 2) != 0)
        {
            adjustment += 4;
        }

        if ((mask & 4) != 0 && (targetBits[4] & 0x10) != 0)
        {
            adjustment += 3;
        }

        if ((mask & 2) != 0 && (targetBits[5] & 1) != 0)
        {
            adjustment += 3;
        }

        EffectTable? table = World.Effects?.Table;
        if (table != null)
        {
            // A kind-73 effect on the target adds 1 when its caster shares the target's side byte
            // and subtracts 1 otherwise.
            int where = table.FindKind(target, RegionBoundPower);
            if (where < table.Count && table.Owner(where) == target)
            {
                short attacker = table.Source(where);
                adjustment += unchecked((ushort)(combatStats[CharacterRaiseCounter] == records.CombatantOf(attacker)[CharacterRaiseCounter] ? 1 : -1));
            }
        }

        // When CannotSeeTarget holds for the pair and the power's level-one reach is 8 or less, 4
        // is added; flag 0x100 with condition byte 1 bit 2 adds another 4 and removes effect 9.
        if (rules.CannotSeeTarget(target, source, targetBits.Bytes, sourceBits.Bytes)
            && World.Targeting.ReachOf(descriptor, 1) <= 8)
        {
            adjustment += 4;
        }

        if ((flags & 0x100) != 0 && (targetBits[1] & 2) != 0)
        {
            adjustment += 4;
            World.CombatEffects.RemoveEffect(target, 9);
        }

        if ((mask & 0x82) != 0 && StatMaxLow(target) > 0)
        {
            adjustment += 2;
        }

        // Skill 12 adds 2 against flag bits 6; flag 0x40 subtracts the dexterity defence and flag
        // bits 0x1e add wisdom.
        if (CombatStats.SkillLevel(objects, target, 12) > 0 && (flags & 6) != 0)
        {
            adjustment += 2;
        }

        if ((flags & 0x40) != 0)
        {
            adjustment -= (ushort)CombatStats.DexterityDefence(objects, target);
        }

        if ((flags & 0x1e) != 0)
        {
            adjustment += (ushort)CombatStats.Wisdom(objects, target);
        }

        // Category 1 adds constitution, and for races 2 and 6 also twice signed combat byte 0x24
        // divided by 7: a byte of 14 adds 4.
        if (category == 1)
        {
            byte race = characterStats[24];
            if (race == 2 || race == 6)
            {
                adjustment += (ushort)(((sbyte)combatStats[0x24] << 1) / 7);
            }

            adjustment += (ushort)CombatStats.Constitution(objects, target);
        }

        // Some descriptors override: 56 subtracts 100 without levels in classes 9, 10 or 13 to 16;
        // 60 adds the target's highest level minus the cast level; 57 subtracts 100 at highest
        // level 6 or below; 21 returns 100 at highest level 6 or more, and −100 for races other
        // than 3 and 4 or targets without levels in classes 1 to 8.
        if (descriptor == 0x38 && StatMaxHigh(target) <= 0)
        {
            adjustment -= 100;
        }

        if (descriptor == 0x3c)
        {
            adjustment += (ushort)(level1 - level);
        }

        if (descriptor == 0x39 && level1 <= 6)
        {
            adjustment -= 100;
        }

        if (descriptor == 0x15)
        {
            if (level1 >= 6)
            {
                return 100;
            }

            byte race = characterStats[24];
            if (StatMaxAll(target) <= 0 || race != 3 && race != 4)
            {
                return -100;
            }
        }

        return (short)adjustment;
    }

    /// <summary>The highest of four class levels, each read as a signed byte.</summary>
    private int ClassMax(short actor, int first, int second, int third, int fourth)
    {
        // Each level is read as a signed byte before the comparisons, so a byte above 127 counts
        // as negative.
        ObjectStore objects = World.Objects;
        int pair = Math.Max((sbyte)CombatStats.ClassLevel(objects, actor, first),
            (sbyte)CombatStats.ClassLevel(objects, actor, second));
        int rest = Math.Max((sbyte)CombatStats.ClassLevel(objects, actor, third),
            (sbyte)CombatStats.ClassLevel(objects, actor, fourth));
        return Math.Max(pair, rest);
    }

    /// <summary>
    /// StatMaxFirst covers classes 1-4, StatMaxLow 5-8 and StatMaxTop 13-16; StatMaxHigh adds
    /// classes 9 and 10 and never returns less than 0.
    /// </summary>
    internal int StatMaxFirst(short actor) => ClassMax(actor, 1, 2, 3, 4);

    internal int StatMaxLow(short actor) => ClassMax(actor, 5, 6, 7, 8);

    internal int StatMaxAll(short actor) => Math.Max(StatMaxFirst(actor), StatMaxLow(actor));

    internal int StatMaxTop(short actor) => ClassMax(actor, 0xd, 0xe, 0xf, 0x10);

    internal int StatMaxHigh(short actor) => Math.Max(
        Math.Max(StatMaxTop(actor), (sbyte)CombatStats.ClassLevel(World.Objects, actor, 9)),
        Math.Max((int)(sbyte)CombatStats.ClassLevel(World.Objects, actor, 10), 0));

    /// <summary>Adjusts a hit's damage for the target's state, the power and the source's bound effect.</summary>
    /// <param name="damage">The incoming damage.</param>
    /// <param name="auxiliary">The damage used against a helpless target.</param>
    /// <param name="target">The target.</param>
    /// <param name="source">The source.</param>
    /// <param name="targetConditions">The target's own conditions.</param>
    /// <param name="mask">The hit's damage mask.</param>
    /// <param name="descriptor">The power descriptor.</param>
    /// <param name="saved">The save result.</param>
    public ushort AdjustDamage(
        ushort damage, ushort auxiliary, short target, short source,
        ActorConditions targetConditions, ushort mask, short descriptor, short saved)
    {
        // A paralysed target, or one whose combat byte 28 is 3, takes the auxiliary value instead:
        // for DirectCastBody that is the maximum roll, for drained hits twice the stored damage.
        CombatRecords records = Records;
        Span<byte> targetStats = records.CombatantOf(target);
        Span<byte> character = records.CharacterOf(target);
        short result = (short)damage;

        if (targetConditions.Has((int)EffectKind.Paralyzed) || targetStats[28] == 3)
        {
            result = (short)auxiliary;
        }

        // Descriptor 75 doubles against race 9; a mask touching 0x38 loses 2 when condition byte 0
        // carries 0x10.
        if (descriptor == 75 && character[24] == 9)
        {
            result <<= 1;
        }

        if ((mask & 0x38) != 0 && (targetConditions[0] & 0x10) != 0)
        {
            result -= 2;
        }

        // Only positive damage is shifted by the source's kind-73 effect: +1 when that effect's
        // caster shares the source's side byte, −1 otherwise.
        if (result > 0)
        {
            EffectTable? table = World.Effects?.Table;
            if (table != null)
            {
                int where = table.FindKind(source, RegionBoundPower);
                if (where < table.Count && table.Owner(where) == source)
                {
                    short attacker = table.Source(where);
                    Span<byte> sourceStats = records.CombatantOf(source);
                    if (sourceStats[CharacterRaiseCounter] == records.CombatantOf(attacker)[CharacterRaiseCounter])
                    {
                        result++;
                    }
                    else
                    {
                        result--;
                    }
                }
            }
        }

        // Descriptor 140 adds the target's armour class as ArmorClass reports it for the target
        // against itself.
        if (descriptor == 0x8c)
        {
            result = unchecked((short)(result + (short)World.Rules.ArmorClass(target, target, true)));
        }

        // An unsaved hit with mask bit 0x800 becomes the target's current hit points plus 10,
        // whatever was rolled; negative totals end at 0.
        if (saved == 0 && (mask & 0x800) != 0)
        {
            result = CombatRecords.Word(targetStats, 0);
            result += 10;
        }

        if (result < 0)
        {
            result = 0;
        }

        return (ushort)result;
    }

    /// <summary>Collects the visible objects whose position lies inside the box the two points span.</summary>
    /// <param name="descriptor">The power descriptor number.</param>
    /// <param name="x1">The first corner in world pixels.</param>
    /// <param name="y1">The first corner in world pixels.</param>
    /// <param name="x2">The second corner in world pixels.</param>
    /// <param name="y2">The second corner in world pixels.</param>
    /// <param name="list">The output list, cleared first.</param>
    public int VisibleBox(short descriptor, short x1, short y1, short x2, short y2, List<(int Owner, int Primary)> list)
    {
        // The corners are ordered first, so (50,10) and (20,40) search x from 20 to 50 and y from
        // 10 to 40.
        ArgumentNullException.ThrowIfNull(list);
        list.Clear();
        int x = x1, y = y1, x2B = x2, y2B = y2;
        if (x > x2B)
        {
            (x, x2B) = (x2B, x);
        }

        if (y > y2B)
        {
            (y, y2B) = (y2B, y);
        }

        ReadOnlySpan<byte> descriptorRecord = World.PowerTable.Record(descriptor);
        // Bit 2 of the power record's word at 26 requires each owner's visual row to carry byte 2
        // bit 6.
        bool damageBit = (BinaryPrimitives.ReadInt16LittleEndian(descriptorRecord.Slice(26)) & 2) != 0;
        VisibleObjects table = World.Resolver.Visible;
        for (int index = 0; index < Handles; index++)
        {
            // Each visible record is 8 bytes, with x at 0, y at 2 and the owner at 6; all 320 rows
            // are read regardless of the table's Count, and the walk stops at 64 entries.
            ReadOnlySpan<byte> row = table.Records.Slice(index * 8, 8);
            short owner = BinaryPrimitives.ReadInt16LittleEndian(row.Slice(6));
            if (VisibleObjectFits(list, owner, damageBit, out short objectX, out short objectY, row))
            {
                if (objectX >= x && objectX <= x2B && objectY >= y && objectY <= y2B)
                {
                    list.Add((owner, 0));
                    if (list.Count >= ListLimit)
                    {
                        break;
                    }
                }
            }
        }

        return list.Count;
    }

    /// <summary>The parsed power gate tables; a power cast without them is unsupported.</summary>
    public PowerGateTables? GateTables { get; set; }
    private PowerGateTables Gate =>
        GateTables ?? throw new ScriptUnsupportedException("The power gate tables are not loaded.");

    /// <summary>The last psionic check's roll, written by <see cref="PsionicCast"/>.</summary>
    public sbyte PsionicRoll { get; set; }

    /// <summary>The power's reach at level one.</summary>
    private int ReachAtLevelOne(short descriptor)
    {
        // The targeting service gets this world's power table on first use when it has none.
        Targeting targeting = World.Targeting;
        targeting.Powers ??= World.PowerTable;
        return targeting.ReachOf(descriptor, 1);
    }

    /// <summary>The descriptor's flags bit 0x0004.</summary>
    internal bool FlagsBit2(short descriptor) => (Descriptor(descriptor).Flags & 0x0004) != 0;

    /// <summary>The descriptor's flags bit 0x0008.</summary>
    internal bool FlagsBit3(short descriptor) => (Descriptor(descriptor).Flags & 0x0008) != 0;

    /// <summary>The descriptor's flags bits 0x0026.</summary>
    internal bool FlagsMask26(short descriptor) => (Descriptor(descriptor).Flags & 0x0026) != 0;

    /// <summary>The descriptor's flags bit 0x0080.</summary>
    internal bool FlagsBit7(short descriptor) => (Descriptor(descriptor).Flags & 0x0080) != 0;

    /// <summary>The power-group byte of a descriptor; direct descriptors carry group 3.</summary>
    private int Group(short descriptor) => descriptor < 172 ? World.CombatAi.Tables.PowerGroup(descriptor) : 3;

    /// <summary>Whether a spell descriptor's power group is 1 through 3.</summary>
    internal bool GroupOneToThree(short descriptor)
    {
        // Only spells 0 to 137 have a group here, and the group byte is read signed.
        if (descriptor < 0 || descriptor >= 138)
        {
            return false;
        }

        sbyte group = (sbyte)World.CombatAi.Tables.PowerGroup(descriptor);
        return group > 0 && group <= 3;
    }

    /// <summary>Whether the descriptor's save category is 4.</summary>
    internal bool SaveCategoryFour(short descriptor) =>
        descriptor != -1 && Descriptor(descriptor).SaveFlags >> 5 == 4;

    private bool IsRace(short handle, int race) => World.Rules.IsRace(handle, race);

    /// <summary>Whether a handle roots to a character footprint, with its combat row and character row.</summary>
    private bool TryCombatant(short handle, out int combat, out int character)
    {
        // combat is the handle's object-table index and character the footprint's character row;
        // both are 0 on failure.
        combat = 0;
        if (ActorFootprint.Character(World.Objects, handle) is not { } characterRow)
        {
            character = 0;
            return false;
        }

        character = characterRow;
        combat = World.Objects.Entry(handle).Index;
        return true;
    }

    /// <summary>The character record's race byte.</summary>
    private byte CharacterRace(int character) => World.CombatRecords.Character(character)[0x18];

    /// <summary>Whether the handle's race is 1 through 7.</summary>
    internal bool RaceOneToSeven(short handle)
    {
        if (!TryCombatant(handle, out _, out int character))
        {
            return false;
        }

        int race = (sbyte)CharacterRace(character);
        return race >= 1 && race <= 7;
    }

    /// <summary>Whether the handle's race is 1 through 7 or 12.</summary>
    internal bool RaceOneToSevenOrTwelve(short handle)
    {
        if (RaceOneToSeven(handle))
        {
            return true;
        }

        return TryCombatant(handle, out _, out int character) && (sbyte)CharacterRace(character) == 12;
    }

    /// <summary>The number of actors of the other sides within 28 pixels.</summary>
    private int NearbyOthers(short handle)
    {
        // The ring has radius 28 around the handle's cached position and uses 3 minus its side
        // byte as the mask; a handle that is not a footprint counts no one.
        if (!TryCombatant(handle, out int combat, out _))
        {
            return 0;
        }

        sbyte pairing = (sbyte)World.CombatRecords.Combatant(combat)[CharacterRaiseCounter];
        (ushort positionX, ushort positionY) = World.Actors.CachedPosition(handle);
        short x = (short)positionX;
        short y = (short)positionY;
        return World.Areas.Ring(x, y, 28, 3 - pairing, true).Count;
    }

    /// <summary>Whether the two actors' footprints touch.</summary>
    private bool Adjacent(short first, short second) => World.PathService.FootprintDistance(first, second) <= 1;

    /// <summary>Whether a race-8 handle of level seven or more beats eight on a d20.</summary>
    internal bool OgreHigh(short handle)
    {
        // Needs character race 8 and highest level 7 or more; then a d20 above 8, twelve chances
        // in twenty, refuses.
        if (!TryCombatant(handle, out int combat, out int character) || (sbyte)CharacterRace(character) != 8)
        {
            return false;
        }

        if (CombatStats.HighestLevel(World.Objects, handle) < 7)
        {
            return false;
        }

        return Dice.Roll(World.Random.Next, 1, 20) > 8;
    }

    /// <summary>Whether the next weapon in the list is of the item type.</summary>
    private bool HoldsWeapon(int itemType, AttackList list)
    {
        // The first weapon from NextWeapon must be a kind-1 entry with signed type byte 17 at most
        // 13 and item word 0 equal to the type.
        int cursor = list.NextWeapon(Records, -2, 1, out _);
        if (cursor == -1 || list.Kind(cursor) != 1)
        {
            return false;
        }

        Span<byte> equipped = Records.Item(list.Index(cursor));
        return (sbyte)equipped[17] <= 13 && CombatRecords.Word(equipped, 0) == itemType;
    }

    /// <summary>
    /// The targets inside a power's area: a circle when the power has no effect visual, otherwise
    /// the visual's rectangle, ring or sector; a follow-up walks the visible objects instead of
    /// the combatants.
    /// </summary>
    internal List<int> TargetList(short source, short descriptor, short x, short y, byte mask, bool followUp)
    {
        // The aim point is passed as both corners, so a segment type sees zero length;
        // AreaGeometry then replaces x and y with the area centre, while originX and originY keep
        // the aim point for the sector's direction.
        ReadOnlySpan<byte> record = (World.PowerTable
            ?? throw new ScriptUnsupportedException("The power descriptor table is not loaded.")).Record(descriptor);
        short originX = x;
        short originY = y;
        byte level = DescriptorLevel(source, descriptor);
        int size = AreaGeometry(descriptor, level, source, x, y, x, y, out x, out y, out int angle);

        List<(int Owner, int Primary)> candidates = new();
        sbyte shape = (sbyte)record[0x17];
        if (shape == -1)
        {
            // Without a visual the circle search keeps only its first candidate, so such powers
            // strike at most one target.
            if ((followUp ? VisibleRing(descriptor, x, y, size / 2, candidates) : Ring(x, y, size / 2, mask, candidates)) > 1)
            {
                candidates.RemoveRange(1, candidates.Count - 1);
            }

            return Filter(source, candidates, descriptor);
        }

        byte[] visual = EffectVisualRow(shape);
        (short width, short length, short offsetX, short offsetY) = AreaOffsets(descriptor, size);

        AreaShape descriptorShape = (AreaShape)((visual[5] >> 2) & 3);
        switch (descriptorShape)
        {
            case AreaShape.Rectangle:
            {
                // The rectangle runs along y from half a length above the centre to half a length
                // below less offsetY, both ends rotated by the area angle; combatants are matched
                // within the width and line of sight, visible objects within an upright box as
                // wide as the length.
                short shiftY = (short)(length / 2);
                (short ax, short ay) = (x, (short)(y - shiftY));
                (short bx, short by) = (x, (short)(y + shiftY - offsetY));
                RotatePoint(x, y, ref ax, ref ay, angle);
                RotatePoint(x, y, ref bx, ref by, angle);
                if (followUp)
                {
                    VisibleRectangle(descriptor, ax, ay, bx, by, length, candidates);
                }
                else
                {
                    RotatedRectangle(ax, ay, bx, by, width, 0, true, mask, candidates);
                }

                break;
            }

            case AreaShape.Ring:
            {
                // The ring centre is the area centre moved by the offsets.
                short centreX = (short)(x + offsetX);
                short centreY = (short)(y + offsetY);
                if (!followUp)
                {
                    Ring(centreX, centreY, size / 2, mask, candidates);
                }
                else
                {
                    VisibleRing(descriptor, centreX, centreY, size / 2, candidates);
                }

                break;
            }

            case AreaShape.Sector:
            {
                // The sector opens half an angle each side of the caster's direction to the aim
                // point, not the area angle: a direction of 250 with half 20 spans 230 to 14.
                int half = World.Areas.Angle(0, 0, (short)(length / 2), (short)-width);

                (ushort casterX, ushort casterY) = World.Actors.CachedPosition(source);
                int towardTarget = World.Areas.Angle((short)casterX, (short)casterY, originX, originY);
                short centreX = (short)(x + offsetX);
                short centreY = (short)(y + offsetY);
                int from = (towardTarget - half) & 0xff;
                int to = (towardTarget + half) & 0xff;

                if (followUp)
                {
                    VisibleSector(descriptor, centreX, centreY, size / 2, from, to, candidates);
                }
                else
                {
                    candidates.AddRange(World.Areas.Sector(centreX, centreY, size / 2, from, to, mask, true, source));
                }

                break;
            }
        }

        // Every shape's candidates pass through Filter.
        return Filter(source, candidates, descriptor);
    }

    /// <summary>The level a descriptor is cast at: the spell level, the psionic class level, or 6.</summary>
    private byte DescriptorLevel(short source, short descriptor)
    {
        // Spells 0 to 137 take the table level, 138 to 171 the class-12 level, and attacks or 172
        // and above level 6.
        if (descriptor < 0 || descriptor >= 138)
        {
            return descriptor < 138 || descriptor >= FirstDirectDescriptor
                ? (byte)6
                : (byte)CombatStats.ClassLevel(World.Objects, source, PsionicDiscipline);
        }

        return (byte)World.PowerTable.Level(source, descriptor);
    }

    /// <summary>
    /// The area's size, centre and angle from the power's targeting type: a segment between the
    /// two points, or the reach from the source toward the first point.
    /// </summary>
    private int AreaGeometry(short descriptor, byte level, short source, short x1, short y1, short x2, short y2, out short outX, out short outY, out int angle)
    {
        // The outputs default to the first point and angle 0; attacks return size 0.
        outX = x1;
        outY = y1;
        angle = 0;
        if (descriptor == -1)
        {
            return 0;
        }

        ReadOnlySpan<byte> record = World.PowerTable.Record(descriptor);
        sbyte shape = (sbyte)record[0x17];
        // Without a visual an empty 18-byte row is used, so the turn is 0.
        byte[] visual = shape == -1 ? new byte[18] : EffectVisualRow(shape);

        (ushort sourceXu, ushort sourceYu) = World.Actors.CachedPosition(source);
        short sourceX = (short)sourceXu;
        short sourceY = (short)sourceYu;
        // A source standing on the first point is moved one pixel in y so the angle to that point
        // is defined.
        if (sourceX == x1 && sourceY == y1)
        {
            sourceY--;
        }

        // Angles use a 256-step circle; the turn is byte 6's high nibble times 16, so a nibble of
        // 4 turns a quarter circle.
        int turn = ((visual[6] >> 4) & 15) << 4;
        int reach;
        // Targeting type 2 (record byte 12) spans the two points: their distance is the size and
        // their midpoint the centre. Other types take the power's reach at the level, angled from
        // the source toward the first point; type 6 sets the centre 4 pixels from the source in
        // that direction, and type 7 at the first point's x on the source's y.
        if (record[0xc] == 2)
        {
            reach = World.Areas.PixelDistance(x1, y1, x2, y2);
            angle = (World.Areas.Angle(x1, y1, x2, y2) + turn) & 0xff;
            outX = (short)((x1 + x2) / 2);
            outY = (short)((y1 + y2) / 2);
        }
        else
        {
            reach = World.Targeting.ReachOf(descriptor, level);
            angle = (World.Areas.Angle(sourceX, sourceY, x1, y1) + turn) & 0xff;
            if (record[0xc] == 6)
            {
                AngleVector((short)World.Areas.Angle(sourceX, sourceY, x1, y1), 4, out short directionX, out short directionY);
                outX = (short)(sourceX + directionX);
                outY = (short)(sourceY + directionY);
            }
            else if (record[0xc] == 7)
            {
                outX = x1;
                outY = sourceY;
            }
        }

        // Sizes below 1 come back as 1.
        return reach >= 1 ? (short)reach : (short)1;
    }

    /// <summary>The area's width, length and offsets from its effect visual.</summary>
    private (short Width, short Length, short OffsetX, short OffsetY) AreaOffsets(short descriptor, int size)
    {
        ReadOnlySpan<byte> record = World.PowerTable.Record(descriptor);
        // Attacks and powers without a visual use the size as both width and length, with no
        // offsets.
        if (descriptor == -1 || record[0x17] == 0xff)
        {
            return ((short)size, (short)size, 0, 0);
        }

        byte[] visual = EffectVisualRow((sbyte)record[0x17]);
        // Visual bytes 7 and 8 are signed anchors; a non-negative anchor scales with the size, a
        // negative one is a fixed extent. Byte 9 bits 4-5 and 6-7, minus 1, give each offset's
        // direction. Size 64, anchors 32 and 16, bits 4-5 at 2 and bits 6-7 at 1: expansion 64 ×
        // 256 / 32 = 512, width 64, first offset (32 × 512 >> 8) / 2 = 32, length 16 × 512 >> 8 =
        // 32, second offset 0.
        int anchor = (sbyte)visual[7];
        int focusAnchor = (sbyte)visual[8];
        short anchorLead = (short)(Math.Abs(anchor) * (((visual[9] >> 4) & 3) - 1));
        short focusLead = (short)(Math.Abs(focusAnchor) * (((visual[9] >> 6) & 3) - 1));

        short width;
        short length;
        int expansion = 0;
        if (anchor >= 0)
        {
            expansion = ((short)size << 8) / Math.Abs(anchor);
            width = (short)size;
            anchorLead = (short)(((anchorLead * expansion) >> 8) / 2);
        }
        else
        {
            // With a negative first anchor the expansion comes from the second anchor, and the
            // first offset keeps only its size, halved.
            expansion = ((short)size << 8) / Math.Abs(focusAnchor);
            width = (short)-anchor;
            anchorLead = (short)(Math.Abs((int)anchorLead) / 2);
        }

        if (focusAnchor >= 0)
        {
            length = (short)((focusAnchor * expansion) >> 8);
            focusLead = (short)(((focusLead * expansion) >> 8) / 2);
        }
        else
        {
            length = (short)-focusAnchor;
            focusLead = (short)(Math.Abs((int)focusLead) / 2);
        }

        return (width, length, anchorLead, focusLead);
    }

    /// <summary>The combatants within a circle.</summary>
    private int Ring(short x, short y, int radius, byte mask, List<(int Owner, int Primary)> list)
    {
        // Returns the count of the whole list, including anything it held before.
        list.AddRange(World.Areas.Ring(x, y, radius, mask, true));
        return list.Count;
    }

    /// <summary>The vector of the given length along an angle.</summary>
    /// <returns>The y output.</returns>
    internal short AngleVector(short angle, short radius, out short x, out short y)
    {
        // The angle table holds unit vectors scaled by 256, so multiplying by the radius and
        // shifting right by 8 gives pixels: radius 4 at a table entry of (256,0) gives (4,0).
        long centiunit = ((long)radius << 8) / 256;
        (short unitX, short unitY) = World.Areas.AngleTable[angle & 0xff];
        x = (short)((unitX * centiunit) >> 8);
        y = (short)((unitY * centiunit) >> 8);
        return y;
    }

    /// <summary>Rotates a point about a centre.</summary>
    internal void RotatePoint(short cx, short cy, ref short px, ref short py, int turn)
    {
        // The point is turned into angle and distance around the centre, the turn is added modulo
        // 256, and the point is rebuilt from the angle table at that distance before being moved
        // back.
        px = (short)(px - cx);
        py = (short)(py - cy);
        int angle = World.Areas.Angle(0, 0, px, py);
        short distance = (short)World.Areas.PixelDistance(0, 0, px, py);
        int rotated = (angle + turn) & 0xff;
        (short unitX, short unitY) = World.Areas.AngleTable[rotated];
        px = (short)((long)unitX * distance >> 8);
        py = (short)((long)unitY * distance >> 8);
        px = (short)(px + cx);
        py = (short)(py + cy);
    }

    /// <summary>The combatants inside a rotated rectangle.</summary>
    private void RotatedRectangle(short x1, short y1, short x2, short y2, int width, int flag, bool sight, byte mask, List<(int Owner, int Primary)> list) =>
        RotatedRectangle(ref x1, ref y1, ref x2, ref y2, width, flag, sight, mask, list);

    /// <summary>
    /// The combatants inside a rotated rectangle; the rotated corners write back through the
    /// reference parameters.
    /// </summary>
    internal void RotatedRectangle(ref short x1, ref short y1, ref short x2, ref short y2, int width, int flag, bool sight, byte mask, List<(int Owner, int Primary)> list)
    {
        // Both corners are turned by minus the segment angle about the midpoint, so each object's
        // turned position can be tested against an upright band: y between the ends, x within half
        // the width of the first corner.
        short centreX = (short)((x1 + x2) / 2);
        short centreY = (short)((y1 + y2) / 2);
        int angle = World.Areas.Angle(x2, y2, x1, y1);
        short half = (short)(width / 2);
        RotatePoint(centreX, centreY, ref x1, ref y1, -angle);
        RotatePoint(centreX, centreY, ref x2, ref y2, -angle);
        for (int index = 0; index < Handles; index++)
        {
            (ObjectKind kind, int slot) = World.Objects.Entry(index);
            if (kind != ObjectKind.Combatant)
            {
                continue;
            }

            // The mask is tested against the combatant's signed side byte; no overlap skips it.
            if ((mask & (sbyte)World.CombatRecords.Combatant(slot)[CharacterRaiseCounter]) <= 0)
            {
                continue;
            }

            (ushort objectXu, ushort objectYu) = World.Actors.CachedPosition(index);
            short objectX = (short)objectXu;
            short objectY = (short)objectYu;
            short turnedX = objectX;
            short turnedY = objectY;
            RotatePoint(centreX, centreY, ref turnedX, ref turnedY, -angle);
            int bound;
            // Inside the band the bound is the larger axis distance from the centre; outside it, a
            // non-zero flag still admits objects within half the width of either end, measured to
            // the unturned position.
            if (turnedY >= y1 && turnedY <= y2 && x1 - half <= turnedX && x1 + half >= turnedX)
            {
                bound = Math.Max(Math.Abs((short)(centreY - turnedY)), Math.Abs((short)(centreX - turnedX)));
            }
            else
            {
                if (flag == 0)
                {
                    continue;
                }

                bound = World.Areas.PixelDistance(x1, y1, objectX, objectY);
                if (bound > half)
                {
                    bound = World.Areas.PixelDistance(x2, y2, objectX, objectY);
                    if (bound > half)
                    {
                        continue;
                    }
                }
            }

            // Line of sight is checked on 16-pixel tiles from the centre unless sight is false;
            // CombatEntry.Insert receives the handle with its bound.
            if (!sight || !World.Obstructed(centreX / 16, centreY / 16, (short)objectXu >> 4, (short)objectYu >> 4))
            {
                CombatEntry.Insert(list, index, bound);
            }
        }
    }

    /// <summary>Whether a visible record's owner may be listed: it has an image, passes the damage-bit gate and is not listed yet.</summary>
    private bool VisibleObjectFits(IReadOnlyList<(int Owner, int Primary)> list, int owner, bool damageBit, out short objectX, out short objectY, ReadOnlySpan<byte> record)
    {
        // The coordinates are read before any test, so callers get them on every return. A
        // negative owner, an actor record byte 14 of 0, a missing damage bit, or an owner already
        // listed rejects the record.
        objectX = BinaryPrimitives.ReadInt16LittleEndian(record);
        objectY = BinaryPrimitives.ReadInt16LittleEndian(record[2..]);
        if (owner < 0)
        {
            return false;
        }

        byte type = World.Actors.RecordBytes(owner)[14];
        if (type == 0)
        {
            return false;
        }

        if (damageBit && (EffectVisualRow(type)[2] >> 6 & 1) == 0)
        {
            return false;
        }

        return !list.Any(e => e.Owner == owner);
    }

    /// <summary>The visible objects within a circle.</summary>
    private int VisibleRing(short descriptor, short x, short y, int radius, List<(int Owner, int Primary)> list)
    {
        bool damageBit = (BinaryPrimitives.ReadInt16LittleEndian(World.PowerTable.Record(descriptor).Slice(26)) & 2) != 0;
        return CollectVisible(damageBit, list, (objectX, objectY) => World.Areas.PixelDistance(x, y, objectX, objectY) <= radius);
    }

    /// <summary>The visible objects within a sector.</summary>
    internal int VisibleSector(short descriptor, short x, short y, int radius, int from, int to, List<(int Owner, int Primary)> list)
    {
        bool damageBit = (BinaryPrimitives.ReadInt16LittleEndian(World.PowerTable.Record(descriptor).Slice(26)) & 2) != 0;
        // The span is measured forward from from to to, modulo 256: from 250 to 10 spans 16, and
        // an object at angle 3 lies (3 − 250) & 255 = 9 into it.
        int width = (to - from) & 0xff;
        return CollectVisible(damageBit, list, (objectX, objectY) => World.Areas.PixelDistance(x, y, objectX, objectY) <= radius
            && ((World.Areas.Angle(x, y, objectX, objectY) - from) & 0xff) <= width);
    }

    /// <summary>The visible objects within an upright rectangle between the two points.</summary>
    internal int VisibleRectangle(short descriptor, short x1, short y1, short x2, short y2, int length, List<(int Owner, int Primary)> list)
    {
        bool damageBit = (BinaryPrimitives.ReadInt16LittleEndian(World.PowerTable.Record(descriptor).Slice(26)) & 2) != 0;
        // The box is upright, centred on the x of whichever point has the smaller y, as wide as
        // the length and spanning the two y values.
        short centre = x1, low = y1, high = y2;
        if (y1 > y2)
        {
            (low, high, centre) = (y2, y1, x2);
        }

        short half = (short)(length / 2);
        return CollectVisible(damageBit, list, (objectX, objectY) =>
            objectY >= low && objectY <= high && objectX >= centre - half
            && objectX <= centre + half);
    }

    /// <summary>Walks the visible objects and lists those that fit and lie inside, up to the list limit.</summary>
    private int CollectVisible(bool damageBit, List<(int Owner, int Primary)> list, Func<short, short, bool> inside)
    {
        VisibleObjects visibleObjects = World.Resolver.Visible;
        // Unlike VisibleBox, this walk stops at the table's Count; both stop once 64 owners are
        // listed.
        for (int visible = 0; visible < visibleObjects.Count && list.Count < ListLimit; visible++)
        {
            ReadOnlySpan<byte> record = visibleObjects.Records.Slice(visible * 8, 8);
            short owner = BinaryPrimitives.ReadInt16LittleEndian(record[6..]);
            if (VisibleObjectFits(list, owner, damageBit, out short objectX, out short objectY, record) && inside(objectX, objectY))
            {
                list.Add((owner, 0));
            }
        }

        return list.Count;
    }

    /// <summary>Drops the candidates the power's restrictions refuse.</summary>
    private List<int> Filter(short source, List<(int Owner, int Primary)> list, short descriptor)
    {
        // Entries are removed in place and the index is stepped back, so the entry that slides
        // into the gap is not skipped; the count is held in a byte.
        byte size = (byte)list.Count;
        for (int memory = 0; size > memory; memory++)
        {
            if (!Related(list[memory].Owner, source, descriptor))
            {
                list.RemoveAt(memory);
                size--;
                memory--;
            }
        }

        return list.Select(e => e.Owner).ToList();
    }

    /// <summary>
    /// Related is only the race and side test, the same one Ineligible applies during Resolve.
    /// </summary>
    private bool Related(int target, int source, int descriptor) => TargetKindAllows((short)target, (short)source, (short)descriptor);

    /// <summary>The save column each save category reads.</summary>
    internal static readonly short[] SaveCategoryMap = [1, 1, 1, 2, 3, 3, 4, 5, 5, 5];

    /// <summary>The working values of one effect dispatch.</summary>
    private struct DispatchFrame
    {
        /// <summary>
        /// Target and Source are the hit's handles and Snapshot the conditions object Resolve
        /// passed in; Pending collects the recalculation and refresh bits, and Magnitude starts at
        /// 0 in each dispatch.
        /// </summary>
        public short Target;
        public short Source;
        public ActorConditions Snapshot;
        public short Descriptor;
        public byte Saved;
        public byte Level;
        public byte Allegiance;
        public short Duration;
        public PowerResult Result;
        public byte Pending;
        public byte Magnitude;
    }
}
