/*
 * Holds the scenario's object store, actor table, registers, triggers and order slots, and answers
 * the script interpreter's world calls on top of them. Most services are built lazily on first
 * read and handed this world, so they reach one another through its properties. A few services are
 * installed from outside, and LoadExecutableTables fills the tables many of them read. Most script
 * calls walk a selector with Objects.Next from cursor 0 until the cursor reaches HandleCapacity,
 * skipping NoHandle results. Scene suspension, dialogs and TraceOpcode share SceneMode, TextWait
 * and StringReady, and requests the world does not take itself go on to the wrapped services
 * object.
 */
using DarkSun.Core.Cinematics;
using DarkSun.Core.Frontend;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using System.Buffers.Binary;
using GuiManager = DarkSun.Core.Frontend.GuiManager;

namespace DarkSun.Core.World;

using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.PartyScreens;
using DarkSun.Core.World.Powers;
using DarkSun.Core.World.Regions;
using DarkSun.Core.World.Resting;
using DarkSun.Core.World.Time;
using CombatMovement = DarkSun.Core.World.Combat.CombatMovement;
using CombatRules = DarkSun.Core.World.Combat.CombatRules;
using PsionicPermission = DarkSun.Core.World.Combat.PsionicPermission;
using Targeting = DarkSun.Core.World.Combat.Targeting;

/// <summary>
/// The constructors throw ArgumentNullException when objects, actors, registers or triggers are
/// missing; every other service is created on demand or assigned afterwards.
/// </summary>
public sealed class GameWorld : IScriptWorld
{
    /// <summary>
    /// CombatState reads this through a delegate, so a generator assigned later is the one its
    /// draws use, as StatRoll's do.
    /// </summary>
    public BorlandRandom Random { get; set; }
    public int Difficulty { get; set; }
    /// <summary>
    /// Without held Effects every actor gets a blank conditions block built from ten zero bytes;
    /// otherwise the handle is cut to a short before the lookup.
    /// </summary>
    public ActorConditions ConditionsOf(int actor) => Effects == null
        ? ActorConditions.FromBytes(new byte[10]) : Effects.Conditions((short)actor);

    /// <summary>
    /// Unless a setter replaces it, each lazy property here builds its service on the first read
    /// and keeps that one instance for the world's life.
    /// </summary>
    private CombatRecords _combatRecords;
    public CombatRecords CombatRecords => _combatRecords ??= new CombatRecords(Objects);
    private CombatRules _rules;
    public CombatRules Rules => _rules ??= new(this);
    private DamageApplier _damage;
    public DamageApplier Damage => _damage ??= new(this);
    private DeathQueue _deaths;
    public DeathQueue Deaths => _deaths ??= new(this);
    private AttackResolver _attacks;
    public AttackResolver Attacks => _attacks ??= new(this);
    /// <summary>
    /// The getter uses ??=, so assigning null here only means a fresh PowerEffects is built on the
    /// next read.
    /// </summary>
    private ICombatEffects _combatEffects;
    /// <summary>
    /// The effects of an attack. Defaults to the owned <see cref="PowerEffects"/>.
    /// </summary>
    public ICombatEffects CombatEffects { get => _combatEffects ??= new PowerEffects(this); set => _combatEffects = value; }
    /// <summary>
    /// As with CombatEffects, a null assignment is replaced by a new AttackAnimation on the next
    /// read.
    /// </summary>
    private IAttackPresentation _attackPresentation;
    /// <summary>
    /// The attack and miss animation. Defaults to the owned <see cref="AttackAnimation"/>.
    /// </summary>
    public IAttackPresentation AttackPresentation { get => _attackPresentation ??= new AttackAnimation(this); set => _attackPresentation = value; }
    private CameraScroll _camera;
    /// <summary>
    /// The view's screen scroll.
    /// </summary>
    public CameraScroll Camera => _camera ??= new CameraScroll(this);
    private CombatState _combatState;
    /// <summary>
    /// The path service and the random generator are passed as delegates, so CombatState sees
    /// whatever PathService.Reactions and Random are at the moment it asks.
    /// </summary>
    public CombatState CombatState => _combatState ??= new(Objects, () => PathService.Reactions, () => Random);
    private CombatFlow _flow;
    public CombatFlow Flow => _flow ??= new(this);
    /// <summary>
    /// The frame, presentation and file services a running fight draws through.
    /// </summary>
    public ICombatHost CombatHost { get; set; } = NullCombatHost.Instance;
    /// <summary>
    /// GameOver's own setter is private, so other world services change the flag through this
    /// method; the GameOver request sets it directly.
    /// </summary>
    internal void SetGameOverFlag(bool value) => GameOver = value;
    private CombatAi _combatAi;
    public CombatAi CombatAi => _combatAi ??= new(this);
    private CombatCommands _combatInput;
    /// <summary>
    /// The player's turn commands, wired to the command menu, the attack and
    /// the death flush.
    /// </summary>
    public CombatCommands CombatInput => _combatInput ??= CreateCombatInput();
    /// <summary>
    /// The first read of CombatInput is what links Flow's command menu to these commands, so
    /// Flow.Links.CommandMenu keeps whatever it had until then. The attack handler and death flush
    /// are lambdas over Attacks, which is built on the first attack if not before.
    /// </summary>
    private CombatCommands CreateCombatInput()
    {
        var commands = new CombatCommands(this);
        Flow.Links.CommandMenu = (x, y) => commands.CommandMenu(x, y);
        commands.AttackHandler = (attacker, target, distance) => Attacks.Attack(attacker, target, distance);
        commands.FlushDeaths = () => Attacks.Flush();
        return commands;
    }
    private Targeting _targeting;
    public Targeting Targeting => _targeting ??= CreateTargeting();
    /// <summary>
    /// Geometry receives the same targeting instance it serves, so the two refer to each other from
    /// construction on.
    /// </summary>
    private Targeting CreateTargeting()
    {
        var targeting = new Targeting(this);
        targeting.Geometry = new PowerGeometry(this, targeting);
        targeting.Caster = new PowerCastService(this);
        return targeting;
    }
    private PsionicPermission _psionics;
    public PsionicPermission Psionics => _psionics ??= new PsionicPermission(this);
    private AreaCollectors _areas;
    public AreaCollectors Areas => _areas ??= new AreaCollectors(this);
    private CombatMovement _combatMove;
    public CombatMovement CombatMove => _combatMove ??= new(this);

    ObjectStore _objectStore;
    ActorTable _actorTable;
    /// <summary>
    /// The wrapped script world: Request, Clone, Sound, Music and Fight pass calls on to it after
    /// or instead of this world's own handling.
    /// </summary>
    IScriptWorld _services;

    /// <summary>
    /// Capacity of the trigger table that the names-based constructor creates.
    /// </summary>
    public const int TriggerCapacity = 200;
    /// <summary>
    /// GetRange returns this when no matched actor is measured, and Distance clamps far pairs to
    /// the same 999.
    /// </summary>
    public const int OutOfRange = 999;
    /// <summary>
    /// A set bit at this byte and mask of an actor's conditions stops ChangeAllegiance from writing
    /// that actor's allegiance.
    /// </summary>
    private const int ConditionsAllegianceByte = 1;
    private const byte ConditionsAllegianceMask = 1 << 2;

    /// <summary>
    /// The field numbers here go to WriteField and Layout.Offset, not raw byte offsets;
    /// FirstCountedHandle is where CountByAllegiance starts counting.
    /// </summary>
    const int FirstCountedHandle = 5, AllegianceField = 74, StatusField = 73, ExperienceField = 41, NextExperienceField = 42,
              MaxStatus = 2, ExperienceCeiling = 2_000_000_000;
    /// <summary>
    /// HandleCapacity bounds every selector walk and count; order methods skip slots at or above
    /// OrderSlotCount; handles below PartyMembers are treated as the party by allegiance and
    /// experience code.
    /// </summary>
    const int NoHandle = 9999, HandleCapacity = 320, OrderSlotCount = 48, PartyMembers = 4;
    /// <summary>What an object search that matched nothing returns.</summary>
    public const int NoOperand = NoHandle;
    /// <summary>
    /// BlockedFlag and SightFlag are the map bits that Request sets and clears and BlocksLine
    /// tests; offsets below MapCells (98 rows of MapWidth) lie in the region map's own bytes.
    /// </summary>
    const int BlockedFlag = 0x40, SightFlag = 0x80, MapWidth = 128, MapCells = 12_544;
    /// <summary>
    /// Set only through the Effects init accessor, so it is fixed once the world is constructed.
    /// </summary>
    readonly ActorEffects _effects;
    ItemTrade _itemTrade;
    public ItemTrade ItemTrade => _itemTrade ??= new ItemTrade(this);
    CellFrames _cellFrames;
    public CellFrames CellFrames => _cellFrames ??= new CellFrames(this);
    ObjectMenuFlags _objectMenuFlags;
    public ObjectMenuFlags ObjectMenu => _objectMenuFlags ??= new ObjectMenuFlags(this, ItemTrade);
    /// <summary>The interface's descriptors.</summary>
    public PartsData InterfaceData { get; set; }
    ItemRows _itemRows;
    public ItemRows ItemRows => _itemRows ??= new ItemRows(this);
    AttackLines _attackLines;
    public AttackLines AttackLines => _attackLines ??= new AttackLines(this);
    ItemHover _itemHover;
    public ItemHover ItemHover => _itemHover ??= new ItemHover(this);
    HudText _hudText;
    public HudText HudText => _hudText ??= new HudText(this);
    HudHelp _hudHelp;
    public HudHelp HudHelp => _hudHelp ??= new HudHelp(this, HudText);
    ContainerWindow _containerWindow;
    public ContainerWindow ContainerWindow => _containerWindow ??= new ContainerWindow(this);
    ActionWindow _actionWindow;
    public ActionWindow ActionWindow => _actionWindow ??= new ActionWindow(this);
    ShopEntry _shopEntry;
    public ShopEntry ShopEntry => _shopEntry ??= new ShopEntry(this);
    StatusText _statusText;
    public StatusText StatusText => _statusText ??= new StatusText(this);

    /// <summary>
    /// StackSize reads an item's template through ItemTemplateField and that template's flags
    /// through TemplateFlagsField. AnyItem as Give's item matches every item, and slots below
    /// BodySlots count as body slots. FirstContentEntry is where NextThing starts and where content
    /// targets are offset from.
    /// </summary>
    const int ItemTemplateField = 4, TemplateFlagsField = 16;
    const byte StackableFlag = 2;
    const int AnyItem = 32_767, WeaponSlot = 2, BodySlots = 14, FirstContentEntry = 2;
    const int FieldSegmentResidue = 30653, FirstOrderAllegianceSlot = 5;
    ObjectContents _contents;
    public void Shop(int selector) => ShopEntry.Open(selector);

    int _thingCursor;
    int _thingHolder;
    /// <summary>
    /// Reads and writes the holder and cursor that NextThing keeps, as one pair.
    /// </summary>
    internal (int Holder, int Cursor) ThingState { get => (_thingHolder, _thingCursor); set => (_thingHolder, _thingCursor) = value; }

    /// <summary>
    /// Built lazily over Objects and the resolver's free lists; the internal setter lets another
    /// instance be put in its place.
    /// </summary>
    public ObjectContents Contents { get => _contents ??= new ObjectContents(Objects, Resolver.FreeLists); internal set => _contents = value; }
    /// <summary>Makes an item catalogued by the scenario from a template.</summary>
    public IItemFactory ItemFactory { get; set; }

    /// <summary>Gives up to 'count' of item 'item' (32767 for any) from the giver selector's object to the receiver's; with no giver the items are made. Returns the number given.</summary>
    public int Give(int count, int item, int receiverSelector, int giverSelector)
    {
        // The count and the item are cut to 16 bits first, so a count of 70000 becomes 4464, and
        // the template is compared as a short with each item's value read at 72.
        short amount = (short)count, template = (short)item;
        count = amount;
        // Each selector resolves only to its first match from a cursor of 0; 9999 means nothing
        // matched.
        int giver = 0, receiver = 0;
        giver = Objects.Next(ref giver, giverSelector);
        receiver = Objects.Next(ref receiver, receiverSelector);
        // No giver: the items are made for the receiver.
        if (giver == 9999)
        {
            // Made items go onto the receiver's contents (slot -2), and the absolute template is
            // used, so -5 and 5 make the same items. A missing receiver, or one CanHold rejects,
            // gets nothing and the result is 0.
            return receiver == 9999 || !CanHold(receiver) ? 0 : CreateItems(receiver, Math.Abs((int)template), count, -2);
        }
        int moved = 0;
        bool full;
        // Each pass gathers the giver's contents again, since the previous transfer may have
        // released or moved an entry, then takes the first item matching the template or any item
        // for AnyItem.
        do
        {
            var contents = Contents.Gather(giver);
            int found = -1;
            for (int index = 0; index < contents.Count && found == -1; index++)
            {
                if (contents[index].Kind == ObjectKind.Item
                    && ((short)Objects.RecordValue(ObjectKind.Item, contents[index].Index, 72) == template
                        || template == AnyItem)) found = index;
            }
            // When no matching item is left, the loop ends with whatever was moved so far.
            if (found == -1)
            {
                break;
            }

            (int Count, bool Full) step = Transfer(contents, found, receiver, count - moved);
            // The loop ends when the receiver refuses a stack or the total reaches count. Example:
            // count 5 against stacks of 3 and 4 charges moves the first stack whole (3), then
            // splits the second, making 2 items for the receiver and leaving 2 charges with the
            // giver.
            moved = (short)(moved + step.Count);
            full = step.Full;
        }
        while (!full && moved < count);
        // moved is kept as a short throughout, so the result wraps the same way the count did.
        return (short)moved;
    }

    /// <summary>
    /// Moves the found stack of the contents to the receiver, returning how many
    /// items went and whether the receiver refused them.
    /// </summary>
    private (int Count, bool Full) Transfer(ContentList list, int found, int receiver, int count)
    {
        // The entry's value at 82 serves as the stack's charges; a value of 0 or 1 stands for a
        // single item.
        int entry = list[found].Index;
        short charges = (short)Objects.RecordValue(ObjectKind.Item, entry, 82);
        // no receiver: one charge leaves the holder
        if (receiver == 9999)
        {
            // With no receiver, a stack of one charge or fewer is released from the holder's
            // graph, and a larger stack loses one charge. Either way the pass counts 1, so Give
            // takes one charge per pass until it reaches count.
            if (charges <= 1) Contents.Graphs.Release(list.Graph, found); else Objects.SetRecordValue(ObjectKind.Item, entry, 82, (short)(charges - 1));
            return (1, false);
        }
        // Reached only with a real receiver handle that CanHold rejects; the exception stops the
        // running script.
        if (!CanHold(receiver)) throw new ScriptFatalException($"Give to object {receiver}, which holds no items (the original loops forever).");
        // A stack larger than the count stays with the holder, less the count,
        // and the receiver gets freshly made items of the stack's own id.
        if (charges > count && charges > 1)
        {
            int made = CreateItems(receiver, Math.Abs((short)Objects.RecordValue(ObjectKind.Item, entry, 72)), count, -2);
            Objects.SetRecordValue(ObjectKind.Item, entry, 82, (short)(charges - count));
            return (made, false);
        }
        // Otherwise the whole stack moves to the receiver's content target, FirstContentEntry +
        // 77; a refused move reports Full so that Give stops.
        if (!Contents.Move(list, found, -2, Contents.Gather(receiver), FirstContentEntry + 77, 0)) return (0, true);
        // A moved stack counts its charges, or 1 when its charges are 0 or 1.
        return (Math.Max((int)charges, 1), false);
    }

    /// <summary>
    /// The unsigned compare turns negative handles into large values, so they fail the bound just
    /// as handles past Objects.Count do; only items and combatants can hold.
    /// </summary>
    bool CanHold(int receiver) => (uint)receiver < (uint)Objects.Count && Objects.Entry(receiver).Kind is ObjectKind.Item or ObjectKind.Combatant;

    /// <summary>
    /// Makes items of a template into a holder's inventory or body.
    /// </summary>
    internal int CreateItems(int holder, int template, int count, int slot) => CreateItems(holder, template, count, slot, null, null);
    /// <summary>
    /// Each pass pops one handle and makes one item, so three non-stackable items take three
    /// passes, while a stackable item absorbs the whole count in one pass through StackSize.
    /// </summary>
    internal int CreateItems(int holder, int template, int count, int slot, byte[] holderGraph, byte[] madeGraph)
    {
        // Without an installed factory the call throws before any handle is popped.
        var instantiate = ItemFactory ?? throw new ScriptUnsupportedException("Making items is not ported yet.");
        // Example: slot 2 targets 78 and the other slots 0–13 target 77. Slot -2 becomes 65534 as
        // a ushort, which is past BodySlots, so it targets FirstContentEntry + 77, that is 79.
        int target = (ushort)slot < BodySlots ? slot == WeaponSlot ? 78 : 77 : FirstContentEntry + 77;
        int made = 0;
        bool refused = false;
        do
        {
            // Handles come from the Actors free list first and then from Reserved; with both empty
            // the loop ends with what was made so far.
            int id = Resolver.FreeLists.Pop(CatalogList.Actors);
            if (id == NoHandle) id = Resolver.FreeLists.Pop(CatalogList.Reserved);
            if (id == NoHandle) break;
            // A nonzero result from Instantiate means the factory refused; the popped handle is
            // still released below.
            if (instantiate.Instantiate(id, (short)template) != 0) refused = true;
            else
            {
                // When the caller passes no buffer, each gather allocates a fresh 800-byte one.
                var holding = Contents.Gather(holder, holderGraph ?? new byte[800]);
                // A holder list already at 79 entries, or a made object that is not an Item, frees
                // the new object's graph and ends the loop.
                if (holding.Count >= FirstContentEntry + 77 || Objects.Entry(id).Kind != ObjectKind.Item)
                {
                    Contents.Graphs.Free(id);
                    refused = true;
                }
                else
                {
                    int gained = StackSize(Objects.Entry(id).Index, count);
                    var item = Contents.Gather(id, madeGraph ?? new byte[800]);
                    // A refused move frees the made object's graph and stops the loop; a
                    // successful one adds StackSize's count.
                    if (Contents.Move(item, 0, slot, holding, target, 0)) made += gained; else { Contents.Graphs.Free(id); refused = true; }
                }
            }
            // Released on every pass, whether the item was placed, refused or never instantiated.
            Resolver.Release(id);
        }
        while (made < count && !refused);
        return made;
    }

    /// <summary>A stackable item takes the amount being made as its charges and
    /// counts for all of it; any other item counts one.</summary>
    private int StackSize(int record, int count)
    {
        // Only the StackableFlag bit of the template flags decides. Example: flags 3 carry bit 2,
        // so a count of 5 is written as the item's charges at 82 and 5 is returned; flags 1 return
        // 1.
        int template = Objects.RecordValue(ObjectKind.Item, record, ItemTemplateField);
        if ((Objects.RecordValue(ObjectKind.ItemTemplate, template, TemplateFlagsField) & StackableFlag) != StackableFlag) return 1;
        Objects.SetRecordValue(ObjectKind.Item, record, 82, count);
        return count;
    }

    /// <summary>The next item in a container, starting over for a new container or when there is no previous one.</summary>
    public int NextThing(int container, int previous)
    {
        var items = Contents.Gather(container);
        // The ushort cast makes any negative previous value a restart, as are 9999 and a container
        // other than the last one walked.
        bool start = (ushort)previous >= 9999 || container != _thingHolder;
        if (start) _thingCursor = FirstContentEntry;
        int found = -1;
        // The cursor is left one past the found entry, so the next call resumes after it. Example:
        // items at entries 2 and 5 return entry 2 (cursor 3), then 5 (cursor 6), then NoHandle
        // with the cursor at the list's count.
        int index = _thingCursor;
        for (; index < items.Count && found == -1; index++)
        {
            if (items[index].Kind == ObjectKind.Item) found = index;
        }
        _thingCursor = index;
        _thingHolder = container;
        if (found == -1) return NoHandle;
        // The found entry is written into the Reference register's object entry, and that
        // register's handle is returned, so the caller reaches the item through
        // Registers.Reference.
        Objects.SetEntry(Registers.Reference, items[found].Kind, items[found].Index);
        return Registers.Reference;
    }

    /// <summary>
    /// Assignable; RecordedStatus reads it by id.
    /// </summary>
    public NpcStatuses Statuses { get; set; }
    public int RecordedStatus(int id) => Statuses.Get(id);

    public IMovementHost MovementHost { get; set; }
    /// <summary>The scenario's current region number.</summary>
    public short Region { get; set; }
    /// <summary>
    /// Whether the followers are placed behind the leader on a region entry.
    /// </summary>
    public bool PlaceFollowers { get; set; }
    public PathTable Paths { get; init; }
    /// <summary>
    /// Shared work area: GetRange passes it to Distance, which leaves the last pair's deltas and
    /// signs in it, and PathService is given the same instance.
    /// </summary>
    public DistanceWork DistanceCells { get; }
    private OrderPath _pathService;
    /// <summary>
    /// Map, the animation clock, the movement host and the world are passed as delegates, so a
    /// later Map or MovementHost assignment reaches the built path service.
    /// </summary>
    public OrderPath PathService => _pathService ??= new OrderPath(
        Objects, Actors, Orders, Paths, Resolver, Registers, DistanceCells,
        () => Map, () => Engine.Animations.Clock, () => MovementHost, () => this);
    /// <summary>The occupancy rules an actor is placed by.</summary>
    private ActorPlacer _placer;
    /// <summary>
    /// Map is read through a delegate, so a region change that assigns Map is seen without
    /// rebuilding the placer.
    /// </summary>
    public ActorPlacer Placer => _placer ??= new ActorPlacer(Objects, Actors, Resolver.Visible, () => Map);
    private ActorTeleport _teleport;
    /// <summary>
    /// Region, PlaceFollowers, MovementHost and Removal are read through delegates at call time,
    /// and EndDialogs is handed over as a callback.
    /// </summary>
    public ActorTeleport Teleports => _teleport ??= new ActorTeleport(Objects, Actors, Orders, Paths, Placer,
        new PlacementSearch(() => Map, Engine.View), Engine.View, Registers, () => Region, () => PlaceFollowers, () => MovementHost, () => Removal, EndDialogs);

    /// <summary>
    /// Issues an order to every object matched by the selector; out of combat
    /// each issuee's path runs at once.
    /// </summary>
    public void IssueOrder(int selector, int kind, int first, int second)
    {
        // The do-while runs at least once and ends when Objects.Next leaves the cursor at or past
        // HandleCapacity; unmatched steps and slots at or above OrderSlotCount are skipped.
        int cursor = 0;
        do
        {
            int issuee = Objects.Next(ref cursor, selector);
            if (issuee == NoHandle) continue;
            int slot = Resolver.Resolve(issuee);
            if (slot >= OrderSlotCount) continue;

            // Every command but the two moves takes its first argument as a
            // selector, and nothing is issued when it matches no object.
            if ((short)kind is not (OrderKind.WalkUpTo or OrderKind.Coordinate))
                { int search = 0; first = Objects.Next(ref search, first); if (first == NoHandle) return; }
            // Kind, first and second are cut to 16 bits here; for the two moves, first and second
            // go in unresolved.
            Orders.Issue(slot, (short)kind, (short)first, (short)second);
            Orders.Prepend(slot);
            bool initialized = false;
            if (slot >= FirstOrderAllegianceSlot && (short)kind == OrderKind.Hunt)
            {
                // An attack order from a slot past the party makes the issuer hostile.
                Objects.WriteField(slot, AllegianceField, 2);
                // initialized is true only when the allegiance write reported LastError 0, and
                // only then does the path below run with FieldSegmentResidue.
                initialized = Objects.LastError == 0;
            }
            Orders.Mirror(slot);

            // Out of combat the order's path runs at once.
            if (!Registers.InCombat)
            {
                // The residue is set only around this one Run call and cleared in finally, so an
                // exception from the path does not leave it set for the next issuee.
                PathService.FieldResidue = initialized ? FieldSegmentResidue : null;
                try { RunOrderPath(slot, initialize: true); } finally { PathService.FieldResidue = null; }
            }
        }
        while (cursor < HandleCapacity);
    }

    /// <summary>The kind byte of a slot's order.</summary>
    public int ReadOrderKind(int slot) => Orders.KindByte((short)slot);

    public int? Teleport(int selector, int region, int tileX, int tileY, int search)
    {
        // The selector is cut to 16 bits, so 65535 becomes -1 and takes the every-match branch.
        selector = (short)selector;
        if (selector >= 0)
        {
            return Teleports.Actor(selector, region, tileX, tileY, 0, search);
        }
        // A negative selector teleports every match, returning the last one placed.
        int? last = null;
        // Each step restarts NextWithExternalId one past the last actor, so the walk moves beyond
        // each actor it has placed; with no match the result is null.
        for (int actor = Objects.NextWithExternalId(0, selector); actor != NoHandle;
             actor = Objects.NextWithExternalId(actor + 1, selector))
        {
            last = Teleports.Actor(actor, region, tileX, tileY, 0, search);
        }
        return last;
    }

    /// <summary>The party's move into a region.</summary>
    public int TeleportParty(int region, int tileX, int tileY)
        => Teleports.Party(region, tileX, tileY);

    private void RunOrderPath(int slot, bool initialize) => PathService.Run(slot, initialize);

    private SpellScreenRules _spellScreens;
    public SpellScreenRules SpellScreens => _spellScreens ??= new SpellScreenRules(this);
    private PartyActionTable _actionTable;
    public PartyActionTable PartyActionTable => _actionTable ??= new PartyActionTable();
    private SecondaryOwnerCells _secondaryCells;
    public SecondaryOwnerCells SecondaryCells => _secondaryCells ??= new SecondaryOwnerCells(this);
    public IPartyPresentation PartyPresentation { get; set; }

    /// <summary>The scenario's menu router, asked with a menu's title and options.</summary>
    public Func<string, System.Collections.Generic.IReadOnlyList<string>, int> ButtonMenuHost { get; set; }

    /// <summary>The placed form of the menu router, asked with a point, a title and options.</summary>
    public Func<int, int, string, System.Collections.Generic.IReadOnlyList<string>, int> PlacedButtonMenuHost { get; set; }

    /// <summary>Asks for one of a titled list of choices, through the scenario's menu router when one is installed, else the combat host's menu.</summary>
    public int AskButtons(string title, System.Collections.Generic.IReadOnlyList<string> options)
        => ButtonMenuHost != null ? ButtonMenuHost(title, options) : CombatHost.Menu(title, options);
    private PopupButtonMenu _popupMenu;
    public PopupButtonMenu PopupMenu => _popupMenu ??= new PopupButtonMenu();
    private QuickSpellPanel _quickSpells;
    public QuickSpellPanel QuickSpells => _quickSpells ??= new QuickSpellPanel(this);
    private CommandBarWindow _commandBar;
    public CommandBarWindow CommandBar => _commandBar ??= new CommandBarWindow(this);
    private EffectScreen _effectScreen;
    public EffectScreen EffectScreen => _effectScreen ??= new EffectScreen(this);
    private ScreenWindow _screenWindow;
    public ScreenWindow ScreenWindow => _screenWindow ??= new ScreenWindow(this);
    private StatisticsHover _statisticsHover;
    public StatisticsHover StatisticsHover => _statisticsHover ??= new StatisticsHover(this);
    private SpellScreenState _spellScreenState;
    public SpellScreenState SpellScreenState => _spellScreenState ??= new SpellScreenState();
    private SpellScreenView _spellScreenView;
    public SpellScreenView SpellScreenView => _spellScreenView ??= new SpellScreenView(this);
    private ClassWindow _classWindow;
    public ClassWindow ClassWindow => _classWindow ??= new ClassWindow(this);
    private PowerPicker _powerPicker;
    public PowerPicker PowerPicker => _powerPicker ??= new PowerPicker(this);
    private SpellPicker _spellPicker;
    public SpellPicker SpellPicker => _spellPicker ??= new SpellPicker(this);
    private SpellScreenWindow _spellWindow;
    public SpellScreenWindow SpellWindow => _spellWindow ??= new SpellScreenWindow(this);
    /// <summary>The party screens' drawing, installed by the presentation.</summary>
    public GuiManager PartyGui { get; set; }
    public ItemDescription ItemDescriptionWindow { get; set; }
    private PartyLevelUp _levelUp;
    /// <summary>The class, level and experience and attribute data creation makes characters from.</summary>
    public CreationTables CreationData { get; set; }
    public System.Action<int> PickSpells { get; set; }
    public System.Action<int> PickPowers { get; set; }
    /// <summary>
    /// Built on the first read, which throws if CreationData is still missing. PickSpells and
    /// PickPowers are wrapped in lambdas that read the properties at call time, so assigning them
    /// later still takes effect.
    /// </summary>
    public PartyLevelUp LevelUp => _levelUp ??= new PartyLevelUp(this,
        new DarkSun.Core.Characters.CharacterRules(this, CreationData ?? throw new ScriptUnsupportedException("The creation tables are not loaded (LoadExecutableTables).")),
        CreationData, member => PickSpells(member), member => PickPowers(member));

    /// <summary>The power descriptor table, installed when the executable's tables are loaded.</summary>
    public IPowerTable PowerTable { get; set; }
    private PowerEngine _powers;
    /// <summary>The power application.</summary>
    public PowerEngine Powers => _powers ??= new PowerEngine(this);
    private EffectServices _effectServices;
    /// <summary>Power services backed by this world.</summary>
    public EffectServices EffectServices => _effectServices ??= new EffectServices(this);
    /// <summary>
    /// The clock's host chain is built with it; QueuedVisuals is created if needed and shared by
    /// the time host and the fade event.
    /// </summary>
    private GameTime _time;
    /// <summary>The world clock.</summary>
    public GameTime Time => _time ??= new GameTime(this) { Host = new QueuedEffectTimeHost(QueuedVisuals, NullTimeHost.Instance, new ActorFadeEvent(this, QueuedVisuals)) };
    private QueuedEffectVisuals _queuedVisuals;
    /// <summary>The queued effects' animations.</summary>
    public QueuedEffectVisuals QueuedVisuals => _queuedVisuals ??= new QueuedEffectVisuals(this);

    /// <summary>
    /// Every table is parsed from the same executable bytes, and reading Powers, Traps, Inventory
    /// and Spells here builds those services if they do not exist yet. CreationData is set last, so
    /// a LevelUp read before this call throws.
    /// </summary>
    public void LoadExecutableTables(byte[] exe)
    {
        ArgumentNullException.ThrowIfNull(exe);
        CombatAi.Tables = AiTables.FromExecutable(exe);
        var powers = ExecutablePowerTable.FromExecutable(exe);
        // The power table gets the object store before it is published through PowerTable and
        // Targeting.
        powers.Objects = Objects;
        PowerTable = powers;
        Targeting.Powers = powers;
        Powers.GateTables = PowerGateTables.FromExecutable(exe);
        ItemUse.MemorySlot = ItemUse.SlotsFromExecutable(exe);
        Traps.Skills.Tables = SkillTables.FromExecutable(exe);
        Inventory.Tables = InventoryTables.FromExecutable(exe);
        InterfaceData = PartsData.FromExecutable(exe);
        Spells.LoadTables(exe);
        RollTable = RollModifiers.FromExecutable(exe);
        SpellLists.LoadTables(exe);
        EffectScreen.KindFlags = EffectKindFlags.FromExecutable(exe);
        EffectScreen.Kinds = EffectKindTable.FromExecutable(exe);
        CreationData = CreationTables.FromExecutable(exe);
    }

    private RegionTransition _regions;
    /// <summary>
    /// The region transition.
    /// </summary>
    public RegionTransition Regions => _regions ??= new RegionTransition(this);

    Automap _automap;
    /// <summary>The tile view's automap.</summary>
    public Automap Automap => _automap ??= new Automap(this);

    /// <summary>
    /// Both the default and an assigned engine go through Wire, so either gets this world's creator
    /// and remover hooks; the default is built over the store and actor table the constructor kept.
    /// </summary>
    EngineServices _engine;

    /// <summary>The engine surface; an assigned one is wired to this world's creation and removal.</summary>
    public EngineServices Engine { get => _engine ??= Wire(new EngineServices(_objectStore, _actorTable)); set => _engine = Wire(value); }

    /// <summary>
    /// Engine, Map, Effects and RemovalServices are read through delegates, so the removal uses the
    /// engine and map current at each call.
    /// </summary>
    private ActorRemoval _removal;
    /// <summary>The removal procedure every object takes.</summary>
    public ActorRemoval Removal => _removal ??= new ActorRemoval(
        Objects, Actors, Resolver, Placer, () => Engine, () => Map, () => Effects, () => RemovalServices);

    /// <summary>
    /// A null assignment is replaced by a fresh RegionRemovalServices on the next read.
    /// </summary>
    private IRemovalServices _removalServices;
    /// <summary>The removal procedure's outward services, backed by this world by default.</summary>
    public IRemovalServices RemovalServices { get => _removalServices ??= new RegionRemovalServices(this); set => _removalServices = value; }

    /// <summary>The shared Create routine; a loaded scene supplies its placement tables here.</summary>
    public ActorCreation Creation { get; set; }

    /// <summary>
    /// The hooks read Creation and Removal when called, so assigning Creation later changes where
    /// views come from: without it the engine host makes them, with it the shared creation routine
    /// makes them using ViewObjectFlags.
    /// </summary>
    EngineServices Wire(EngineServices engine)
    {
        engine.View.Creator = (template, x, y) =>
        {
            var creation = Creation;
            return creation == null ? engine.Host.CreateView(template, x, y) : creation.Create(template, -1, x, y, 0, 0, ViewObjectFlags);
        };
        // Uses the same removal mode and flags that ReplaceActor passes.
        engine.View.Remover = index => Removal.Remove(index, 1, 0x10001u);
        return engine;
    }

    /// <summary>
    /// InputMode is both the mode given to portal state changes and the mode the InputMode request
    /// sets; ReplaceAtSpriteOriginFlag is added to ReplaceFlags only for an exact replacement.
    /// </summary>
    const int InputMode = 1, ReplaceFlags = 7, ViewObjectFlags = 3, ReplaceAtSpriteOriginFlag = 8, TileCenter = 8;

    void SetPortalStates(int selector, byte state)
    {
        // A positive short selector is taken as one handle and set directly; zero and negative
        // selectors walk every match.
        if ((short)selector > 0) { Engine.Portals.SetState(Map, selector, state, InputMode); return; }
        int index = 0;
        while (index < HandleCapacity)
        {
            int actor = Objects.Next(ref index, selector);
            if (actor != NoHandle) Engine.Portals.SetState(Map, actor, state, InputMode);
        }
    }

    void ToggleActors(int selector)
    {
        int index = 0;
        // ResourcesEnabled is checked before each step, so nothing is toggled while resources are
        // disabled, and a change during the walk stops it.
        while (Engine.Animations.ResourcesEnabled && index < HandleCapacity)
        {
            int actor = Objects.Next(ref index, selector);
            if (actor != NoHandle) Engine.Animations.Toggle(actor);
        }
    }

    void ReplaceActors(int selector, int template, int exact)
    {
        if ((short)selector > 0)
        {
            ReplaceActor(selector, template, exact);
        }
        else
        {
            int index = 0;
            while (index < HandleCapacity)
            {
                int actor = Objects.Next(ref index, selector);
                if (actor != NoHandle) ReplaceActor(actor, template, exact);
            }
        }
    }

    void ReplaceActor(int actor, int template, int exact)
    {
        // Handles that are negative as a short are ignored.
        if ((short)actor < 0) return;
        int flags = ReplaceFlags;
        int x, y; sbyte z;
        // An exact replacement keeps the sprite origin; otherwise the new object goes to the
        // centre of the actor's tile. Example: a cached X of 37 gives (37 >> 4 << 4) + 8 = 40.
        if (exact != 0)
        {
            var origin = Actors.SpriteOrigin(actor);
            x = origin.X; y = origin.Y;
            flags |= ReplaceAtSpriteOriginFlag;
        }
        else
        {
            var cell = Actors.CachedPosition(actor);
            x = (short)((cell.X >> 4 << 4) + TileCenter); y = (short)((cell.Y >> 4 << 4) + TileCenter);
        }
        z = Actors.Z(actor);
        // The visible class is read before Remove acts on the same visible index, and the
        // replacement is created with that class.
        int visibleClass = Resolver.Visible.Class(Actors.VisibleIndex(actor));
        Removal.Remove(Actors.VisibleIndex(actor), 1, 0x10001u);
        // An installed Creation is used ahead of the engine host; a created index other than -1 is
        // kept in SecondTarget.
        int index = Creation != null ? Creation.Create((short)template, -1, x, y, z, visibleClass, flags) : Engine.Host.CreateReplacement((short)template, x, y, z, visibleClass, flags);
        if ((short)index != -1) Registers.SecondTarget = (short)index;
    }

    void ShowView(int template, int tileX, int tileY)
    {
        // Only negative templates show anything; the effect id is the template negated, and tiles
        // become pixels by << 4, so tile 3 is pixel 48.
        if ((short)template >= 0) return;
        // An effect object animated at the tile for one second, then removed.
        Engine.View.CreateAnimateRemove(-(short)template, (short)(tileX << 4), (short)(tileY << 4), 1);
    }

    /// <summary> The roll modifier table. </summary>
    public RollModifiers RollTable { get; set; }
    /// <summary>
    /// Throws before any roll when LoadExecutableTables has not run and RollTable was not assigned.
    /// </summary>
    private RollModifiers Modifiers => RollTable ?? throw new ScriptUnsupportedException("The roll modifiers are not loaded (LoadExecutableTables).");

    /// <summary>Skill check against a difficulty; a nonzero roll succeeds.</summary>
    public int SkillRoll(int actor, int difficulty, int skill)
        => Traps.Skills.Roll((short)actor, (ushort)skill, Modifiers.Signed((ushort)difficulty)) != 0 ? 1 : 0;

    const int StatDifficultyAt = 4, RollSteps = 20, RollRange = 32768, AutomaticFailure = 19;

    /// <summary>Ability stat check: one draw out of 20 against the ability plus the difficulty's modifier; a higher sum succeeds.</summary>
    public int StatRoll(int actor, int difficulty, int ability)
    {
        // A draw of 19 always fails.
        short roll = (short)(Random.Next() * RollSteps / RollRange);
        // The draw is scaled by 20 over RollRange, so a Random.Next() of 16384 gives 16384 * 20 /
        // 32768 = 10.
        if (roll == AutomaticFailure) return 0;
        var pool = Objects.Pool(ObjectKind.Combatant) ?? throw new ScriptUnsupportedException("The Combatant pool is not loaded.");
        // The stat byte lies at the actor's combatant record plus the ability plus 34, computed in
        // 16 bits; an offset past the pool reads as stat 0.
        ushort offset = (ushort)((ushort)(actor * Objects.Layout.Stride(ObjectKind.Combatant)) + ability + 34);
        sbyte stat = offset < pool.Length ? unchecked((sbyte)pool[offset]) : (sbyte)0;
        // Example: stat 12 with a modifier of -2 sums to 10, which beats rolls 0–9 and fails on
        // rolls 10–19.
        return unchecked((short)(stat + Modifiers.Signed((ushort)(difficulty + StatDifficultyAt)))) > roll ? 1 : 0;
    }

    /// <summary>Adds to the scenario's money.</summary>
    public void ChangeMoney(int amount) => Registers.AddMoney(amount);

    ItemDrops _drops;
    public ItemDrops Drops => _drops ??= new ItemDrops(this);

    /// <summary>Drops items from the objects matched by an actor selector.</summary>
    public int Drop(int count, int item, int selector) => Drops.Run(count, item, selector);

    /// <summary>Tears the scene down, releasing its animations.</summary>
    public void TearDownScene()
    {
        // A scene already at mode 0 is left alone; otherwise its animations are released, the
        // world disabled and the camera buffers dropped before the mode returns to 0.
        if (SceneMode == 0) return;
        Engine.Animations.Release(Resolver.Visible);
        WorldEnabled = false;
        Camera.Buffers = false;
        SceneMode = 0;
    }

    ScriptDamage _scriptDamage;
    private ScriptDamage ScriptDamageRule => _scriptDamage ??= new(this);
    PercentDamage _percentDamage;
    private PercentDamage PercentDamageRule => _percentDamage ??= new(this);
    /// <summary>
    /// The selector goes in as a short, and the damage or percent is cut to 16 bits, unsigned for
    /// damage and signed for percent.
    /// </summary>
    void IScriptWorld.Damage(int selector, int damage) => ScriptDamageRule.Apply((short)selector, (ushort)damage);
    void IScriptWorld.PercentDamage(int selector, int percent) => PercentDamageRule.Apply((short)selector, (short)percent);
    /// <summary>
    /// The arguments pass unchanged to EffectServices.GiveAway.
    /// </summary>
    public int Take(int count, int item, int giver, int receiver) => EffectServices.GiveAway(count, item, giver, receiver);

    SpellMemory _spells;
    public SpellMemory Spells => _spells ??= new SpellMemory(this);
    ActorUse _actorUse;
    public ActorUse ActorUse => _actorUse ??= new ActorUse(this);
    SpellLists _spellLists;
    public SpellLists SpellLists => _spellLists ??= new SpellLists(this);
    PowerLists _powerLists;
    public PowerLists PowerLists => _powerLists ??= new PowerLists(this);

    CharacterInventory _inventory;
    public CharacterInventory Inventory => _inventory ??= new CharacterInventory(this);
    ContainerInventory _containers;
    public ContainerInventory Containers => _containers ??= new ContainerInventory(this);
    ItemUse _itemUse;
    public ItemUse ItemUse => _itemUse ??= new ItemUse(this);
    Rest _rest;
    public Rest Rest => _rest ??= new Rest(this);
    Traps _traps;
    public Traps Traps => _traps ??= new Traps(this);
    CharacterScreens _screens;
    public CharacterScreens Screens => _screens ??= new CharacterScreens(this);
    CombatEntry _combat;
    public CombatEntry Combat => _combat ??= new CombatEntry(this);
    StoryEncounter _story;
    /// <summary>
    /// While Cloning is null the getter returns null and leaves the field unset, so a read after
    /// Cloning is assigned builds the encounter; its Remove hook goes through this world's removal.
    /// </summary>
    public StoryEncounter Story => _story ??= Cloning == null ? null : new StoryEncounter(this, new StoryActors(Cloning, Objects, Registers))
    { Remove = (index, mode, flags) => Removal.Remove(index, mode, flags) };
    /// <summary>The story scenes the script requests.</summary>
    public StoryScenes Scenes { get; set; }

    /// <summary>The bitmap sizes the scripted actions read banks by; installed by the presentation from the loaded cache.</summary>
    public IBitmapSizes BitmapSizes { get; set; }
    ActorBitmaps _bitmaps;
    /// <summary>
    /// Bitmap sizes, the clock and the resources flag are read through delegates, so assigning
    /// BitmapSizes later reaches the built instance.
    /// </summary>
    public ActorBitmaps Bitmaps => _bitmaps ??= new ActorBitmaps(Actors, () => BitmapSizes, () => Engine.Animations.Clock, () => Engine.Animations.ResourcesEnabled);
    PassiveRegeneration _regeneration;
    public PassiveRegeneration Regeneration => _regeneration ??= new PassiveRegeneration(this);

    /// <summary>
    /// The store and table are also kept in private fields, because the default Engine is built
    /// from them. Hosts start as null objects, Difficulty as 1 and WorldEnabled as true.
    /// </summary>
    public GameWorld(ObjectStore objects, ActorTable actors, WorldRegisters registers, TriggerTable triggers, IScriptWorld services,
                     OrderSlotResolver resolver = null)
    {
        _objectStore = objects;
        _actorTable = actors;
        _services = services;
        Random = new BorlandRandom();
        Difficulty = 1;
        Objects = _objectStore ?? throw new ArgumentNullException(nameof(objects));
        Actors = _actorTable ?? throw new ArgumentNullException(nameof(actors));
        Registers = registers ?? throw new ArgumentNullException(nameof(registers));
        Triggers = triggers ?? throw new ArgumentNullException(nameof(triggers));
        // Without a given resolver a fresh one is built with its own order table, catalogue free
        // lists over the store, visible objects and no effect references.
        Resolver = resolver ?? new OrderSlotResolver(_objectStore, _actorTable, new OrderTable(), new CatalogFreeLists(_objectStore), new VisibleObjects(), registers, NoEffectReferences.Instance);
        Scenes = new StoryScenes(NullStoryScenesHost.Instance);
        WorldEnabled = true;
        Statuses = new NpcStatuses();
        MovementHost = NullMovementHost.Instance;
        Paths = new PathTable();
        DistanceCells = new DistanceWork();
        PartyPresentation = NullPartyPresentation.Instance;
        // Level-up spell and power picks throw until something assigns these.
        PickSpells = member => throw new ScriptUnsupportedException($"The spell picker of member {member} needs a screen.");
        PickPowers = member => throw new ScriptUnsupportedException($"The power picker of member {member} needs a screen.");
        BitmapSizes = NoBitmapSizes.Instance;
    }

    /// <summary>Builds the world over the scenario's catalogues. When the names provider is the shared WorldRegisters, the world works in its registers.</summary>
    public GameWorld(ObjectStore objects, ActorTable actors, IScriptNames names, IScriptWorld services)
        : this(objects, actors, RegistersIn(names), new TriggerTable(TriggerCapacity), services)
    {
    }

    /// <summary>The world's registers: the shared ones when the names provider is them, else new ones built from the names provider.</summary>
    static WorldRegisters RegistersIn(IScriptNames names) =>
        names is WorldRegisters shared ? shared : new WorldRegisters(names ?? throw new ArgumentNullException(nameof(names)));

    public ObjectStore Objects { get; }
    public ActorTable Actors { get; }
    public WorldRegisters Registers { get; }
    public TriggerTable Triggers { get; }
    /// <summary>
    /// Null until assigned; BlocksLine throws while it is null.
    /// </summary>
    public RegionGrid Map { get; set; }
    public OrderSlotResolver Resolver { get; }
    /// <summary>
    /// Orders belongs to the resolver, so a resolver passed to the constructor brings its own order
    /// table.
    /// </summary>
    public OrderTable Orders => Resolver.Orders;
    public ActorEffects Effects
    {
        get => _effects;
        init
        {
            // Effects still on UnportedEffectServices are switched to this world's EffectServices,
            // and reading that property here builds it.
            _effects = value;
            // Effects built without ported services draw on this world's.
            if (value != null && value.Services is UnportedEffectServices) value.Services = EffectServices;
        }
    }
    /// <summary>The service behind the clone requests.</summary>
    public ActorCloning Cloning { get; set; }
    /// <summary>The scripted encounter selection.</summary>
    public MonsterEncounters Encounters { get; set; }

    public bool GameOver { get; private set; }

    // The least tile distance from the source to the actors matched by the
    // selector, keeping the nearest in the second target register.
    public int GetRange(int source, int selector)
    {
        // The source is cut to 16 bits. An invalid source (9999 and above, or negative) skips
        // every match, as the source itself is skipped, and the result then stays OutOfRange.
        source = (short)source;
        int minimum = OutOfRange; int match = 0;
        do
        {
            int actor = Objects.Next(ref match, selector);
            if (actor == NoHandle || (ushort)source >= NoHandle || source == actor) continue;
            // Pixel positions become tiles by >> 4. SecondTarget changes only for a strictly
            // nearer actor, so in a tie the first one found is kept.
            var sourceCell = Actors.CachedPosition(source); int x1 = sourceCell.X >> 4, y1 = sourceCell.Y >> 4;
            var actorCell = Actors.CachedPosition(actor); int x2 = actorCell.X >> 4, y2 = actorCell.Y >> 4;
            int distance = Distance(x1, y1, x2, y2, DistanceCells);
            if (distance < minimum) { minimum = distance; Registers.SecondTarget = (short)actor; }
        }
        while (match < HandleCapacity);
        return minimum;
    }

    /// <summary>Approximate tile distance between two tiles, 999 when they lie too far apart.</summary>
    public static int Distance(int x1, int y1, int x2, int y2, DistanceWork work = null)
    {
        // An axis over 255 tiles, or a squared sum over 65535, gives 999 before any estimate.
        // Example: 200 by 200 squares to 80000, so the result is 999.
        const int Range = 255, Clamped = 999;
        short dx = unchecked((short)(x2 - x1));
        int absolute = Math.Abs((int)dx);
        // The work object receives the source, absolute delta and sign for x before the x check,
        // and those for y only once x has passed.
        if (work != null) { work.SourceX = (short)x1; work.AbsDx = (ushort)absolute; work.SignX = dx < 0 ? (short)-1 : (short)1; }
        if (absolute > Range) return Clamped;
        short dy = unchecked((short)(y2 - y1));
        int step = Math.Abs((int)dy);
        if (work != null) { work.SourceY = (short)y1; work.AbsDy = (ushort)step; work.SignY = dy < 0 ? (short)-1 : (short)1; }
        if (step > Range) return Clamped;
        int hypotenuse = step * step + absolute * absolute;
        if (hypotenuse > ushort.MaxValue) return Clamped;
        // The first guess is the major axis plus a share of the minor: a quarter when 1.5 times
        // the minor exceeds the major, an eighth when three times the minor does, and nothing
        // otherwise.
        int major = absolute >= step ? absolute : step;
        int minor = major == absolute ? step : absolute;
        int scale = minor + (minor >> 1);
        int estimate = major + (scale > major ? minor >> 2 : ((scale << 1) & ushort.MaxValue) > major ? minor >> 3 : 0);
        // Counting up from the guess, the loop returns the first e for which e squared plus e
        // reaches the squared sum; adding e and then e + 1 turns e squared into (e + 1) squared.
        // Example: 3 by 4 gives a sum of 25 and a guess of 4; 16 + 4 = 20 falls short, e becomes
        // 5, and 25 + 5 = 30 returns 5.
        int result = (estimate & Range) * (estimate & Range);
        while (true)
        {
            result = (result + estimate) & ushort.MaxValue;
            if (result >= hypotenuse) return estimate;
            estimate++; result = (result + estimate) & ushort.MaxValue;
        }
    }

    public int Request(int kind, int target, int first, int second)
    {
        // Codes handled here return their own value. Monster without Encounters and Story without
        // a Story service break out to the wrapped services, and any unlisted code returns 0
        // without reaching them.
        switch ((RequestCode)(ushort)kind)
        {
            case RequestCode.RestRevive:
                Rest.Run(1, (short)first);
                return 0;
            case RequestCode.Rest:
                Rest.Run(0, (short)first);
                return 0;
            case RequestCode.Monster:
                if (Encounters != null) return Encounters.Select((short)first, (short)second);
                break;
            case RequestCode.SetBlocked:
                // The tile x and y are cut to unsigned 16 bits and set or clear a single flag bit
                // in the live Map.
                RegionGrid.SetFlag(Map, (ushort)first, (ushort)second, BlockedFlag);
                return 0;
            case RequestCode.ClearBlocked:
                RegionGrid.ClearFlag(Map, (ushort)first, (ushort)second, BlockedFlag);
                return 0;
            case RequestCode.SetBlocksSight:
                RegionGrid.SetFlag(Map, (ushort)first, (ushort)second, SightFlag);
                return 0;
            case RequestCode.ClearBlocksSight:
                RegionGrid.ClearFlag(Map, (ushort)first, (ushort)second, SightFlag);
                return 0;
            case RequestCode.PlayEffect:
                Scenes.Request((short)first);
                return 0;
            case RequestCode.SkillCheck:
                // Skill checks and traps act on the target as the actor and return the service's
                // result to the script.
                return Traps.Skills.Check((short)target, (short)first, (short)second);
            case RequestCode.Trap:
                return Traps.Spring((short)target, first, second);
            case RequestCode.PortalState:
                SetPortalStates(target, (byte)first);
                return 0;
            case RequestCode.Toggle:
                ToggleActors(target);
                return 0;
            case RequestCode.Replace:
                ReplaceActors(target, first, second);
                return 0;
            case RequestCode.InputMode:
                Engine.Input.Set(InputMode);
                return 0;
            case RequestCode.Music:
                Engine.Music.Request((byte)first);
                return 0;
            case RequestCode.View:
                ShowView(target, first, second);
                return 0;
            case RequestCode.GameOver:
                GameOver = true;
                return 0;
            case RequestCode.SetAllegiance:
                SetAllegiance(target, (byte)first);
                return 0;
            case RequestCode.Story:
                if (Story != null) { Story.Begin(); return 0; }
                break;
            case RequestCode.Count:
                return CountByAllegiance((short)first);
            default:
                return 0;
        }
        return _services.Request(kind, target, first, second);
    }

    /// <summary>The combatants past the party whose allegiance shares a bit with the mask, or all of them for no mask.</summary>
    private int CountByAllegiance(short mask)
    {
        int count = 0;
        // Counting starts at FirstCountedHandle, so handles 0–4 never count. Example: mask 4
        // counts a combatant with allegiance 6 but not one with 2.
        for (int handle = FirstCountedHandle; handle < HandleCapacity; handle++)
        {
            if (Objects.Entry(handle).Kind == ObjectKind.Combatant && (mask == 0 || (Allegiance(handle) & mask) != 0)) count++;
        }
        return count;
    }

    private void SetAllegiance(int selector, byte allegiance)
    {
        // Throws when no Effects were given, since ChangeAllegiance reads each actor's conditions
        // block.
        var effects = Effects ?? throw new ScriptUnsupportedException("The actors' effects are not held by this world.");
        selector = (short)selector;
        // A positive short selector is one handle. Otherwise the walk ends at the first step that
        // matches nothing or matches a party combatant, so later matches keep their allegiance.
        if (selector > 0)
        {
            ChangeAllegiance(effects, selector, allegiance);
            return;
        }
        int cursor = 0;
        while (cursor < HandleCapacity)
        {
            int actor = Objects.Next(ref cursor, selector);
            if (actor == NoHandle || actor < PartyMembers && Objects.Entry(actor).Kind == ObjectKind.Combatant) return;
            ChangeAllegiance(effects, actor, allegiance);
        }
    }

    private void ChangeAllegiance(ActorEffects effects, int handle, byte allegiance)
    {
        var (kind, index) = Objects.Entry(handle);
        // Non-combatants, party handles below PartyMembers, and actors whose conditions carry the
        // mask bit keep their allegiance.
        if (kind != ObjectKind.Combatant || handle < PartyMembers
            || (effects.Conditions((short)handle)[ConditionsAllegianceByte] & ConditionsAllegianceMask) != 0) return;
        // The byte is written straight into the combatant pool at the record's AllegianceField
        // offset, the same spot Allegiance reads.
        Objects.Pool(kind)[index * Objects.Layout.Stride(kind) + Objects.Layout.Offset(kind, AllegianceField)] = allegiance;
    }

    private byte Allegiance(int handle)
    {
        var (kind, index) = Objects.Entry(handle);
        return Objects.Pool(kind)[index * Objects.Layout.Stride(kind) + Objects.Layout.Offset(kind, AllegianceField)];
    }

    /// <summary>Sets the event tile to the tile of each actor matched by the selector.</summary>
    public void BindEventTile(int selector)
    {
        int cursor = 0;
        do
        {
            // Every match overwrites the event tile, so the last match decides; pixels become
            // tiles by >> 4, and EventZ is reset to 0.
            int actor = Objects.Next(ref cursor, selector);
            if (actor == NoHandle) continue;
            var cell = Actors.CachedPosition(actor);
            Registers.EventX = (short)(cell.X >> 4);
            Registers.EventY = (short)(cell.Y >> 4);
            Registers.EventZ = 0;
        }
        while (cursor < HandleCapacity);
    }

    public int NextPartyMember(int previous) => Objects.Party.Next(Objects, previous);

    public void RegisterTrigger(TriggerList list, TriggerRegistration trigger)
    {
        // The two tile lists, the two box lists and the use-with list each have their own
        // insertion form; every other list uses the plain Insert.
        switch (list)
        {
            case TriggerList.MoveTile:
            case TriggerList.DoorTile:
                Triggers.InsertTile(list, trigger);
                return;
            case TriggerList.MoveBox:
            case TriggerList.DoorBox:
                Triggers.InsertBox(list, trigger);
                return;
            case TriggerList.UseWith:
                Triggers.InsertTwoKey(list, trigger);
                return;
            default:
                Triggers.Insert(list, trigger);
                return;
        }
    }

    public void ClearVisibility(int selector)
    {
        int cursor = 0;
        do
        {
            int actor = Objects.Next(ref cursor, selector);
            if (actor == NoHandle) continue;
            int slot = Resolver.Resolve(actor);
            // Only actors that resolve to a slot below OrderSlotCount get visibility mode 0.
            if (slot < OrderSlotCount) Orders.SetVisibilityMode(slot, 0);
        }
        while (cursor < HandleCapacity);
    }

    public void WriteOrderScript(OrderScriptPacket packet, OrderScriptMode mode, int extra, byte flags)
    {
        int cursor = 0;
        do
        {
            int actor = Objects.Next(ref cursor, packet.Selector);
            if (actor == NoHandle) continue;
            int slot = Resolver.Resolve(actor);
            if (slot >= OrderSlotCount) continue;
            // EventActor is set only for a non-negative selector and ends up holding the last
            // matched slot.
            if (packet.Selector >= 0) Registers.EventActor = (short)slot;
            Orders.WriteScript(slot, mode, packet.Entry, packet.Chunk, (short)extra, flags);
            Orders.Prepend(slot);
        }
        while (cursor < HandleCapacity);
    }

    /// <summary>
    /// An installed Cloning service is used ahead of the wrapped services.
    /// </summary>
    public int Clone(int template, int count, int tileX, int tileY, int placementClass, int search)
        => Cloning != null
            ? Cloning.Many(template, count, tileX, tileY, placementClass, search)
            : _services.Clone(template, count, tileX, tileY, placementClass, search);

    public void PassTime(int amount) => Time.PassHours(amount);

    public void Sound(int sound)
    {
        // An installed observer sees the id as text before the services receive it.
        Exercise.Observer?.Invoke("sound", sound.ToString());
        _services.Sound(sound);
    }

    public void Music(int music)
    {
        Exercise.Observer?.Invoke("music", music.ToString());
        // The wrapped services get the music only when Engine.Music.Play returns true.
        if (Engine.Music.Play(music)) _services.Music(music);
    }

    public void Fight()
    {
        // The fight is prepared at the event tile held in the registers at this moment, before the
        // services are told.
        Combat.Prepare(Registers.EventX, Registers.EventY);
        _services.Fight();
    }

    public bool WorldEnabled { get; set; }
    /// <summary>
    /// SceneMode values handled here: 0 after teardown, 2 while suspended, 1 once resumed;
    /// ResumeScene also accepts 3, which skips the rebuild.
    /// </summary>
    public short SceneMode { get; set; }
    public System.Action PaletteReload { get; set; }
    public bool TextWait { get; set; }
    public bool StringReady { get; set; }

    /// <summary>Takes the running scene down for a dialog.</summary>
    public void SuspendScene()
    {
        // A torn-down or already suspended scene is left as it is, so a second suspend does not
        // save the input mode again.
        if (SceneMode is 0 or 2) return;
        Engine.View.Redraw();
        Engine.Animations.Release(Resolver.Visible);
        WorldEnabled = false;
        Engine.Input.SaveMode(0);
        SceneMode = 2;
    }

    /// <summary>Brings a suspended scene back.</summary>
    public void ResumeScene()
    {
        // Only mode 2 gets the scroll step, the palette reload and the animation rebuild. Modes 2
        // and 3 both redraw, resume input, re-enable the world and end at mode 1.
        if (SceneMode == 2)
        {
            Engine.View.ScrollStep = 8;
            PaletteReload?.Invoke();
            Engine.Animations.Rebuild();
        }
        if (SceneMode is 2 or 3)
        {
            Engine.View.Redraw();
            var input = Engine.Input;
            input.Resume();
            // With an item prompt pending and the input's update mode at 5, the targeting cursor
            // is marked not legal.
            if (ItemUse.Prompt != 0 && input.UpdateMode == 5) Targeting.State.CursorLegal = false;
            WorldEnabled = true;
            SceneMode = 1;
        }
    }

    public void Notice(string text)
    {
        // Inside an already suspended scene the suspension is left to whoever made it; otherwise
        // the scene is suspended only for this message and resumed after it.
        bool suspend = SceneMode != 2;
        if (suspend) SuspendScene();
        CombatHost.Message(text);
        if (suspend) ResumeScene();
    }

    public void OpenDialog(DialogKind kind)
    {
        ActorUse.DialogShown = true;
        // A string dialog clears StringReady until CloseDialog sets it again; TextWait stays true
        // until a close.
        if (kind == DialogKind.String) StringReady = false;
        SuspendScene();
        TextWait = true;
    }

    public void CloseDialog(DialogKind kind)
    {
        TextWait = false;
        // Only String and Close resume the scene; any other kind just clears TextWait and leaves
        // the scene suspended.
        switch (kind)
        {
            case DialogKind.String:
                StringReady = true;
                ResumeScene();
                return;
            case DialogKind.Close:
                ResumeScene();
                return;
        }
    }

    public void TraceOpcode(byte opcode)
    {
        // Opcode 49 while text waits closes the dialog. GuestJoined is rewritten on every traced
        // opcode and is true only right after opcode 51.
        if (opcode == 49 && TextWait) EndDialogs();
        Objects.Party.GuestJoined = opcode == 51;
    }

    public void EndDialogs() => CloseDialog(DialogKind.Close);

    /// <summary>Gives a party member experience, shared among its classes; out of combat the level-up follows.</summary>
    public void AwardExperience(int actor, int amount)
    {
        // Only handles 0–3 count; negative handles become large as a ushort and are ignored.
        if ((ushort)actor >= PartyMembers) return;
        var records = Resolve((ushort)actor);
        if (records == null) return;
        var (combatant, character) = records.Value;
        var layout = Objects.Layout;
        byte[] combatants = Objects.Pool(ObjectKind.Combatant), characters = Objects.Pool(ObjectKind.Character);
        int combatantAt = combatant * layout.Stride(ObjectKind.Combatant);
        int characterAt = character * layout.Stride(ObjectKind.Character);
        // A member whose status byte exceeds MaxStatus, or whose allegiance lacks bit 0, gets
        // nothing.
        if ((sbyte)combatants[combatantAt + layout.Offset(ObjectKind.Combatant, StatusField)] > MaxStatus
            || (combatants[combatantAt + layout.Offset(ObjectKind.Combatant, AllegianceField)] & 1) == 0) return;
        var experience = characters.AsSpan(characterAt + layout.Offset(ObjectKind.Character, ExperienceField));
        var next = characters.AsSpan(characterAt + layout.Offset(ObjectKind.Character, NextExperienceField));
        // The amount is cut to 16 bits and split by class count with integer division. Example:
        // 1000 for a two-class character adds 500, and 1001 also adds 500.
        int total = BinaryPrimitives.ReadInt32LittleEndian(experience) + (short)amount / ClassCount(character);
        total = Math.Min(total, ExperienceCeiling);
        // Both values are little-endian 32-bit integers; the next-experience value is raised to
        // the new total when it is below it, then the total is stored.
        if (BinaryPrimitives.ReadInt32LittleEndian(next) < total) BinaryPrimitives.WriteInt32LittleEndian(next, total);
        BinaryPrimitives.WriteInt32LittleEndian(experience, total);
        // In combat the level-up waits. Out of combat, open dialogs close first, and the level-up
        // runs only when creation tables are loaded.
        if (!Registers.InCombat)
        {
            EndDialogs();
            if (CreationData != null) LevelUp.Advance(false);
        }
    }

    private (int Combatant, int Character)? Resolve(int handle)
    {
        // Both pools must be loaded and the handle must map to a character record; the combatant
        // index comes from the handle's own entry.
        if (Objects.Pool(ObjectKind.Combatant) == null || Objects.Pool(ObjectKind.Character) == null) return null;
        int? character = ActorFootprint.Character(Objects, handle);
        if (character == null) return null;
        return (Objects.Entry(handle).Index, character.Value);
    }

    private int ClassCount(int index)
    {
        int stride = Objects.Layout.Stride(ObjectKind.Character);
        // The class count is taken from the character's whole record slice.
        return DarkSun.Core.Characters.CharacterRules.ClassCount(Objects.Pool(ObjectKind.Character).AsSpan(index * stride, stride));
    }

    /// <summary>Line of sight from a source to the actors matched within radius (tiles): 1 with the last one seen in the second target register, else 0.</summary>
    public int LineOfSight(int source, int selector, int radius)
    {
        // Same walk as GetRange but without a nearest rule: found stays 1 once any match is
        // unobstructed and within radius, and SecondTarget keeps the last such match.
        source = (short)source;
        int found = 0; int cursor = 0;
        do
        {
            int actor = Objects.Next(ref cursor, selector);
            if (actor == NoHandle || (ushort)source >= NoHandle || source == actor) continue;
            var sourceCell = Actors.CachedPosition(source);
            var actorCell = Actors.CachedPosition(actor);
            int x1 = sourceCell.X >> 4, y1 = sourceCell.Y >> 4, x2 = actorCell.X >> 4, y2 = actorCell.Y >> 4;
            // A pair more than 255 tiles apart on an axis measures 999, so it passes only with a
            // radius of 999 or more.
            if (!Obstructed(x1, y1, x2, y2) && Distance(x1, y1, x2, y2) <= radius) { found = 1; Registers.SecondTarget = (short)actor; }
        }
        while (cursor < HandleCapacity);
        return found;
    }

    /// <summary>Whether a tile blocking sight lies on the line between two tiles.</summary>
    public bool Obstructed(int fromX, int fromY, int toX, int toY)
        => LineWalk.Run(fromX, fromY, 0, toX, toY, 0, BlocksLine) != 0;

    /// <summary>The cells read past the map's own rows.</summary>
    public MapNeighbourhood MapNeighbourhood { get; set; }

    bool BlocksLine(int x, int y)
    {
        // Without a live map, line of sight throws.
        var map = Map ?? throw new DarkSun.Core.Scripting.ScriptUnsupportedException("The line of sight needs the region's live map.");
        // The offset is computed in 16 bits, so negative coordinates wrap to large values and go
        // to the neighbourhood read. Example: x 5, y 2 gives 261, inside the grid.
        ushort offset = (ushort)(y * MapWidth + x);
        if (offset < MapCells) return (map.Bytes[offset] & SightFlag) != 0;
        // Points past the grid need MapNeighbourhood; without it the call throws.
        var neighbourhood = MapNeighbourhood ?? throw new DarkSun.Core.Scripting.ScriptUnsupportedException(
            $"The line of sight reads the map point {x},{y} outside the grid, memory past the map's allocation that this world does not hold.");
        return (neighbourhood.Read(x, y) & SightFlag) != 0;
    }
}
