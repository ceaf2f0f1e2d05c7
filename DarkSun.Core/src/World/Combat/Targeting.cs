
namespace DarkSun.Core.World.Combat;

/// <summary>
/// The cast chooser's decision layer: builds the session (caster, power, level), runs the per-kind
/// point/creature selection, and on each accepted pick starts the cast and immediately reopens the
/// cursor for the next use. Game.C's LaunchPowerTargeting at 5192 established the session setup.
/// </summary>
public sealed class Targeting
{
    private const int NoTarget = -1;
    private const int NoCell = -1;
    private const int DefaultRange = 8;
    private const int WholeView = 28;

    private readonly GameWorld world;
    private IPowerTable? _powers;

    public Targeting(GameWorld world)
    {
        this.world = world;
        State = new();
    }

    /// <summary>
    /// The power table every decision here asks; falls back to the world's table when none is set.
    /// </summary>
    public IPowerTable? Powers { get => _powers ?? world.PowerTable; set => _powers = value; }

    /// <summary>
    /// The rules the cast is decided by. Left null, no point is ever legal.
    /// </summary>
    public IPowerGeometry? Geometry { get; set; }

    /// <summary>What fires on an accepted click. TilePim at 5544 called the cast inline.</summary>
    public ICastService? Caster { get; set; }

    /// <summary>
    /// The cursor echo, called with whether the point under the cursor passes the gates. Game.C:5244
    /// plays PSOUND 27 yes or 26 no on crossing that boundary; the sound is the presentation layer's
    /// to do.
    /// </summary>
    public Action<bool>? CursorSound { get; set; }

    /// <summary>
    /// The two shift keys read as one mask by two int 16h ah=02 calls. OR of left 0x02 and right
    /// 0x01 shifts, because the original's mask has both bits and the only reader tests the low two.
    /// </summary>
    public Func<int> ShiftState => world.CombatInput.ShiftState;

    public bool Active { get; private set; }

    public TargetingSession State { get; private set; }

    public sealed class TargetingSession
    {
        public int Caster { get; set; }
        public int Target { get; set; } = NoTarget;
        public int Power { get; set; }
        public byte Level { get; set; }
        public int Aux { get; set; }
        public int Aux2 { get; set; }
        public int X { get; set; } = NoCell;
        public int Y { get; set; } = NoCell;
        public int SecondX { get; set; }
        public int SecondY { get; set; }
        public bool FirstChosen { get; set; }
        public bool CursorLegal { get; set; }
        public byte Scratch { get; set; }
        public int RecordOffset { get; set; }
    }

    public void Begin(int caster, int aux, int power, int aux2, byte level)
    {
        // The initializer reads the old State before the new one is assigned, so the second point
        // carries over from the previous session.
        State = new()
        {
            Caster = caster,
            Aux = aux,
            Power = power,
            Aux2 = aux2,
            Level = level,
            SecondX = State.SecondX,
            SecondY = State.SecondY,
            RecordOffset = 48 + (power << 5),
        };
        world.Engine.Input.UpdateMode = 5;
        world.Engine.Input.ControlMode = 5;
        Active = true;
        world.Flow.End.SelectMember(caster, redraw: true);
        // Restarting at once means a kind 7 power casts on the caster's own position without any
        // click.
        Restart(repeat: true);
    }

    public void Cancel()
    {
        Active = false;
        world.ItemUse.Finalize(1);
        // Input goes back to mode 1 only when nothing else has changed it away from the targeting
        // mode since Begin.
        if (world.Engine.Input.UpdateMode == 5)
        {
            world.Engine.Input.Set(1);
        }
    }

    public int RangeAtLevel(int power, byte level)
    {
        if (power == -1 || Powers is null)
        {
            return 0;
        }

        var record = new PowerRecord(Powers.Record(power));
        int range;
        if (record.RangeBase == -2)
        {
            range = WholeView;
        }
        else if (record.RangeBase == -1)
        {
            range = DefaultRange;
        }
        else
        {
            // Addition binds tighter than the shift, so this is (base + step × level) × 4: base 2,
            // step 1, level 6 gives 32.
            range = (short)(record.RangeBase + record.RangeStep * level << 2);
        }

        return range;
    }

    public int RangeOf(int caster, int power) =>
        Powers is { } table ? RangeAtLevel(power, (byte)table.Level(caster, power)) : 0;

    /// <summary>
    /// The record's original reach field, doubled when its condition runs its visual to kind one -
    /// which is exactly what doubles cast range there, so targeting and cast legality share a truth.
    /// </summary>
    public int ReachOf(int power, byte level)
    {
        if (power == -1 || Powers is null)
        {
            return 0;
        }

        var record = new PowerRecord(Powers.Record(power));
        if (record.Kind is 3 or 4 or 5 or 7 or 8)
        {
            return DefaultRange;
        }

        // Reach has no times-four: base 4, step 1, level 6 gives 10, or 20 when doubled.
        var reach = (short)(record.ReachBase + record.ReachStep * level);
        // Condition 255 means none, so it never reaches the doubling test.
        var doubled = record.Condition != 255
            && DoublesReach(record.Condition);
        return doubled ? (short)(reach * 2) : reach;
    }

    /// <summary>
    /// Worlds with gate tables read the visual byte; the rest ask the power table.
    /// </summary>
    private bool DoublesReach(int condition)
    {
        var tables = world.Powers.GateTables;
        return tables is null
            ? Powers!.DoublesReach(condition)
            : (tables.VisualByte(condition, 5) >> 2 & 3) == 1;
    }

    public byte AllegianceMask(int power, byte allegiance)
    {
        if (power == -1 || Powers is null)
        {
            return 0;
        }

        // The two low bits are flipped, so side 1 faces side 2 and back.
        var opposite = (byte)((allegiance & 3) ^ 3);
        // Holding either shift key widens the mask to every side, ahead of the kind's own rule.
        if ((ShiftState() & 3) != 0)
        {
            return 7;
        }
        return new PowerRecord(Powers.Record(power)).Kind switch
        {
            3 or 7 =>
                allegiance,
            4 =>
                (byte)(opposite | 4),
            _ =>
                7,
        };
    }

    public void Click(int x, int y)
    {
        var execute = false;
        switch (KindOf(State.Power))
        {
            // Single-point kinds copy the chosen point into the second point, so the zero second
            // reach always passes.
            case 1 or 3 or 4 or 5 or 6:
                execute = SetCell(x, y);
                if (execute)
                {
                    State.SecondX = State.X;
                    State.SecondY = State.Y;
                }

                break;
            // Two-point kinds take the first click as the anchor and only the second click can
            // cast.
            case 2 or 8:
                if (!State.FirstChosen)
                {
                    if (SetCell(x, y))
                    {
                        State.FirstChosen = true;
                    }
                }
                else
                {
                    State.SecondX = x;
                    State.SecondY = y;
                    execute = Validate(x, y);
                }

                break;
        }

        // With a shift key held the cast fires even when the click was refused or only set the
        // anchor.
        if (!execute && (ShiftState() & 3) == 0)
        {
            return;
        }

        Execute();
    }

    private bool SetCell(int x, int y)
    {
        State.X = x;
        State.Y = y;
        return Validate(x, y);
    }

    private bool Validate(int x, int y)
    {
        var firstX = State.X;
        var firstY = State.Y;
        var legality = Geometry?.Legality(
            State.Caster, State.Power,
            ref firstX, ref firstY,
            ref x, ref y) ?? -1;
        State.X = firstX;
        State.Y = firstY;
        // Point kinds return NoCreature on success, which passes this test.
        if (legality <= -1)
        {
            return false;
        }

        if (KindOf(State.Power) is 3 or 4 or 5 or 7 or 8)
        {
            // For creature kinds the legality value is the handle that was found.
            State.Target = legality;
        }

        return true;
    }

    public void Execute()
    {
        world.CombatHost.Redraw();
        // Only casters below 42 are marked as having acted, and only while in combat.
        if (world.Registers.InCombat && (uint)State.Caster < 42)
        {
            world.CombatState.Acted[State.Caster] = 1;
        }

        if (Caster?.Cast(State) == true)
        {
            Restart(repeat: true);
            return;
        }

        Cancel();
    }

    private void Restart(bool repeat)
    {
        State.FirstChosen = false;
        if (repeat && KindOf(State.Power) == 7)
        {
            var (casterX, casterY) = world.Actors.CachedPosition(State.Caster);
            // Kind 7 needs no aim: both points become the caster's position before it fires.
            State.X = State.SecondX = casterX;
            State.Y = State.SecondY = casterY;
            Execute();
        }
    }

    /// <summary>
    /// Runs the kind-specific cursor validity rule and plays the yes/no boundary sound - Game.C's
    /// TilePim at 5424.
    /// </summary>
    public bool Update(int pixelX, int pixelY)
    {
        if (!Active)
        {
            return false;
        }

        var kind = KindOf(State.Power);
        // The cursor moves the first point only for single-point kinds or before the anchor is
        // set; afterwards it is the second point.
        if (kind is 1 or (>= 3 and <= 6)
            || kind is 2 or 8
                && !State.FirstChosen)
        {
            State.X = pixelX;
            State.Y = pixelY;
        }

        var x = State.X;
        var y = State.Y;
        var legal = (Geometry?.Legality(
            State.Caster, State.Power,
            ref x, ref y,
            ref pixelX, ref pixelY) ?? -1) > -1;
        // The sound plays only when legality flips, not on every move.
        if (legal != State.CursorLegal)
        {
            State.CursorLegal = legal;
            CursorSound?.Invoke(legal);
        }

        return legal;
    }

    private int KindOf(int power) =>
        power != -1 && Powers is { } table ? new PowerRecord(table.Record(power)).Kind : 0;
}
