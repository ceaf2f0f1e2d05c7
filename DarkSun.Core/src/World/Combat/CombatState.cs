using System;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// The state one combat round is driven off.
/// </summary>
public sealed class CombatState
{
    private readonly ObjectStore _objects;
    private readonly Func<byte[]> _waiting;
    private readonly Func<BorlandRandom> _random;
    private readonly byte[] _ownWaiting;
    private readonly BorlandRandom _ownRandom;

    /// <summary>
    /// The combatant pool's size, the legacy's <c>NUM_COMBAT_ARRAY</c>.
    /// </summary>
    /// <remarks>
    /// Every combatant array here is sized by this.
    /// </remarks>
    public const int Pool = 42;

    /// <summary>
    /// No initiative: a combatant at this value has no actions.
    /// </summary>
    public const short NoInitiative = -1;

    /// <summary>
    /// The legacy's no-actor value.
    /// </summary>
    public const int NoActor = 9999;

    /// <summary>
    /// A combatant that may move, the legacy's activity_steps.
    /// </summary>
    public const int HasMoves = 1;

    /// <summary>
    /// A combatant that may attack, the legacy's activity_attack.
    /// </summary>
    public const int CanAttack = 2;

    /// <summary>
    /// A combatant done with its turn, the legacy's activity_unk04.
    /// </summary>
    public const int TurnDone = 0x10;

    /// <summary>
    /// When given, waiting and random are called on every read and take the place of the owned
    /// fallbacks, so the supplier may swap what they return.
    /// </summary>
    public CombatState(ObjectStore objects, Func<byte[]> waiting = null, Func<BorlandRandom> random = null)
    {
        _objects = objects;
        _waiting = waiting;
        _random = random;
        _ownWaiting = new byte[Pool];
        _ownRandom = new BorlandRandom();

        Initiative = new short[Pool];
        TieBreak = new short[Pool];
        ActionWords = new ushort[Pool];
        PlannedTarget = new short[Pool];
        TargetFound = new byte[Pool];
        FirstAttackDirection = new byte[Pool];
        Acted = new byte[Pool];
        BlowsUsed = new byte[Pool];
        Swings = new byte[Pool];
        _moves = new short[Pool];
        DeathQueue = new short[Pool];
        // Defaults: every attack animates, no actor is saved, and the first round is pending.
        AnimationMode = 1;
        SavedActor = -1;
        FirstRound = true;
        // PowerFlags has 0x88 entries, one per power, and is not sized by Pool.
        PowerFlags = new byte[0x88];
    }

    /// <summary>The per combatant initiative the round scheduler sorts by.</summary>
    public short[] Initiative { get; }
    /// <summary>The tie break secondary stat.</summary>
    public short[] TieBreak { get; }
    /// <summary>The action bits the steps/refund/plan/clear calls operate on.</summary>
    public ushort[] ActionWords { get; }
    /// <summary>The combatant chosen at input time, the target the planned attack resolves against.</summary>
    public short[] PlannedTarget { get; }
    /// <summary>Whether a planned target was picked up at input time.</summary>
    public byte[] Waiting { get => _waiting?.Invoke() ?? _ownWaiting; }
    /// <summary>Whether a planned target was found at execution time.</summary>
    public byte[] TargetFound { get; }
    /// <summary>The first attack's facing direction, passed to the animation scheduler.</summary>
    public byte[] FirstAttackDirection { get; }
    /// <summary>Whether a combatant has acted this round.</summary>
    public byte[] Acted { get; }
    /// <summary>The blows a combatant's used, set at execution time and consumed at round cleanup.</summary>
    public byte[] BlowsUsed { get; }
    /// <summary>The current pass's swing counter.</summary>
    public byte[] Swings { get; }
    /// <summary>The combat stepping ticket.</summary>
    public short StepCount { get; set; }
    /// <summary>The previously stepped actor.</summary>
    public short LastStepper { get; set; }
    /// <summary>The plan-circle helper's persistent per-actor cursor.</summary>
    public ushort CycleCursor { get; set; }
    /// <summary>The staged ammunition enchant byte.</summary>
    public byte AmmunitionEnchant { get; set; }
    /// <summary>The combatants the round's death phase tears down, in enqueue order.</summary>
    public short[] DeathQueue { get; }
    /// <summary>The death queue's current count, the legacy's <c>death_count</c>.</summary>
    public short DeathCount { get; set; }
    /// <summary>Whether every attack animates immediately or only a begin-anyway pair's first.</summary>
    public short AnimationMode { get; set; }
    public byte RoundClock { get; set; }
    public byte MinuteClock { get; set; }
    public int TurnActor { get; set; }
    public short SavedActor { get; set; }
    public short MenuDue { get; set; }
    /// <summary>
    /// Moves is indexed by pool index, not by handle. An index of Pool or more throws.
    /// </summary>
    public short Moves(int pool) => _moves[pool];
    public void SetMoves(int pool, short value) => _moves[pool] = value;
    public short FocusedActor { get; set; }
    public int FocusedAt { get; set; }
    public bool FirstRound { get; set; }
    public byte MusicByte { get; set; }
    public short AttackTarget { get; set; }
    public short AttackDirection { get; set; }
    public short AttackDistance { get; set; }
    public short ClickedTarget { get; set; }
    public short AiMode { get; set; }
    public short TurnMoves { get; set; }
    public short TurnY { get; set; }
    public short TurnX { get; set; }
    public short SuppressPartyReform { get; set; }
    public short SavedSelected { get; set; }

    private readonly short[] _moves;

    /// <summary>
    /// The action bits a combatant has, none when it is no combatant or has no initiative.
    /// </summary>
    public int Actions(int handle)
    {
        // Action bits count only on a combatant with initiative. Otherwise the answer is 0,
        // whatever the word holds.
        var (kind, index) = _objects.Entry(handle);
        return kind == ObjectKind.Combatant && Initiative[index] != NoInitiative ? ActionWords[index] : 0;
    }

    /// <summary>
    /// Grants actions by or'ing the bits into the action word, or clears both initiative and action word when none are requested.
    /// </summary>
    public void GrantActions(int handle, int bits)
    {
        // Handles that are not characters are ignored.
        if (!ActorFootprint.Character(_objects, handle).HasValue)
        {
            return;
        }
        int pool = _objects.Entry(handle).Index;
        // A request for no bits clears initiative as well, which removes the combatant from
        // Actions.
        if (bits == 0)
        {
            Initiative[pool] = NoInitiative;
            ActionWords[pool] = 0;
        }
        else
        {
            // Bits are only added here: granting 2 to a word of 1 gives 3. Nothing is ever cleared
            // except through the zero case.
            ActionWords[pool] |= (ushort)bits;
        }
    }

    /// <summary>
    /// Reads a per pool byte field by its offset in the pool's own record.
    /// </summary>
    public byte Field(int pool, int offset) => Record(pool)[offset];
    /// <summary>
    /// Writes a per pool byte field by its offset in the pool's own record.
    /// </summary>
    public void SetField(int pool, int offset, byte value) => Record(pool)[offset] = value;
    /// <summary>
    /// Reads a per pool signed word field by its byte offset in the pool's own record.
    /// </summary>
    public short Word(int pool, int offset) => System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(Record(pool)[offset..]);
    /// <summary>
    /// Writes a per pool signed word field by its byte offset in the pool's own record.
    /// </summary>
    public void SetWord(int pool, int offset, short value) => System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(Record(pool)[offset..], value);
    private Span<byte> Record(int pool)
    {
        int stride = _objects.Layout.Stride(ObjectKind.Combatant);
        // The slice is one stride long, and a pool index past the pool throws.
        return (_objects.Pool(ObjectKind.Combatant) ?? throw new ScriptUnsupportedException("The Combatant pool is not loaded.")).AsSpan(pool * stride, stride);
    }

    /// <summary>The binary game's rand stream.</summary>
    public BorlandRandom Random => _random?.Invoke() ?? _ownRandom;

    /// <summary>
    /// The per power flags the setup writes and the attack resolver reads.
    /// </summary>
    public byte[] PowerFlags { get; }

    /// <summary>
    /// Rolls the given count of dice with the given sides on the game's rand stream.
    /// </summary>
    public int Roll(int count, int sides)
    {
        // Every roll draws from the shared stream, so changing the order of rolls changes later
        // results.
        return Dice.Roll(Random.Next, count, sides);
    }

    /// <summary>
    /// A combatant handle's pool index, the key every per combatant array here is indexed by.
    /// </summary>
    public int PoolIndex(int handle)
    {
        // The kind is not checked, so any handle's index is returned.
        return _objects.Entry(handle).Index;
    }
}
