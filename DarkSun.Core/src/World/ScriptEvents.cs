using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The script-event producers - the engine's calls into the trigger matchers, pausing the running machine and resuming it once the trigger ends.
/// </summary>
/// <param name="machine">The DARK.EXE interpreter.</param>
/// <param name="world">The world.</param>
/// <param name="obstruction">The standing-point obstruction test - the pathing-plus-party adapter when the caller has one (the exe's <c>LAB_0002_6DEE</c>), else the terrain alone.</param>
public sealed class ScriptEvents(
	ScriptMachine machine, GameWorld world,
	LineObstruction? obstruction = null) {
	/// <summary>
	/// Without an adapter, sight and obstruction tests fall back to the world's terrain test alone.
	/// </summary>
	private readonly LineObstruction _obstruction = obstruction ?? world.Obstructed;

	/// <summary>Gets or sets a value indicating whether the producers run scripts.</summary>
	public bool Enabled { get; set; } = true;

	/// <summary><c>0x1ECDD</c>'s talk walk.</summary>
	/// <param name="actor">The actor spoken to.</param>
	/// <param name="target">The talked target handle.</param>
	/// <returns>Whether a trigger matched.</returns>
	public bool Talk(int actor, int target) => Single(TriggerList.Talk, actor, target);

	/// <summary>The use-cell with no second item.</summary>
	/// <param name="actor">The actor using.</param>
	/// <param name="target">The target handle.</param>
	/// <returns>Whether a trigger matched.</returns>
	public bool Use(int actor, int target) => Single(TriggerList.Use, actor, target);

	/// <summary>The attack-cell - <c>0x25B64</c>'s <c>0x1ECDD</c>.</summary>
	/// <param name="attacker">The attacker handle.</param>
	/// <param name="target">The attacked handle.</param>
	/// <returns>Whether a trigger matched.</returns>
	public bool Attack(int attacker, int target) => Single(TriggerList.Attack, attacker, target);

	/// <summary>The look-cell.</summary>
	/// <param name="actor">The actor looking.</param>
	/// <param name="target">The target handle.</param>
	/// <returns>Whether a trigger matched.</returns>
	public bool Look(int actor, int target) => Single(TriggerList.Look, actor, target);

	/// <summary>The click-a-door start event.</summary>
	/// <param name="actor">The actor clicking.</param>
	/// <param name="target">The target door, always encoded.</param>
	/// <returns>Whether a trigger matched.</returns>
	public bool DoorAction(int actor, int target) => Single(TriggerList.DoorAction, actor, target);

	/// <summary><c>0x1EAEA</c>'s walk over the pair triggers.</summary>
	/// <param name="actor">The item user.</param>
	/// <param name="first">The first item chosen, as handle.</param>
	/// <param name="second">The target item, as handle.</param>
	/// <returns>Whether a trigger matched.</returns>
	public bool UseWith(int actor, int first, int second) {
		if (!Enabled) { return false; }
		// Both ids come from object field 72, the id the pair matcher compares. The handles
		// themselves go only into the registers.
		short first_id = ExternalId(first);
		short second_id = ExternalId(second);
		Name(actor, first, second);
		return Run(world.Triggers.MatchPair(TriggerList.UseWith, first_id, second_id));
	}

	/// <summary><c>0x22AA6</c>'s walk - the tile cell first, the box cell second.</summary>
	/// <param name="actor">The actor walking.</param>
	/// <param name="x">The entered tile x.</param>
	/// <param name="y">The entered tile y.</param>
	/// <param name="priority">The priority - the walked object's min-size; 7 for the invisible party.</param>
	/// <returns>Whether a trigger matched.</returns>
	public bool MoveTile(int actor, short x, short y, short priority) =>
		Spatial(TriggerList.MoveTile, TriggerList.MoveBox, actor, x, y, priority);

	/// <summary><c>0x11709</c> - the entry walk's use-event dispatch.</summary>
	/// <param name="actor">The door's party reference - the port passes the party director, the single walker.</param>
	/// <param name="x">The door tile x.</param>
	/// <param name="y">The door tile y.</param>
	/// <param name="priority">The door's event priority.</param>
	/// <returns>Whether a trigger matched.</returns>
	public bool DoorTile(int actor, short x, short y, short priority) =>
		Spatial(TriggerList.DoorTile, TriggerList.DoorBox, actor, x, y, priority);

	/// <summary><c>0x402F7</c>'s <c>0x249D6</c> - the idle tick's recovery case, running the actor's idle script or retiring its order.</summary>
	/// <param name="actor">The actor, 0-319 encoded.</param>
	public void Idle(int actor) {
		OrderTable orders = world.Orders;
		actor = (short)actor;
		// The short cast turns any handle with bit 15 set negative, so such handles also return
		// here through the below-4 test.
		if (orders.Kind(actor) != 0 || actor < 4) { return; }
		// 0x2252D: the chosen lane's byte [0x98] - the active at 0x249D6, the destination at 0x24063 (its saved scratch written from the same record).
		if (orders.Chunk(actor, visibility: false) != 0) {
			// EventActor is set before the script starts, so the idle script reads this actor as
			// its event actor.
			world.Registers.EventActor = (short)actor;
			RunScript(orders.Chunk(actor, visibility: false), orders.Entry(actor, visibility: false));
		} else if (orders.VisibilityMode(actor) == 0) {
			// 0x2258A: the retire - the default visible object (the invisible cache items hold "Don't move", never idle).
			orders.Remove(actor);
		}
	}

	/// <summary><c>0x22439</c> - a registered order-entity's sight transition, fired from <see cref="GameWorld.RefreshEntityVisibility"/>. Run inline - the driver's first post-input pass (<c>0x40B63</c>) runs before the machine frame.</summary>
	/// <param name="actor">The entity handle.</param>
	public void Visibility(int actor) {
		OrderTable orders = world.Orders;
		actor = (short)actor;
		short mode = orders.VisibilityMode(actor);
		// Mode 0 means the entity has no sight transition, so nothing is read and no script runs.
		if (mode == 0) { return; }   // the exe tests the same byte first (0x22452)
		(ushort ex, ushort ey) = world.Actors.CachedPosition(actor);
		(ushort px, ushort py) = world.Actors.CachedPosition(world.Registers.SelectedActor);
		// Cached positions are in pixels, and the shift gives tiles. For example, 0x135 >> 4 = 19.
		int entityX = ex >> 4, entityY = ey >> 4, ownerX = px >> 4, ownerY = py >> 4;
		// 0x22477 part 2: the tile test - x and y both, chebyshev (LAB_0002_65BE) in tile units.
		bool blocked = _obstruction(entityX, entityY, ownerX, ownerY);
		int distance = GameWorld.Distance(entityX, entityY, ownerX, ownerY, work: null);
		// Bit 0x80 is masked off, and the rest of the flag byte is the sight range in tiles. For
		// example, flags 0x85 give a range of 5.
		int sight = orders.Flags(actor) & ~0x80;
		// Mode 1 notices when the line is clear and within range. Mode 2 notices when it is out of
		// range or blocked. Any other mode never fires.
		bool notice = mode switch {
			1 => !blocked && distance <= sight,   // 0x224C1
			2 => distance > sight || blocked,   // 0x22497
			_ => false,
		};
		if (notice) {
			world.Registers.EventActor = (short)actor;
			RunScript(orders.Chunk(actor, visibility: true), orders.Entry(actor, visibility: true));
		}
	}

	// 0x22506: the entry into life against the machine's saved one.
	private void RunScript(short chunk, ushort entry) {
		// Run itself never checks Enabled. This wrapper and the public producers are where a
		// disabled producer set stops scripts.
		if (Enabled) { machine.Run(chunk, entry, type: 0x01); }
	}

	// Shared walk shape of the single-target producers - 0x1ECDD names the event actor, the target handle and the media id before the walk.
	private bool Single(TriggerList list, int actor, int target) {
		// When disabled, this returns before any register is written, so a disabled producer
		// leaves the event registers untouched.
		if (!Enabled) { return false; }
		short media = ExternalId(target);
		Name(actor, target, target);   // 0x22B0F copies the target handle into all three registers
		return Run(world.Triggers.MatchKey(list, media));
	}

	// Shared walk shape of the billboard-bearing events - tile cell first, box cell second.
	private bool Spatial(TriggerList tiles, TriggerList boxes, int actor, short x, short y, short priority) =>
		TileDispatch(world.Triggers.Head(tiles), actor, x, y, priority)
		|| BoxDispatch(world.Triggers.Head(boxes), actor, x, y, priority);

	// Port granularity: the matchers stop at the coordinate filter exactly as the exe's callers (0x23B7D, 0x116F7, 0x2F395) do before 0x22ABF, so a tile walk runs tile records.
	internal bool TileDispatch(int head, int actor, short x, short y, short priority) {
		if (!Enabled) { return false; }
		Name(actor, actor, actor);   // 0x22AA6 names EVT(handle|0x8000) = TGT = EVT2 for every production caller
		return Run(world.Triggers.MatchTileFrom(head, x, y, priority));
	}

	// The actor-step callers' box dispatch - the port's own producer.
	internal bool BoxDispatch(int head, int actor, short x, short y, short priority) {
		if (!Enabled) { return false; }
		Name(actor, actor, actor);
		return RunBox(head, x, y, priority);
	}

	// The box dispatch alone - the machine's kind-1 command end.
	internal bool RunBox(int head, short x, short y, short priority) => Run(world.Triggers.MatchBoxFrom(head, x, y, priority));

	// The single-id walk alone - the machine's kind-0 command end.
	internal bool RunKey(int head, short id) => Run(world.Triggers.MatchKeyFrom(head, id));

	// The pair walk alone - the machine's kind-5 command end.
	internal bool RunPair(int head, short first, short second) => Run(world.Triggers.MatchPairFrom(head, first, second));

	// 0x22B0F / 0x22B2F: the fixed event registers plus the party-group bind, tile included.
	private void Name(int actor, int target, int second) {
		WorldRegisters registers = world.Registers;
		registers.EventActor = (short)actor;
		registers.Target = (short)target;
		registers.SecondTarget = (short)second;
		world.BindEventTile(actor);
	}
	/// <summary>
	/// Field 72 is truncated to 16 bits, the width of the trigger keys.
	/// </summary>
	private short ExternalId(int obj) => (short)world.Objects.ReadField((short)obj, 72);

	private bool Run(int node) {
		// A node of -1 means no trigger matched. Nothing runs and the producer reports false.
		if (node == -1) { return false; }
		(short chunk, ushort entry) = world.Triggers.Script(node);
		machine.Run(chunk, entry, type: 1);
		return true;
	}
}
