/*
 * Runs one combat turn for a computer-controlled combatant. TakeTurn checks the actor, refreshes
 * the AI mode, and keeps or picks a target. It may then repack support items and tries, in order:
 * a ready power, an innate power, a special power, a direct attack, and a move toward or away from
 * the target; failing all of these it ends or holds the turn. Per-turn state lives in CombatState
 * arrays indexed by the combatant's pool slot (PlannedTarget, TargetFound, Acted and the
 * ActionWords flag bits), which the steps read and clear as they go. Records are read from the
 * world's object pools as little-endian bytes and words at fixed offsets, and random draws are
 * scaled as value * n / 0x8000.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// Original CB_ai.c and CB_supp.c: combat orders for party allies and
/// hostile AI metaobjects, including their powers, innate powers, and
/// support items. The power choice keeps its first maximum over eligible
/// powers.
/// </summary>
public sealed class CombatAi
{
    public const int TurnContinues = 2;
    public const int MoveOrdered = 3;
    public const int CombatBehaviourOffset = 30;

    /// <summary>
    /// Combat record offsets: word 22 gates innate powers and byte 37 must exceed 9 for the power
    /// step. NoTarget, 9999, also marks an item with no type and an empty cycle cursor.
    /// </summary>
    internal const int CombatInnate = 22;
    internal const int CombatPowerChance = 37;
    internal const int NoTarget = 9999;

    private const int AttackRadius = 24;
    private const int FleeBehaviour = 1;
    private const int ImmobileBehaviour = 8;
    /// <summary>
    /// Bits of a combatant's ActionWords entry: 0x100 refreshes the AI mode, 0x40 asks for support
    /// repacking, 0x200 allows an innate attempt and 0x80 a special attack. TakeTurn also tests bit
    /// 1 (FleeBehaviour) and NoWeaponTarget tests bit 2.
    /// </summary>
    private const ushort BehaviourRefresh = 0x100;
    private const ushort PowerDue = 0x40;
    private const ushort InnateDue = 0x200;
    private const ushort SpecialDue = 0x80;
    private const int CloseRange = 5;
    /// <summary>
    /// The value 10 is also used as the contents entry stride, the item record offset of its type,
    /// the template byte holding weapon reach, and support category 10.
    /// </summary>
    private const int StepMoves = 10;
    private const int PowerBufferWords = 138;
    private const int ItemKind = 1;
    private const int FleeOrder = 1;
    private const int TileOrder = 15;
    private readonly GameWorld world;
    private IAiLinks _links;
    private Func<int> _random;
    /// <summary>
    /// Support packing keeps the total packed cost at 2 or less across 14 categories; 30 is the
    /// weight threshold.
    /// </summary>
    private const int SupportCategories = 14;
    private const int SupportClassLimit = 14;
    private const int MaxPackedCost = 2;
    private const int MaxPackedWeight = 30;
    /// <summary>
    /// Special table entries are cast as power id + 138, so entry 0 becomes power 138.
    /// </summary>
    private const int FirstSpecialPower = 138;
    private const int TileSearchRadius = 2;
    private const int MapColumns = 128;
    private const int MapRows = 98;
    private const int InnateChance = 4;
    private const int SpecialField = 70;
    private const int SkillForSpecial = 12;
    private const int CycleMask = 2;
    private const int CycleRadius = 24;
    private AiPowerBook _book;
    private PsionicUpkeep _upkeep;

    /// <summary>
    /// Both helpers are built on first read and reused afterwards.
    /// </summary>
    public AiPowerBook Book => _book ??= new AiPowerBook(world);
    public PsionicUpkeep Upkeep => _upkeep ??= new PsionicUpkeep(world);

    /// <summary>
    /// Repeats passes until one pass moves nothing. Each pass scans the actor's list. Items already
    /// in a category (byte 17 below 14) mark that category used and add their packed cost and
    /// weight. Any other item qualifies when character word 18 shares a bit with template word 16.
    /// A qualifying item becomes the candidate for every category whose class equals its template
    /// byte 9. At most one item is moved per pass.
    /// </summary>
    public void SupportPowers(int actor, int weapon, int count, byte[] list)
    {
        // weapon is an entry index, and only values above 0 count, so entry 0 never acts as the
        // weapon. Its item id lets it win a category over other candidates.
        int weaponId = weapon > 0 ? ItemId(EntryIndex(list, weapon)) : 0;
        bool keepPacking;
        do
        {
            // The arrays are rebuilt each pass because a move changes the list; -1 in best means
            // no candidate.
            int[] used = new int[SupportCategories];
            int[] best = new int[SupportCategories];
            Array.Fill(best, -1);
            int cost = 0;
            int weight = 0;
            for (int e = 0; e < count; e++)
            {
                if (EntryKind(list, e) != ItemKind)
                {
                    continue;
                }
                int item = EntryIndex(list, e);
                int type = ItemType(item);
                if (type == NoTarget)
                {
                    continue;
                }
                // Item byte 17 holds the support category; values of 14 or more mean the item is
                // not packed.
                byte packed = ItemByte(item, 17);
                if (packed < SupportCategories)
                {
                    used[packed] = 1;
                    cost += PackedCost(type);
                    weight += PackedWeight(type);
                    continue;
                }
                Combatant(actor, out _, out int character);
                if ((CharacterWord(character, 18) & TypeWord(type, 16)) == 0)
                {
                    continue;
                }
                // An immobile character only considers items of template class 12.
                if (CharacterByte(character, 24) == ImmobileBehaviour &&
                    TypeByte(type, 9) != SkillForSpecial)
                {
                    continue;
                }
                for (int category = 0; category < SupportCategories; category++)
                {
                    if (TypeByte(type, 9) != Tables.ItemClass(category))
                    {
                        continue;
                    }
                    // The first matching entry is kept unless the weapon item comes later, which
                    // replaces it. A later non-weapon never displaces an earlier pick.
                    if (ItemId(item) == weaponId || best[category] < 0)
                    {
                        best[category] = e;
                    }
                }
            }
            keepPacking = false;
            // The loop stops at the first successful move, and the do-while then rescans from
            // scratch.
            for (int category = 0; category < SupportCategories && !keepPacking; category++)
            {
                if (used[category] != 0 || best[category] < 0)
                {
                    continue;
                }
                int type = ItemType(EntryIndex(list, best[category]));
                // Example: with 1 already packed, a type costing 2 gives 3 > 2 and is skipped,
                // while a type costing 1 fits exactly.
                if (cost + PackedCost(type) > MaxPackedCost)
                {
                    continue;
                }
                // A heavy item is refused only when the packed weight already exceeds 30 and the
                // item's own weight also exceeds 30.
                if (weight > MaxPackedWeight && PackedWeight(type) > MaxPackedWeight)
                {
                    continue;
                }
                // Categories 2, 3 and 10 pass relation 78 to Move; every other category passes 77.
                bool limited = category is >= 2 and <= 3 || category == StepMoves;
                int relation = limited ? 78 : 77;
                // The list is regathered after a successful move so the next pass scans the new
                // layout.
                ContentList contents = world.Contents.Gather(actor, list);
                keepPacking = world.Contents.Move(
                    contents, best[category], category, contents, relation, 0);
                if (keepPacking)
                {
                    world.Contents.Gather(actor, list);
                }
            }
        } while (keepPacking);
    }

    public AiTables Tables { get; set; } = AiTables.Empty;

    /// <summary>Original ai_cast_best over the ready (power, uses) list.</summary>
    public bool CastBest(int actor, int count, short[] powers)
    {
        // A power is cast only if it also has a tile with positive gain. Both point pairs aim at
        // that tile's centre, tile * 16 + 8; for example, tile 5 gives 88. One use of the power is
        // then spent.
        int power = ChoosePower(actor, count, powers);
        if (power < 0)
        {
            return false;
        }
        if (!TargetTile(actor, power, out int tileX, out int tileY))
        {
            return false;
        }
        Links.BeginTurn(actor);
        FocusOn(actor);
        Links.CastPower(actor, -1, power, 0,
            (tileX << 4) + 8, (tileY << 4) + 8,
            (tileX << 4) + 8, (tileY << 4) + 8);
        Links.SpendPowerUse(actor, power);
        return true;
    }

    /// <summary>
    /// The ready power with the highest random weight among those the actor
    /// still has uses of, or -1.
    /// </summary>
    public int ChoosePower(int actor, int count, short[] powers)
    {
        // Because bestWeight starts at 0 and the comparison is strict, a power whose draw comes
        // out 0 or negative is never chosen, and ties keep the earliest. Example: weight byte 40
        // with a draw of 16384 gives 16384 * 40 / 32768 = 20.
        int chosen = -1;
        int bestWeight = 0;
        for (int i = 0; i < count; i++)
        {
            short power = powers[i];
            // Powers with no uses left are skipped before drawing, so they consume no random
            // values.
            if (Links.PowerUses(actor, power) <= 0)
            {
                continue;
            }
            int weight = PowerWeight(power);
            if (weight > bestWeight)
            {
                bestWeight = weight;
                chosen = power;
            }
        }
        return chosen;
    }

    public CombatAi(GameWorld world)
    {
        this.world = world;
    }

    /// <summary>
    /// Adapts the combat engine to the AI's service shapes. A null value
    /// selects the engine itself, built lazily.
    /// </summary>
    public IAiLinks Links
    {
        get => _links ??= new AiLinks(world);
        set => _links = value;
    }

    /// <summary>
    /// The shared engine random source; a null value selects it, built
    /// lazily.
    /// </summary>
    public Func<int> Random
    {
        get => _random ??= world.Random.Next;
        set => _random = value;
    }

    /// <summary>
    /// One combat turn for an allied or hostile character. Returns
    /// MoveOrdered while the actor moves or still has actions after an
    /// attack, otherwise TurnContinues.
    /// </summary>
    public int TakeTurn(int actor)
    {
        CombatState combat = world.CombatState;
        IAiLinks links = Links;
        int ok = -1;
        // An actor with no character returns at once, without ending its turn through the links.
        if (!Combatant(actor, out int pool, out _))
        {
            return TurnContinues;
        }
        // AiMode is a single shared byte. It is refreshed only when this actor's refresh bit is
        // set; otherwise the last stored value is used.
        if ((combat.ActionWords[pool] & BehaviourRefresh) != 0)
        {
            combat.AiMode = (byte)links.AiMode(actor);
        }
        if (combat.AiMode == ImmobileBehaviour)
        {
            links.EndTurn(actor);
            return TurnContinues;
        }
        int target = combat.PlannedTarget[pool];
        // A planned target is kept only while it still resolves to a combatant whose byte 28, read
        // signed, is 2 or less. Otherwise the plan is cleared.
        if (target >= 0)
        {
            if (Combatant(target, out int targetPool, out _) &&
                (sbyte)CombatByte(world, targetPool, 28) <= 2)
            {
                combat.TargetFound[pool] = 1;
            }
            else
            {
                target = -1;
                combat.PlannedTarget[pool] = -1;
            }
        }
        // 800 bytes hold 80 contents entries of 10 bytes each.
        byte[] list = new byte[800];
        int count = world.Contents.Gather(actor, list).Count;
        if (combat.TargetFound[pool] == 0xFF)
        {
            // Each pass asks ChooseAttack for the next weapon below the previous pick, then calls
            // PickTarget. PickTarget returns 1 on every path, so the body runs once. PickTarget
            // also keeps an existing target unchanged.
            do
            {
                ok = ChooseAttack(actor, list, count, ok, false);
            }
            while (PickTarget(actor, pool, ref target, ItemOf(list, ok), AttackRadius, false) == 0);
            if (target >= 0)
            {
                combat.PlannedTarget[pool] = (short)target;
            }
        }
        int distance = 0;
        int range = 0;
        short[] ready = new short[PowerBufferWords];
        // A target of -1 also falls back here, because (ushort)-1 is 65535, which is at least
        // 9999.
        if (combat.TargetFound[pool] == 0xFF || (ushort)target >= NoTarget)
        {
            return NoWeaponTarget(actor, pool, count, list);
        }
        // Support repacking runs once per set bit; clearing the bit stops it from repeating on
        // later turns.
        if ((combat.ActionWords[pool] & PowerDue) != 0)
        {
            SupportPowers(actor, ok, count, list);
            combat.ActionWords[pool] &= unchecked((ushort)~PowerDue);
        }
        // This pick starts afresh and keeps only items in support categories 2, 3 and 10. Its
        // signed template byte 10 becomes the reach compared with the distance below.
        ok = ChooseAttack(actor, list, count, -1, true);
        if (combat.TargetFound[pool] != 1 || (ushort)target >= NoTarget)
        {
            return TurnContinues;
        }
        range = ok != -1
            ? (sbyte)TypeByte(ItemType(ItemOf(list, ok)), StepMoves)
            : 1;
        distance = world.PathService.FootprintDistance(actor, target);
        // A target more than 24 away ends the turn with no further attempts.
        if (distance > AttackRadius)
        {
            return EndTurn(actor);
        }
        // The power step runs only while the actor has not yet acted and combat byte 37 exceeds 9.
        if (combat.Acted[pool] == 0 && (sbyte)CombatByte(world, pool, CombatPowerChance) > 9)
        {
            int ready_count = links.UsablePowers(actor, ready, 3, 255);
            if (ready_count > 0 && combat.AiMode != FleeBehaviour)
            {
                // When the target is closer than 5, the flee bit is set and more than 10 moves
                // remain, the actor first tries to back away. If a path direction is set (not
                // 255), it moves instead of casting.
                if (distance < CloseRange && (combat.ActionWords[pool] & FleeBehaviour) != 0 &&
                    combat.Moves(pool) > StepMoves)
                {
                    links.BeginTurn(actor);
                    Order(actor, target, null, FleeBehaviour);
                    world.PathService.Run(actor, true);
                    if (world.Paths.Direction(actor) != 255)
                    {
                        return MoveOrdered;
                    }
                }
                // A successful cast ends the turn. A failed one clears the target and sets Acted,
                // so later steps skip the special attack and this step is not retried.
                if (CastBest(actor, ready_count, ready))
                {
                    return EndTurn(actor);
                }
                combat.PlannedTarget[pool] = -1;
                combat.Acted[pool] = 1;
            }
        }
        // Innate use needs both the due bit and a nonzero combat word 22; InnateChoice then
        // applies its own one-in-four draw.
        if ((combat.ActionWords[pool] & InnateDue) != 0 &&
            combat.AiMode != FleeBehaviour)
        {
            short innate_bonus = CombatWord(world, pool, CombatInnate);
            if (innate_bonus != 0 && InnatePower(actor))
            {
                links.EndTurn(actor);
                combat.PlannedTarget[pool] = -1;
                return TurnContinues;
            }
        }
        // The innate bit is cleared whether or not an innate power was tried.
        combat.ActionWords[pool] &= unchecked((ushort)~InnateDue);
        if (combat.Acted[pool] == 0 && combat.AiMode != FleeBehaviour)
        {
            if ((combat.ActionWords[pool] & SpecialDue) != 0 && SpecialAttack(actor, target))
            {
                combat.PlannedTarget[pool] = -1;
                return EndTurn(actor);
            }
        }
        // Clears the special-attack bit, 0x80, after its single chance.
        combat.ActionWords[pool] &= unchecked((ushort)~0x80);
        // Example: a reach of 3 at distance 2 with a clear line from tile to tile attacks
        // directly.
        if (range >= distance &&
            !world.Obstructed(TileX(actor), TileY(actor), TileX(target), TileY(target)) &&
            combat.AiMode != FleeBehaviour)
        {
            return Attack(actor, pool, target, list, distance);
        }
        // Failing that, any opponent whose footprint lies within 1 is attacked at distance 1.
        int nearer = -1;
        if (combat.AiMode != FleeBehaviour &&
            PickTarget(actor, pool, ref nearer, ItemOf(list, ok), 1, true) != 0 &&
            nearer >= 0)
        {
            target = nearer;
            distance = 1;
            return Attack(actor, pool, target, list, distance);
        }
        // Without the flee bit in ActionWords, no movement is tried.
        if ((combat.ActionWords[pool] & FleeBehaviour) == 0)
        {
            return NoWeaponTarget(actor, pool, count, list);
        }
        // Flee mode orders a retreat from the target; other modes order a move to the best tile
        // near the target. Each retry after a failed path switches to the first nearby opponent,
        // and stops once that handle equals the current target or nothing is near.
        while (true)
        {
            if (combat.AiMode == FleeBehaviour)
            {
                // The target handle goes into the first order field, and the order's current
                // second field is kept.
                Order(actor, target, null, FleeBehaviour);
            }
            else
            {
                if (!world.PathService.BestTileNear(
                        target, actor, out short fleeX, out short fleeY))
                {
                    return NoWeaponTarget(actor, pool, count, list);
                }
                Order(actor, fleeX, fleeY, TileOrder);
            }
            world.PathService.Run(actor, true);
            if (world.Paths.Direction(actor) != 255)
            {
                links.BeginTurn(actor);
                return MoveOrdered;
            }
            if (combat.AiMode == FleeBehaviour)
            {
                return NoWeaponTarget(actor, pool, count, list);
            }
            // Opponents are found as allegiance 3 minus the actor's own, so sides 1 and 2 swap.
            List<(int Handle, int Footprint)> cycle =
                world.Combat.Nearby(TileX(actor), TileY(actor),
                    (ushort)(3 - (sbyte)CombatByte(world, pool, 29)),
                    AttackRadius, true);
            if (cycle.Count > 0 && target != cycle[0].Handle)
            {
                target = cycle[0].Handle;
            }
            else
            {
                return NoWeaponTarget(actor, pool, count, list);
            }
        }
    }

    /// <summary>
    /// After resolving the attack, an actor with actions left gets its direction cleared and
    /// TargetFound reset to 0xFF. The next TakeTurn call then searches again, and MoveOrdered tells
    /// the caller the actor may act again.
    /// </summary>
    private int Attack(int actor, int pool, int target, byte[] list, int distance)
    {
        CombatState combat = world.CombatState;
        Links.BeginTurn(actor);
        world.Orders.SetKind(actor, 0);
        Links.Resolve(actor, target, list, distance);
        if (combat.Actions(actor) == 0)
        {
            return TurnContinues;
        }
        world.Paths.SetDirection(actor, 255);
        combat.TargetFound[pool] = 0xFF;
        return MoveOrdered;
    }

    /// <summary>
    /// Fallback when there is no usable target. The first weapon in slot 2 may still hit a
    /// footprint-adjacent opponent within its signed reach. Otherwise the plan is dropped only when
    /// more than 10 moves remain, and the actor holds if ActionWords bit 2 is set, or else ends its
    /// turn.
    /// </summary>
    private int NoWeaponTarget(int actor, int pool, int count, byte[] list)
    {
        CombatState combat = world.CombatState;
        int two = FirstTypeTwoWeapon(count, list);
        if (two != -1)
        {
            int nearest = -1;
            if (combat.AiMode != FleeBehaviour &&
                PickTarget(actor, pool, ref nearest, ItemOf(list, two),
                    (sbyte)TypeByte(ItemType(ItemOf(list, two)), StepMoves), true) != 0 &&
                nearest >= 0)
            {
                return Attack(actor, pool, nearest, list,
                    world.PathService.FootprintDistance(actor, nearest));
            }
        }
        if (combat.Moves(pool) > StepMoves)
        {
            combat.PlannedTarget[pool] = -1;
        }
        if ((combat.ActionWords[pool] & 2) != 0)
        {
            Links.Hold(actor, 1);
        }
        else
        {
            Links.EndTurn(actor);
        }
        return TurnContinues;
    }

    private int EndTurn(int actor)
    {
        Links.EndTurn(actor);
        return TurnContinues;
    }

    /// <summary>
    /// The best-scoring direct-attack weapon that scores below the previous
    /// choice, or equal to it at a later entry. Restricted selection keeps
    /// only items marked 2, 3 or 10.
    /// </summary>
    public int ChooseAttack(int actor, byte[] list, int count, int previous, bool restricted)
    {
        // A previousScore of 0 means there is no ceiling. Repeated calls then walk weapons in
        // descending score order, with ties taken by entry order. Example: entry 1 and entry 4
        // score 30 and entry 6 scores 20. With no previous the pick is 1, after 1 it is 4, and
        // after 4 it is 6.
        int chosen = -1;
        int bestScore = 0;
        int previousScore = 0;
        if (previous >= 0)
        {
            previousScore = AttackScore(actor, list, previous);
        }
        for (int entry = 0; entry < count; entry++)
        {
            if (EntryKind(list, entry) != ItemKind)
            {
                continue;
            }
            int item = EntryIndex(list, entry);
            int type = ItemType(item);
            if (type == NoTarget)
            {
                continue;
            }
            bool wanted = restricted
                ? ItemByte(item, 17) is >= 2 and <= 3 ||
                  ItemByte(item, 17) == StepMoves
                : true;
            // The low two bits of template word 0 mark items usable for a direct attack.
            if (wanted && (TypeWord(type, 0) & 3) != 0)
            {
                int score = AttackScore(actor, list, entry);
                if (score > bestScore &&
                    (previousScore == 0 || score < previousScore ||
                     (score == previousScore && entry > previous)))
                {
                    bestScore = score;
                    chosen = entry;
                }
            }
        }
        return chosen;
    }

    /// <summary>
    /// Scores a weapon as byte13 * byte12 + 2 * byte14 + 4 * item byte 20, plus 10 for a positive
    /// item byte 20, a nonzero item byte 15 or template byte 8 bit 4. Ranged types (byte 10 above
    /// 1) multiply by byte 11. Others add the damage bonus and three times the size modifier, then
    /// multiply by character byte 42. Example: 2 * 6 + 2 * 3 = 18, item byte 20 of 1 gives 22, plus
    /// 10 gives 32.
    /// </summary>
    public int AttackScore(int actor, byte[] list, int entry)
    {
        if (!Combatant(actor, out _, out int character))
        {
            return 0;
        }
        int item = EntryIndex(list, entry);
        int type = ItemType(item);
        // Without ammunition the score is 0, which ChooseAttack never picks because a score must
        // exceed 0.
        if (Links.AmmoLeft(list, item, type, false) < 1)
        {
            return 0;
        }
        short score = (short)((sbyte)TypeByte(type, 13) * (sbyte)TypeByte(type, 12) +
            ((sbyte)TypeByte(type, 14) << 1));
        score += (short)((sbyte)ItemByte(item, 20) << 2);
        if ((sbyte)ItemByte(item, 20) > 0 || ItemByte(item, TileOrder) != 0 ||
            ((sbyte)TypeByte(type, 8) & 4) > 0)
        {
            score += StepMoves;
        }
        if ((sbyte)TypeByte(type, StepMoves) > 1)
        {
            return (short)(score * (sbyte)TypeByte(type, 11));
        }
        return (short)((score + Links.DamageBonus(actor) +
            Links.SizeModifier(item, type) * 3) * (sbyte)CharacterByte(character, 42));
    }

    /// <summary>
    /// Picks a random opponent uniformly from those nearby, searching by footprint or by tile.
    /// Example: a draw of 20000 among 3 candidates gives index 20000 * 3 / 32768 = 1. TargetFound
    /// becomes 1 on success or 0xFF when nobody is near.
    /// </summary>
    public int PickTarget(int actor, int pool, ref int target, int item, int range, bool footprint)
    {
        if (target != -1)
        {
            return 1;
        }
        ushort allegiance = (ushort)(3 - (sbyte)CombatByte(world, pool, 29));
        List<(int Handle, int Footprint)> nearby = footprint
            ? world.Combat.NearbyFootprint(actor, allegiance, range)
            : world.Combat.Nearby(TileX(actor), TileY(actor), allegiance, range, false);
        if (nearby.Count > 0)
        {
            target = nearby[(int)((long)Random() * nearby.Count / 0x8000)].Handle;
            world.CombatState.TargetFound[pool] = 1;
        }
        else
        {
            target = -1;
            world.CombatState.TargetFound[pool] = 0xFF;
        }
        return 1;
    }

    /// <summary>
    /// Scales the signed weight byte by a random draw, so a negative weight never gives a positive
    /// result; PowerMagnitude uses the unscaled absolute value.
    /// </summary>
    public int PowerWeight(int power) => (short)((long)Random() * Tables.Weight(power) / 0x8000);
    public int PowerMagnitude(int power) => Math.Abs(Tables.Weight(power));

    /// <summary>
    /// The tile around the actor's planned target where an area power gains
    /// the most hit points for the actor's side against the other. Original
    /// ai_choose_target; summons and undead count for nobody.
    /// </summary>
    public bool TargetTile(int actor, int power, out int bestX, out int bestY)
    {
        // Scans the 5 by 5 tiles around the planned target, or around tile 0,0 when there is none.
        // A tile counts only if it is on the 128 by 98 map, has a clear line from the actor and
        // lies within the power's range divided by 16. Strictly greater gains win, so the first
        // best tile is kept.
        bestX = 0;
        bestY = 0;
        CombatState combat = world.CombatState;
        // Handles below 4 divide the power magnitude by 2, all others by 32.
        int cost = actor >= 4 ? 32 : 2;
        int pool = world.Objects.Entry(actor).Index;
        int allegiance = (sbyte)CombatByte(world, pool, 29);
        int waypoint = combat.PlannedTarget[pool];
        int anchorX = waypoint < 0 ? 0 : TileX(waypoint);
        int anchorY = waypoint < 0 ? 0 : TileY(waypoint);
        int originX = TileX(actor);
        int originY = TileY(actor);
        int myHits = SideHitPoints(allegiance);
        int theirHits = SideHitPoints(3 - allegiance);
        // Example: side 1 with 100 hit points against 40 skips casting, because 50 > 40.
        if (allegiance == 1 && myHits / 2 > theirHits)
        {
            return false;
        }
        int bestGain = 0;
        for (int x = anchorX - TileSearchRadius; x < anchorX + TileSearchRadius + 1; x++)
        {
            for (int y = anchorY - TileSearchRadius; y < anchorY + TileSearchRadius + 1; y++)
            {
                if (x < 0 || x >= MapColumns || y < 0 || y >= MapRows ||
                    world.Obstructed(originX, originY, x, y) ||
                    Links.PowerRange(actor, power) / 16 <
                        GameWorld.Distance(originX, originY, x, y, world.DistanceCells))
                {
                    continue;
                }
                int[] totals = new int[3];
                IReadOnlyList<int> targets = Links.AreaTargets(actor, power,
                    (x << 4) + 8, (y << 4) + 8, 3);
                for (int i = 0; i < targets.Count; i++)
                {
                    if (world.Objects.Entry(targets[i]).Kind != ObjectKind.Combatant)
                    {
                        continue;
                    }
                    int candidate = world.Objects.Entry(targets[i]).Index;
                    // Side bytes 0 and 1 map to index 0, 2 maps to index 1, and 3 maps to index 2,
                    // which is left out below.
                    int side = (CombatByte(world, candidate, 29) & 3) - 1;
                    if (side < 0)
                    {
                        side = 0;
                    }
                    // Summons and undead stand apart from their caster, and
                    // so count for nobody in this selection.
                    if (side != 2)
                    {
                        totals[side] += CombatWord(world, candidate, 0);
                    }
                }
                int gain = 0;
                if (allegiance == 1)
                {
                    // Side 1 gains only when no index-0 combatant is caught. Example: magnitude 64
                    // with divisor 32 gives 2, so any tile catching more than 2 index-1 hit points
                    // scores. Other sides score totals[0] minus totals[1], for example 40 - 15 =
                    // 25.
                    if (totals[0] == 0 && PowerMagnitude(power) / cost < totals[1])
                    {
                        gain = totals[1];
                    }
                }
                else
                {
                    gain = totals[0] - totals[1];
                }
                if (gain > bestGain)
                {
                    bestGain = gain;
                    bestX = x;
                    bestY = y;
                }
            }
        }
        return bestGain > 0;
    }

    /// <summary>The live hit points of one allegiance's combatants.</summary>
    public int SideHitPoints(int allegiance)
    {
        // Sums word 0 over the 42 pool slots whose byte 28 equals 1 and whose signed side byte
        // matches; the result is truncated to 16 bits.
        int total = 0;
        for (int pool = 0; pool < 42; pool++)
        {
            if (CombatByte(world, pool, 28) == 1 && (sbyte)CombatByte(world, pool, 29) == allegiance)
            {
                total += CombatWord(world, pool, 0);
            }
        }
        return (short)total;
    }

    /// <summary>
    /// Casts a power rolled from the character's special table when it is
    /// affordable and the target is in reach and in sight, spending its
    /// cost. Original ai_try_special.
    /// </summary>
    public bool SpecialAttack(int actor, int target)
    {
        // Handles below 4 never use specials. Combat word 4 names the character, and its byte 70
        // is a 1-based row of ten entries.
        if (actor < 4)
        {
            return false;
        }
        int pool = world.Objects.Entry(actor).Index;
        short character = CombatWord(world, pool, 4);
        byte special = CharacterByte(character, SpecialField);
        if (special == 0)
        {
            return false;
        }
        // The roll is drawn before the sight and range checks, so it is consumed even when nothing
        // is cast. Draws below 0x8000 give 0 to 9.
        int id = Tables.SpecialPower(special - 1, (int)((long)Random() * 10 / 0x8000));
        if (world.Obstructed(TileX(actor), TileY(actor), TileX(target), TileY(target)))
        {
            return false;
        }
        // The signed cost is checked against combat word 2, and the same amount is then deducted
        // from it after the cast.
        sbyte cost = (sbyte)Tables.SpecialCost(id);
        if (GameWorld.Distance(TileX(actor), TileY(actor), TileX(target), TileY(target),
                world.DistanceCells) > Links.PowerRange(actor, id + FirstSpecialPower) / 16 ||
            cost > CombatWord(world, pool, 2))
        {
            return false;
        }
        Links.BeginTurn(actor);
        Links.CastPower(actor, target, id + FirstSpecialPower,
            (sbyte)Links.SkillLevel(actor, SkillForSpecial), 0, 0, 0, 0);
        WriteCombatWord(pool, 2, (short)(CombatWord(world, pool, 2) - cost));
        return true;
    }

    /// <summary>
    /// One time in four, the first innate power the actor has available;
    /// otherwise -1. Original ai_innate draw.
    /// </summary>
    public int InnateChoice(int actor)
    {
        // The draw passes only when value * 4 / 0x8000 is 0, that is, for values below 0x2000. The
        // eleven table entries are then checked in order and the first available one wins.
        int pool = world.Objects.Entry(actor).Index;
        if (CombatWord(world, pool, CombatInnate) == 0 ||
            (int)((long)Random() * InnateChance / 0x8000) != 0)
        {
            return -1;
        }
        for (int n = 0; n < AiTables.InnateCount; n++)
        {
            if (Links.InnateAvailable(actor, Tables.InnateId(n)))
            {
                return Tables.InnatePower(n);
            }
        }
        return -1;
    }

    /// <summary>Casts an innate power at the best tile, ai_use_innate.</summary>
    public bool InnatePower(int actor)
    {
        // Casts at the centre of the best tile using the caster level; no power use is spent here.
        int power = InnateChoice(actor);
        if (power < 0 || !TargetTile(actor, power, out int tileX, out int tileY))
        {
            return false;
        }
        Links.BeginTurn(actor);
        FocusOn(actor);
        Links.CastPower(actor, -1, power, Links.CasterLevel(actor),
            (tileX << 4) + 8, (tileY << 4) + 8,
            (tileX << 4) + 8, (tileY << 4) + 8);
        return true;
    }

    /// <summary>
    /// Moves the combat look cursor to the next or previous nearby
    /// combatant, wrapping at the ends, then centres the viewport on it.
    /// </summary>
    public void CycleTarget(bool forward)
    {
        // The cursor persists in CombatState.CycleCursor. Example with nearby A, B, C: a cursor on
        // B moving forward picks C, while a cursor on C, or one no longer listed, wraps to A. With
        // nobody near, the cursor becomes 9999.
        CombatState combat = world.CombatState;
        short self = world.Registers.SelectedActor;
        List<(int Handle, int Footprint)> nearby =
            world.Combat.Nearby(TileX(self), TileY(self), CycleMask, CycleRadius, false);
        int target = NoTarget;
        if (nearby.Count > 0)
        {
            int first;
            int last;
            if (forward)
            {
                first = 0;
                last = nearby.Count;
            }
            else
            {
                first = nearby.Count - 1;
                last = -1;
            }
            if (combat.CycleCursor == NoTarget)
            {
                target = forward ? nearby[0].Handle : nearby[^1].Handle;
            }
            else
            {
                bool taken = false;
                for (int i = first; i != last && target == NoTarget; i += forward ? 1 : -1)
                {
                    if (taken)
                    {
                        target = nearby[i].Handle;
                    }
                    else if (nearby[i].Handle == combat.CycleCursor)
                    {
                        taken = true;
                    }
                }
                if (target == NoTarget)
                {
                    target = forward ? nearby[0].Handle : nearby[^1].Handle;
                }
            }
        }
        if (target != NoTarget)
        {
            world.Engine.View.CenterOn(target, 1);
            world.CombatHost.Pump();
        }
        combat.CycleCursor = (ushort)target;
    }

    /// <summary>
    /// Centres the viewport on the actor unless its position already lies
    /// strictly inside it. Original cb_follow.
    /// </summary>
    private void FocusOn(int actor)
    {
        (ushort footprintX, ushort footprintY) = world.Actors.CachedPosition(actor);
        ushort footprintTileX = footprintX;
        ushort footprintTileY = footprintY;
        if (!world.Engine.View.ContainsStrictly(footprintTileX, footprintTileY))
        {
            world.Engine.View.CenterOn(actor, 1);
        }
    }

    /// <summary>
    /// Only template class 5 costs anything. It costs 2 when template byte 15 has bit 0x40 set (2 *
    /// 32 = 64), and 1 otherwise.
    /// </summary>
    private int PackedCost(int type)
    {
        bool enabled = type != NoTarget && TypeByte(type, 9) == 5;
        return !enabled
            ? 0
            : (TypeByte(type, TileOrder) & MaxPackedCost * 32) > 0
                ? MaxPackedCost
                : 1;
    }

    /// <summary>
    /// Weight comes from template word 4, but only when bit 1 of template word 0 is set.
    /// </summary>
    private int PackedWeight(int type) =>
        type != NoTarget && (TypeWord(type, 0) & 1) != 0
            ? TypeWord(type, 4)
            : 0;

    /// <summary>
    /// The item id is the first word of the item record.
    /// </summary>
    private int ItemId(int item) =>
        BinaryPrimitives.ReadInt16LittleEndian(
            world.Objects.Pool(ObjectKind.Item)
                .AsSpan(item * world.Objects.Layout.Stride(ObjectKind.Item)));

    private int CharacterWord(int character, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(
            world.Objects.Pool(ObjectKind.Character)
                .AsSpan(character * world.Objects.Layout.Stride(ObjectKind.Character) + offset));

    private void WriteCombatWord(int pool, int offset, short value) =>
        BinaryPrimitives.WriteInt16LittleEndian(
            world.Objects.Pool(ObjectKind.Combatant)
                .AsSpan(pool * world.Objects.Layout.Stride(ObjectKind.Combatant) + offset),
            value);

    private int FirstTypeTwoWeapon(int count, byte[] list) =>
        new AttackList(list).FirstInSlot(world.CombatRecords, count, 2);

    /// <summary>
    /// A null second value reuses the y word at offset 2 of the actor's current order record.
    /// </summary>
    private void Order(int actor, int first, int? second, int kind)
    {
        int y = second ?? BinaryPrimitives.ReadInt16LittleEndian(world.Orders.Record(actor).Slice(2));
        world.Orders.SetOrder(actor, (short)first, (short)y, (short)kind);
    }

    private void Order(int actor, short x, short y, int kind) =>
        Order(actor, x, (int?)y, kind);

    /// <summary>
    /// A combatant's pool slot and character handle, or false when the actor
    /// has no combatant or an invalid character handle.
    /// </summary>
    private bool Combatant(int handle, out int pool, out int character)
    {
        // Both outputs are zeroed first, so callers see 0 when this returns false.
        pool = 0;
        character = 0;
        if (ActorFootprint.Character(world.Objects, handle) is not { } characterHandle)
        {
            return false;
        }
        pool = world.Objects.Entry(handle).Index;
        character = characterHandle;
        return true;
    }

    /// <summary>
    /// Cached positions are in pixels; shifting by 4 gives tiles, for example 88 &gt;&gt; 4 = 5.
    /// </summary>
    private int TileX(int actor) => world.Actors.CachedPosition(actor).X >> 4;
    private int TileY(int actor) => world.Actors.CachedPosition(actor).Y >> 4;

    /// <summary>
    /// Contents entries are 10 bytes: the kind word is at +2 and the item index at +4.
    /// </summary>
    private static int EntryKind(byte[] list, int entry) =>
        BinaryPrimitives.ReadUInt16LittleEndian(list.AsSpan(entry * StepMoves + 2));

    private static int EntryIndex(byte[] list, int entry) =>
        BinaryPrimitives.ReadInt16LittleEndian(list.AsSpan(entry * StepMoves + 4));

    /// <summary>
    /// A negative entry, meaning no choice, maps to item 0.
    /// </summary>
    private static int ItemOf(byte[] list, int entry) => entry < 0 ? 0 : EntryIndex(list, entry);

    internal static byte CombatByte(GameWorld world, int pool, int offset) =>
        world.Objects.Pool(ObjectKind.Combatant)[
            pool * world.Objects.Layout.Stride(ObjectKind.Combatant) + offset];

    internal static short CombatWord(GameWorld world, int pool, int offset) =>
        BinaryPrimitives.ReadInt16LittleEndian(
            world.Objects.Pool(ObjectKind.Combatant)
                .AsSpan(pool * world.Objects.Layout.Stride(ObjectKind.Combatant) + offset));

    internal byte CharacterByte(int character, int offset) =>
        world.Objects.Pool(ObjectKind.Character)[
            character * world.Objects.Layout.Stride(ObjectKind.Character) + offset];

    internal byte ItemByte(int item, int offset) =>
        world.Objects.Pool(ObjectKind.Item)[
            item * world.Objects.Layout.Stride(ObjectKind.Item) + offset];

    /// <summary>
    /// The item's template index is the word at offset 10 of its record.
    /// </summary>
    internal int ItemType(int item) =>
        BinaryPrimitives.ReadUInt16LittleEndian(
            world.Objects.Pool(ObjectKind.Item)
                .AsSpan(item * world.Objects.Layout.Stride(ObjectKind.Item) + StepMoves));

    internal byte TypeByte(int type, int offset) =>
        world.Objects.Pool(ObjectKind.ItemTemplate)[
            type * world.Objects.Layout.Stride(ObjectKind.ItemTemplate) + offset];

    internal int TypeWord(int type, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(
            world.Objects.Pool(ObjectKind.ItemTemplate)
                .AsSpan(type * world.Objects.Layout.Stride(ObjectKind.ItemTemplate) + offset));
}
