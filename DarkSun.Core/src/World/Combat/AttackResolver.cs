using System.Buffers.Binary;
using DarkSun.Core.Audio;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.Text;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// Resolves attacks and the powers cast by enchanted weapons.
/// </summary>
public sealed class AttackResolver
{
    /// <summary>
    /// Handles at or above this mean no actor; the unsigned compare in Resolve also rejects
    /// negative targets, and BreakWeapon only reads owner names below it.
    /// </summary>
    private const int NoActor = 9999;
    /// <summary>
    /// ResetItem writes this type, and an item target counts as standing until its type word equals
    /// it.
    /// </summary>
    private const int BrokenItemType = 107;
    /// <summary>
    /// PromoteAndClear starts here, and CombatAnimationStep's kind lookup returns -1 from this
    /// handle up.
    /// </summary>
    private const int FirstPromoted = 48;
    /// <summary>
    /// EndsTurn reads character bytes 43 + swing, so swings 0 to 2 read bytes 43 to 45.
    /// </summary>
    private const int MaxSwings = 3;
    /// <summary>
    /// Marks every blow of the current swing as delivered; RollAndDamage then returns -1 at once.
    /// </summary>
    private const int ExhaustedBlows = 99;
    // Attack flag bits raised by the attacker's enchantment level; see
    // EnchantmentFlags.
    private const int PlusOneMask = 1 << 12;
    private const int PlusTwoMask = 1 << 13;
    private const int PlusThreeMask = 1 << 15;

    // Combat cell distance one.
    private const int MeleeDistance = 1;

    // The sound played for a miss or a ranged follow-up blow.
    private const int MissSound = 7;

    // The template type used before any weapon record has been read.
    internal const int UnarmedTemplateResidue = 92;

    // The attack flags used for a hit reflected back on the attacker.
    private const int ReflectedFlags = 0x0202;

    // Character flag bit 0x400, tested by the backstab check.
    private const int CharmFlag = 0x400;

    // Backstabbing needs a template weight of 40 or less.
    private const int ThiefWeight = 40;
    private readonly GameWorld _world;

    /// <summary>Initializes a combat resolver.</summary>
    public AttackResolver(GameWorld world)
    {
        _world = world;
        SharedList = new AttackList();
        // A no-op default lets Resolve raise the event without a null check.
        AttackEvent = (_, _) =>
        {
        };
    }

    /// <summary>
    /// Read through the world on each use, so replaced combat state or records are picked up.
    /// </summary>
    private CombatState State => _world.CombatState;
    private CombatRecords Records => _world.CombatRecords;

    /// <summary>Gets the attack list shared across attacks.</summary>
    public AttackList SharedList { get; }

    /// <summary>Gets or sets the callback raised with the attacker and target after each attack.</summary>
    public Action<int, int> AttackEvent { get; set; }

    /// <summary>Gets or sets an optional trace sink for attack events.</summary>
    public Action<string>? Trace { get; set; }

    /// <summary>Gets or sets the mode state machine, which attacks may enter.</summary>
    public StateMachine? Step { get; set; }

    /// <summary>
    /// Resolves one attack, then passes the current mode to the mode state
    /// machine while the attacker still has actions left.
    /// </summary>
    public void Attack(int attacker, int target, int distance)
    {
        CombatState state = State;
        WorldRegisters registers = _world.Registers;
        if (registers.InCombat)
        {
            // In combat the attacker's permissions are refreshed first: a
            // ranged attack needs flag 0x20 and any attack needs flag 0x02.
            _world.CombatMove.Permissions.Refresh(attacker);
            // Read after the refresh so the tests below see the current permissions.
            ushort attackerFlags = WordAtHandle(attacker);
            if (distance > MeleeDistance && (attackerFlags & 0x20) == 0)
            {
                return;
            }

            if ((attackerFlags & 0x02) == 0)
            {
                return;
            }
        }

        // A fresh list per attack, collected from this attacker's items.
        AttackList list = new();
        list.Collect(_world, attacker);

        Resolve(attacker, target, list, distance);

        // With no actions left, neither the state machine nor the input restore below runs.
        if (state.Actions(attacker) == 0)
        {
            return;
        }

        // In combat the state machine is entered in mode three, otherwise in
        // the current mode.
        int active = attacker;
        StateMachine step = Step ?? StepFlow;
        int mode = registers.InCombat ? 3 : registers.Mode;
        // The state machine's result becomes the new mode; any change it makes to the actor is not
        // used.
        registers.Mode = (short)step(mode, ref active);

        if (!registers.InCombat)
        {
            // Outside combat the player actor is restored and the input
            // engine suspended.
            _world.Flow.RestoreActor();
            InputControl input = _world.Engine.Input;
            input.UpdateMode = 1;
            input.Apply(1);
        }
    }

    /// <summary>
    /// Applies damage to an actor and reports whether it had an effect.
    /// </summary>
    public bool ApplyDamage(int actor, int amount)
    {
        return _world.Damage.Apply(actor, amount);
    }

    /// <summary>Queues a killed actor for exactly one death experience award.</summary>
    public void Queue(int handle)
    {
        _world.Deaths.Queue(handle);
    }

    /// <summary>Awards the queued death experience messages, exactly once each.</summary>
    public void Flush()
    {
        _world.Deaths.Flush();
    }

    /// <summary>Awards the combat death experience of a killed combatant's record.</summary>
    public void AwardDeathExperience(int combatIndex)
    {
        _world.Deaths.AwardExperience(combatIndex);
    }

    /// <summary>Reads the combat word for a handle: action words below 42,
    /// the cycle cursor at 42, and movement allowances from 43 to 84.</summary>
    public ushort WordAtHandle(int handle)
    {
        CombatState state = State;
        ushort index = (ushort)handle;
        // The handle is cast to unsigned, so negative handles wrap and throw. Handle 43 reads
        // Moves(0) and handle 84 reads Moves(41).
        return index < 42
            ? state.ActionWords[index]
            : index == 42
                ? state.CycleCursor
                : index < 85
                    ? (ushort)state.Moves(index - 42 - 1)
                    : throw new ScriptUnsupportedException("The word at 37BD:01D5 + 2 * " + handle +
                        " is past the movement allowances, which are not modelled.");
    }

    /// <summary>
    /// Resolves one attack against a target.
    /// </summary>
    public int Resolve(int attacker, int target, AttackList list, int distance)
    {
        ObjectStore objects = _world.Objects;
        CombatState state = State;
        CombatRecords records = Records;
        WorldRegisters registers = _world.Registers;
        int hitBonus = 0;
        int enchant = 0;
        int weapon = -2; // -2 = unset, -1 = unarmed, else the weapon's index
        bool flank = false;
        bool targetIsItem = false;
        bool backstab = false;
        int item = -1;

        // The template type until a weapon's record is read.
        int type = UnarmedTemplateResidue;
        int attackFlags = 0;
        // Filled by NextWeapon and used only for the melee defence adjustment.
        int pad = 0;

        int? character = ActorFootprint.Character(objects, attacker);
        if (!character.HasValue)
        {
            // -1 tells the caller nothing was resolved, here because the attacker has no character
            // record.
            return -1;
        }
        int attackerCharacter = character.Value;
        int attackerCombat = objects.Entry(attacker).Index;

        if (!registers.InCombat)
        {
            // Promotion can give the target a new handle, so it is swapped before the range check
            // below.
            target = PromoteAndClear(target);
            // Sets bit 0x02, which Continues needs before any swing outside combat.
            state.ActionWords[attackerCombat] = 2;
        }

        if ((ushort)target >= NoActor)
        {
            return -1;
        }
        // One index serves both the item records and the combatant records, chosen by the target's
        // kind.
        int targetCharacter = objects.Entry(target).Index;

        if (objects.Entry(target).Kind == ObjectKind.Item)
        {
            targetIsItem = true;
        }

        // Swings already made this round; stored as a byte and read signed.
        int swing = (sbyte)state.Swings[attackerCombat];

        xeBreakInvisibility(attacker);

        // Skip past the weapons already used this round.
        for (int i = 0; i <= swing; i++)
        {
            weapon = list.NextWeapon(records, weapon, distance, out pad);
        }

        Span<byte> attackerRecord = records.Combatant(attackerCombat);
        Span<byte> characterRecord = records.Character(attackerCharacter);
        bool armed = false;
        while (Continues(attackerCombat, targetCharacter, swing, distance))
        {
            // Reset on every swing, so flank and backstab penalties never accumulate across
            // swings.
            int toHit = (sbyte)attackerRecord[31];
            if (weapon < 0)
            {
                item = -1;
                hitBonus = 0;
                attackFlags = 8;
                byte worn = characterRecord[24];
                if (worn == 0 || worn >= 9)
                {
                    // Integer division truncates toward zero: byte 8 gives 3, byte 3 gives 0 and
                    // byte 1 gives 0. Other worn values keep the previous enchantment.
                    enchant = ((sbyte)characterRecord[36] - 2) / 2;
                }
            }
            else
            {
                item = list.Index(weapon);
                Span<byte> itemRecord = records.Item(item);
                type = CombatRecords.Word(itemRecord, 10);
                attackFlags = CombatRecords.Word(records.Template(type), 2);
                hitBonus = (sbyte)itemRecord[20];
                // The enchantment is the item's raw bonus, taken before the size modifier is
                // added.
                enchant = hitBonus;
                hitBonus += CombatStats.HitSizeModifier(objects, item, type);
                if (distance <= MeleeDistance)
                {
                    hitBonus += _world.Rules.DefenceAdjustment(pad, attacker);
                }
                else
                {
                    list.Ammunition(_world, item, type, false);
                    // A ranged attack uses the better of the weapon and ammunition enchantments.
                    if ((sbyte)state.AmmunitionEnchant > enchant)
                    {
                        enchant = (sbyte)state.AmmunitionEnchant;
                    }
                }
            }
            // For example, enchantment 2 adds 0x3000 and enchantment 3 adds 0xB000.
            attackFlags |= EnchantmentFlags(enchant);

            // A ranged attack needs a weapon whose range reaches the target.
            if (distance > MeleeDistance
                && !(weapon > -1 && (sbyte)records.Template(type)[10] >= distance))
            {
                return -1;
            }

            // A flank is due when the target's first recorded attack
            // direction is the opposite of the new one.
            (ushort attackerX, ushort attackerY) = _world.Actors.CachedPosition(attacker);
            (ushort targetX, ushort targetY) = _world.Actors.CachedPosition(target);
            // Positions are in pixels and shifting by four gives cells; the heading runs from
            // target to attacker.
            short raw = _world.PathService.Builder.Direction(
                targetX >> 4, targetY >> 4, attackerX >> 4, attackerY >> 4);
            // Equal to AddDirection(raw, 4), the opposite heading: raw 6 gives 2 and raw 1 gives
            // 5.
            state.AttackDirection = (short)(raw + 4 >= 8 ? raw - 4 : raw + 4);
            CombatRecords.SetWord(attackerRecord, 56, state.AttackDirection);
            if (!targetIsItem)
            {
                sbyte firstDirection = (sbyte)state.FirstAttackDirection[targetCharacter];
                // A negative byte means no direction is recorded yet; only the first attacker's
                // heading is stored and later attacks are compared with it.
                if (firstDirection >= 0)
                {
                    if (firstDirection == AddDirection(raw, 4))
                    {
                        flank = true;
                        toHit -= 2;
                        // A backstab needs a flank, so together they cost 4 from the to-hit.
                        if (Backstabs(records, characterRecord, distance, type))
                        {
                            toHit -= 2;
                            backstab = true;
                        }
                    }
                }
                else
                {
                    state.FirstAttackDirection[targetCharacter] = (byte)raw;
                }
            }

            // Armour class depends on the flank, so it is computed only after the flank test.
            int armorClass = _world.Rules.ArmorClass(target, attacker, flank);
            toHit -= _world.Rules.ToHitModifier(target, attacker, distance);
            if (attacker >= 4)
            {
                // Handles from 4 up get difficulty minus one, so difficulty 1 adds nothing. A
                // larger bonus lowers the roll needed.
                hitBonus += _world.Difficulty - 1;
            }

            // RollAndDamage, Swing and Hit all read the target from here.
            state.AttackTarget = (short)target;
            int damage;
            while (true)
            {
                // Each call resumes at BlowsUsed and stops after the first damaging blow, so this
                // loop keeps hitting until a call returns -1 with every blow spent.
                damage = RollAndDamage(list, toHit - hitBonus, armorClass,
                    attackerCombat, attackerCharacter, item, type, distance, attacker,
                    swing, attackFlags, backstab, flank);
                // The blows go on while the target stands and the attacker
                // still has actions.
                if (damage < 0)
                {
                    break;
                }

                bool itemIntact = targetIsItem
                    ? CombatRecords.Word(records.Item(targetCharacter), 10) != BrokenItemType
                    : records.Combatant(targetCharacter)[28] == 1;
                if (!itemIntact || state.ActionWords[attackerCombat] == 0)
                {
                    break;
                }
            }

            // Weaponless attacks have nothing to break.
            if (weapon >= 0 && damage > 0)
            {
                // One break roll per swing that did damage.
                BreakWeapon(item, type);
            }

            armed = weapon >= 0;
            if (!targetIsItem)
            {
                // If the target has fallen with blows left, the weapon advance is skipped;
                // Continues then fails, so the stored swing stays on this swing.
                if (records.Combatant(targetCharacter)[28] != 1
                    && (sbyte)state.BlowsUsed[attackerCombat] < ExhaustedBlows)
                {
                    continue;
                }
            }

            weapon = list.NextWeapon(records, weapon, distance, out pad);
            swing++;
            // Each new swing starts with none of its blows used.
            state.BlowsUsed[attackerCombat] = 0;
        }

        // Saved so that the next Resolve skips these weapons in its opening loop.
        state.Swings[attackerCombat] = (byte)swing;
        if (EndsTurn(swing, targetIsItem, targetCharacter, distance, armed, weapon, characterRecord))
        {
            state.GrantActions(attacker, 0);
        }

        AttackEvent(attacker, target);
        _world.Attacks.Flush();
        // Outside combat, striking a creature may start combat. The music follows the attacker
        // when its handle is above 4, otherwise the target.
        if (!registers.InCombat && !targetIsItem && _world.Combat.CanStart())
        {
            registers.Mode = 1;
            _world.Combat.SelectMusic(attacker > 4 ? attacker : target);
        }

        return 0;
    }

    private void xeBreakInvisibility(int attacker)
    {
        _world.Rules.BreakInvisibility(attacker, -1);
    }

    /// <summary>Builds the attack data's enchantment flag bits:
    /// 0x1000 from level 1, 0x2000 from level 2 and 0x8000 from level 3.</summary>
    internal static int EnchantmentFlags(int enchant)
    {
        return (enchant > 0 ? PlusOneMask : 0)
            | (enchant > 1 ? PlusTwoMask : 0)
            | (enchant > 2 ? PlusThreeMask : 0);
    }

    /// <summary>The backstab test: a character with flag 0x400 attacking
    /// within one cell with a template weight of at most 40.</summary>
    internal static bool Backstabs(CombatRecords records, ReadOnlySpan<byte> character, int distance, int type)
    {
        return (CombatRecords.Word(character, 18) & CharmFlag) != 0
            && distance == MeleeDistance
            && CombatRecords.Word(records.Template(type), 4) <= ThiefWeight;
    }

    /// <summary>
    /// Promotes every combatant from the first promoted slot up, and swaps a
    /// target handle that was promoted to its new handle.
    /// </summary>
    private int PromoteAndClear(int target)
    {
        int resolved = target;
        // Every combatant from slot 48 to 319 is promoted, not just the target.
        for (int slot = FirstPromoted; slot < 320; slot++)
        {
            if (_world.Objects.Entry(slot).Kind != ObjectKind.Combatant)
            {
                continue;
            }

            int promoted = _world.Resolver.Resolve(slot);
            if (slot == target)
            {
                resolved = promoted;
            }
        }

        _world.Flow.Order.Clear();
        return resolved;
    }

    /// <summary>
    /// Checks that another swing may be made: swings remain, the attacker
    /// may attack, and the target still stands.
    /// </summary>
    private bool Continues(int attackerCombat, int targetIndex, int swing, int distance)
    {
        CombatState state = State;
        return swing < MaxSwings && state.ActionWords[attackerCombat] != 0
            && Records.Combatant(targetIndex)[28] == 1
            && (distance <= MeleeDistance || swing == 0)
            && (state.ActionWords[attackerCombat] & 0x02) != 0;
    }

    /// <summary>
    /// Decides whether the attack ends the attacker's turn.
    /// </summary>
    private bool EndsTurn(int swing, bool targetIsItem, int targetIndex, int distance, bool armed, int weapon,
        Span<byte> character)
    {
        CombatRecords records = Records;
        if (swing >= MaxSwings)
        {
            return true;
        }

        if (targetIsItem && CombatRecords.Word(records.Item(targetIndex), 10) != BrokenItemType)
        {
            return true;
        }

        if (!targetIsItem && records.Combatant(targetIndex)[28] == 1)
        {
            return true;
        }

        return (distance > MeleeDistance && swing > 0)
            || (armed && weapon < 0 && character[43 + swing] == 0);
    }

    /// <summary>
    /// Adds two heading values, wrapping the sum into the range zero to seven.
    /// </summary>
    public static int AddDirection(int first, int second)
    {
        // A single wrap each way covers sums from -8 to 15: 6 + 4 gives 2, and -1 gives 7.
        int sum = first + second;
        if (sum >= 8)
        {
            sum -= 8;
        }

        if (sum < 0)
        {
            sum += 8;
        }

        return sum;
    }

    /// <summary>
    /// Rolls for breaking a weapon, and on a break clears its item record.
    /// </summary>
    public void BreakWeapon(int item, int type)
    {
        CombatRecords records = Records;
        Span<byte> itemRecord = records.Item(item);
        int threshold = 0;

        // Flag bit 7 clear, no enchantment, no power, and a breakage class
        // of at most three make a break possible.
        if ((records.Template(type)[8] & 0x80) == 0 && itemRecord[20] == 0 && itemRecord[15] == 0
            && (records.Template(type)[8] & 0x0F) <= 3)
        {
            threshold = 1;
        }

        BorlandRandom random = _world.Random;
        // A break needs both rolls below the threshold. The first roll is drawn even when no break
        // is possible, and the second only if the first passes; changing this shifts the random
        // sequence.
        if (Dice.Scaled(random.Next, 8) < threshold && Dice.Scaled(random.Next, 20) < threshold)
        {
            // The owner name is read before ResetItem overwrites word 18.
            short ownerIndex = CombatRecords.Word(itemRecord, 18);
            string ownerName = ownerIndex is >= 0 and < NoActor
                ? ReadName(records.Name(ownerIndex))
                : string.Empty;
            ResetItem(item);
            _world.Notice(ownerName + " is broken !");
        }
    }

    // Names are read up to their first zero byte.
    private static string ReadName(ReadOnlySpan<byte> field)
    {
        int index = field.IndexOf((byte)0);
        // Without a zero byte the whole field is the name.
        return System.Text.Encoding.Latin1.GetString(index < 0 ? field : field[..index]);
    }

    /// <summary>
    /// Clears a broken weapon's item record.
    /// </summary>
    public void ResetItem(int item)
    {
        Span<byte> itemRecord = Records.Item(item);
        // Resolve and EndsTurn test for this type to treat an item as broken.
        CombatRecords.SetWord(itemRecord, 10, BrokenItemType);
        CombatRecords.SetWord(itemRecord, 18, 203);
        CombatRecords.SetWord(itemRecord, 12, 0);
        CombatRecords.SetWord(itemRecord, 0, -1210);
        // Clearing the power and enchantment bytes means a broken item never casts a power in Hit.
        itemRecord[15] = 0;
        itemRecord[14] = 0;
        itemRecord[20] = 0;
        CombatRecords.SetWord(itemRecord, 6, 0);
        CombatRecords.SetWord(itemRecord, 2, 0);
        itemRecord[16] = 1;
    }

    /// <summary>
    /// Rolls one blow, damages its target, and runs its animation and aftermath.
    /// </summary>
    private int RollAndDamage(AttackList list, int threshold, int armorClass,
        int attackerCombat, int attackerCharacter, int item, int type, int distance,
        int attacker, int swing, int flags, bool backstab, bool flank)
    {
        CombatState state = State;
        int damage = 0;
        int sample = 0;
        // Resumes after the blows this swing already delivered.
        int deliveredBlows = (sbyte)state.BlowsUsed[attackerCombat];
        (int blows, int dice, int number, int bonus) = PlanBlows(list, attackerCharacter,
            item, type, distance, attacker, swing);

        while (deliveredBlows < blows && damage == 0)
        {
            sample = 0;
            // Ammunition is spent before the hit test.
            int rolled = Dice.Scaled(_world.Random.Next, 20) + 1;
            list.Ammunition(_world, item, type, true);

            // A natural 20 always hits and a natural 1 always misses. Otherwise, with threshold 15
            // and armour class 5, a roll of 10 or more hits.
            if (rolled == 20 || (rolled != 1 && rolled >= threshold - armorClass))
            {
                // Ranged follow-up blows only play a sound; other blows roll
                // damage.
                if (swing != 0 && distance > MeleeDistance)
                {
                    _world.CombatHost.Sound(MissSound);
                }
                else
                {
                    sample = Dice.Roll(_world.Random.Next, dice, number, bonus);
                    if (sample <= 0)
                    {
                        // A hit always does at least 1.
                        sample = 1;
                    }

                    if (distance <= MeleeDistance)
                    {
                        sample = _world.Rules.SkillDamage(attacker, sample);
                    }

                    // The total counts the sample before the backstab multiplier; only the sample
                    // passed to Hit is multiplied.
                    damage += sample;
                }
            }
            else
            {
                _world.CombatHost.Sound(MissSound);
            }
            Trace?.Invoke($"blow {deliveredBlows + 1}/{blows}: {attacker} -> {state.AttackTarget} d20 {rolled} needs {Math.Max(2, Math.Min(20, threshold - armorClass))} " +
                $"(threshold {threshold}, armour class {armorClass}) damage {sample}");

            if (swing != 0 && distance > MeleeDistance)
            {
                // Ranged follow-up blows are counted with no swing animation and no hit.
                state.BlowsUsed[attackerCombat]++;
                deliveredBlows++;
            }
            else
            {
                // The backstab multiplier applies only to the first blows.
                if (backstab && flank && (sbyte)state.BlowsUsed[attackerCombat] <= 1)
                {
                    sample *= _world.Rules.BackstabMultiplier(attacker);
                }

                // The swing animation plays on hits and misses alike.
                Swing(attacker, distance, item);
                if (sample > 0)
                {
                    Hit(attacker, attackerCombat, attackerCharacter, item, type,
                        distance, swing, flags, flank, ref sample);
                }

                state.BlowsUsed[attackerCombat]++;
                deliveredBlows++;
            }
        }
        if (deliveredBlows >= blows && damage == 0)
        {
            // -1 means every blow is spent with no damage, which ends Resolve's blow loop.
            damage = -1;
        }

        // The attacker's blows are used up once all of them are delivered.
        if (deliveredBlows >= blows)
        {
            state.BlowsUsed[attackerCombat] = ExhaustedBlows;
        }

        return damage;
    }

    /// <summary>
    /// Plans a single attack's blows and damage dice.
    /// </summary>
    private (int Blows, int Dice, int Number, int Bonus) PlanBlows(AttackList list,
        int attackerCharacter, int item, int type, int distance, int attacker, int swing)
    {
        CombatState state = State;
        CombatRecords records = Records;
        ObjectStore objects = _world.Objects;
        int blows;
        int dice;
        int number;
        int bonus;
        Span<byte> characterRecord = records.Character(attackerCharacter);
        if (item >= 0)
        {
            Span<byte> template = records.Template(type);
            // Ranged blows come from template byte 11 and melee blows from character byte 42.
            blows = distance > MeleeDistance ? (sbyte)template[11] : (sbyte)characterRecord[42];
            dice = (sbyte)template[13];
            number = (sbyte)template[12];
            bonus = (sbyte)template[14] + (sbyte)records.Item(item)[20]
                + CombatStats.DamageSizeModifier(objects, item, type);
        }
        else
        {
            blows = 0;
            dice = 0;
            number = 0;
            bonus = 0;
        }

        if (item < 0)
        {
            (blows, dice, number, bonus) = _world.Rules.WeaponDice(attacker, swing);
        }

        // The speed class doubles or halves the blows, which are then
        // halved, rounding up on odd minutes.
        int speedClass = CombatStats.SpeedClass(_world, attacker);
        if (speedClass == 4)
        {
            blows = (short)(blows * 2);
        }

        if (speedClass == 1)
        {
            blows /= 2;
        }
        // The division binds before the mask, so the minute's parity rounds the half. For example,
        // 3 blows become 1 in an even minute and 2 in an odd one.
        blows = (short)((blows + (_world.Registers.Time / 60 & 1)) / 2);

        // Counted without being spent; it limits the blows to the rounds at hand.
        int rounds = list.Ammunition(_world, item, type, false);
        bonus += (sbyte)state.AmmunitionEnchant;
        if (blows > rounds)
        {
            blows = rounds;
            if (rounds == 0)
            {
                // The notice appears only when no rounds are left, not when there are merely
                // fewer.
                _world.Notice(OriginalText.Get(OriginalMessage.OutOfAmmo));
            }
        }
        return (blows, dice, number, bonus);
    }

    /// <summary>
    /// Swings an attacker's animation, sound, and firing item at its target.
    /// </summary>
    private void Swing(int attacker, int distance, int item)
    {
        CombatState state = State;
        // Unarmed swings use index 0.
        int swingIndex = item >= 0 ? -CombatRecords.Word(Records.Item(item), 0) : 0;
        _world.AttackPresentation.Swing(attacker, state.AttackTarget, state.AttackDirection,
            distance, swingIndex);
    }

    /// <summary>
    /// Delivers one hit's damage, and casts the weapon's power.
    /// </summary>
    private void Hit(int attacker, int attackerCombat, int attackerCharacter, int item, int type,
        int distance, int swing, int flags, bool flank, ref int damage)
    {
        // A melee target carrying effect 20 reflects the hit back on the
        // attacker.
        CombatState state = State;
        CombatRecords records = Records;
        int victim = state.AttackTarget;
        int currentFlags = flags;
        while (true)
        {
            HitInfo currentHit = new(victim, attacker, -1, currentFlags,
                (short)(damage * 2), distance > 1, flank ? 4 : 0, distance,
                (byte)swing,
                (sbyte)records.Character(attackerCharacter)[36], records.Combatant(attackerCombat)[29]);
            // ApplyHit may change the damage, and a reflected pass uses the changed amount.
            _world.CombatEffects.ApplyHit(currentHit, ref damage);

            // Once reflected, the victim is the attacker, so the loop runs at most twice.
            if (attacker == victim || distance != MeleeDistance || !_world.Rules.HasEffect(state.AttackTarget, 20))
            {
                break;
            }

            victim = attacker;
            currentFlags = ReflectedFlags;
        }

        // A weapon with a power casts it at the target; a power of kind one
        // needs a negative enchantment.
        if (item < 0 || records.Item(item)[15] == 0)
        {
            return;
        }

        byte power = (byte)(records.Item(item)[15] - 1);
        // Only powers 0 to 195 are cast.
        if (power >= 196)
        {
            return;
        }

        if (_world.CombatEffects.PowerKind(power) == 1 && (sbyte)records.Item(item)[20] >= 0)
        {
            return;
        }

        (ushort x, ushort y) = _world.Actors.CachedPosition(state.AttackTarget);
        // The cast starts and ends at the target's cached position.
        CastRequest request = new(attacker, state.AttackTarget, power,
            6, x, y, x, y, new RepeatCounter(), 1, 1);
        _world.CombatEffects.CastPower(request);
        _world.Rules.ResetCharge(item);
    }

    private int StepFlow(int mode, ref int active)
    {
        return _world.Flow.Step(mode, ref active);
    }

    /// <summary>Passes a combat mode change to the mode state machine.</summary>
    public delegate int StateMachine(int mode, ref int actor);
}
