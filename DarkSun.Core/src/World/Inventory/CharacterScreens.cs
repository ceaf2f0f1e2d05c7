/*
 * Holds the state and input handlers for the statistics and inventory character screens, while the
 * caller runs the modal loop and routes messages, portrait clicks, control clicks and cell clicks
 * into these methods. Opening a screen writes the selected actor into the shared InventoryState,
 * suspends the world scene and raises the modal flag. Closing records which screen each party
 * member last saw, so Remembered and Switch can reopen it, and Exit resumes the scene. Many
 * properties here are views over short fields of InventoryState, so whatever they set is what the
 * rest of the inventory code reads. Actions that may throw NotImplementedException run through
 * Operate, which turns that exception into a Notice and a NotPorted result so it does not escape
 * the loop.
 */
using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// The character screens driven by <c>ScreenListCallback</c> and
/// <c>PartyStatisticsCallback</c>: where the original built a screen on the heap and
/// entered a modal loop, the loop lives in the caller (<see cref="CharacterScreenCallback"/>)
/// and the screen is plain state plus the handlers below. (ARCHITECTURE.md §3, §5.11)
/// </summary>
public sealed class CharacterScreens : IInventoryPresentation
{
    /// <summary>
    /// StatisticsCallback compares this against the first word of the message; LeftClick and
    /// RightClick below are the action codes that Control, CellClick and StatisticsItem accept.
    /// </summary>
    public const int CloseMessage = 1;
    public const int LeftClick = 32;
    public const int RightClick = 128;
    /// <summary>
    /// Portrait controls are FirstPortrait plus the member index 0 to 3, so 11302 addresses member
    /// 2.
    /// </summary>
    public const int FirstPortrait = 11300;
    public const int StatisticsButton = 10300;
    public const int InventoryButton = 11304;
    public const int SpellsButton = 11305;
    public const int PsionicsButton = 11306;
    public const int EffectsButton = 11307;
    public const int DropButton = 13300;
    public const int SplitButton = 13302;
    public const int MoreButton = 13303;
    public const int SellButton = 13304;
    public const int ExitButton = 10308;
    /// <summary>
    /// A secondary owner value meaning no external container. Comparisons cast to ushort first, so
    /// a negative value also counts as none: -1 becomes 65535, which is not below 9999.
    /// </summary>
    private const short NoSecondary = 9999;
    private const int PortraitLevel = 6;
    private const int FirstItemControl = 11215;
    private const int ItemControls = 3;
    private const int DetailsUseFlag = 32;
    /// <summary>
    /// A modifier below 8 is a plain click. At 8 or above, a portrait click can take the held-item
    /// give path in Portrait.
    /// </summary>
    private const int PlainClickBelow = 8;
    private const int OverlayBase = 0;
    private const int NoMissileWeaponText = 13226;
    private const int NoWeaponInHandText = 13208;

    /// <summary>
    /// Registering this instance as world.Inventory.Presentation routes the inventory code's
    /// messages into Message. A later instance built on the same world takes over that slot.
    /// </summary>
    public CharacterScreens(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        Cells = new InventoryCells(world);
        world.Inventory.Presentation = this;
    }

    /// <summary>
    /// Stays -1 until a screen opens, and closing a screen does not reset it.
    /// </summary>
    public short ActiveActor { get; internal set; } = -1;

    /// <summary>The screen last shown for each party member.</summary>
    public RememberedScreenKind[] RememberedScreen { get; } = new RememberedScreenKind[4];

    public int HoverCell { get; set; } = -1;

    /// <summary>The items behind the statistics screen's item lines.</summary>
    public int[] StatisticsItems { get; } = [-1, -1, -1];

    public GameWorld World { get; }

    /// <summary>The set of cells drawn and hit-tested for the current owner.</summary>
    public InventoryCells Cells { get; }

    /// <summary>
    /// Defaults to CharacterScreen.None. Both close methods check it, so a second close is a no-op.
    /// </summary>
    public CharacterScreen Open { get; private set; }

    /// <summary>The portrait shown and handled; the selected combatant while one is up.</summary>
    public short Actor => World.Inventory.State.SelectedActor;

    /// <summary><c>CharacterAsDialog</c>: whether a character-screen modal loop is running.</summary>
    public bool ModalLoopRunning
    {
        // Stored as 0 or 1 in State.CharacterDialog, and any nonzero value reads as true.
        get => State.CharacterDialog != 0;
        set => State.CharacterDialog = (short)(value ? 1 : 0);
    }

    /// <summary><c>InCharacterDialog</c>: the modal loop behind the character screen.</summary>
    public bool Dialog
    {
        // Reads and writes the same flag as ModalLoopRunning.
        get => ModalLoopRunning;
        set => ModalLoopRunning = value;
    }

    /// <summary>
    /// Written by each close with the actor that was on screen.
    /// </summary>
    public short RememberedActor { get; set; }

    /// <summary>
    /// The original <c>PortraitClickState</c>: set while a portrait click runs.
    /// </summary>
    public bool PortraitClickRunning { get; set; }

    /// <summary><c>CharacterScreenRefreshFlag</c>: the re-entrancy guard of the portrait handler.</summary>
    public bool Refresh
    {
        // Reads and writes the same flag as PortraitClickRunning.
        get => PortraitClickRunning;
        set => PortraitClickRunning = value;
    }

    public bool PortraitTargetPending
    {
        // While set, the next plain portrait click is taken as the target of a pending cast (see
        // Portrait).
        get => State.PortraitTarget != 0;
        set => State.PortraitTarget = (short)(value ? 1 : 0);
    }

    public int PendingDescriptor
    {
        // Truncated to short on write.
        get => State.PendingDescriptor;
        set => State.PendingDescriptor = (short)value;
    }

    public bool DetailsOpen { get; set; }

    /// <summary>
    /// Set to -1 by CloseDetails, and to the item by right-clicking a cell or clicking a statistics
    /// item line.
    /// </summary>
    public int DetailsItem
    {
        get => State.DetailsItem;
        private set => State.DetailsItem = (short)value;
    }

    /// <summary>The ScreenListCallback branch done elsewhere: start generation for an empty slot.</summary>
    public Action<int, bool>? CreationRequested { get; set; }

    /// <summary>
    /// Set through the presentation interface and by a rejected placement in CellClick. Nothing in
    /// this class clears it.
    /// </summary>
    public string? Message { get; private set; }
    public string? Notice { get; private set; }

    /// <summary>
    /// Resolved through World on every access instead of being cached.
    /// </summary>
    private InventoryState State => World.Inventory.State;

    void IInventoryPresentation.Message(string text) => Message = text;
    /// <summary>
    /// The drawing callbacks do nothing; drawing is left to the host.
    /// </summary>
    void IInventoryPresentation.DrawCellFrame(int cell, int bitmap) { }
    void IInventoryPresentation.DrawCellItem(int cell) { }
    void IInventoryPresentation.DrawPortraits(int actor) { }

    // Statistics screen (StatisticsCharacters, PartyStatisticsCallback).

    public void OpenStatistics(short actor)
    {
        // Actor reads SelectedActor, so both fields name the same member once a screen is open.
        State.SelectedActor = actor;
        ActiveActor = actor;
        PortraitClickRunning = false;
        World.SuspendScene();
        ModalLoopRunning = true;
        Open = CharacterScreen.Statistics;
        DetailsOpen = false;
        // Each line whose entry stays -1 is ignored by StatisticsItem.
        Array.Fill(StatisticsItems, -1);
        for (var i = 0; i < 3; i++)
        {
            World.Contents.Gather(actor);
        }
    }

    public void CloseStatistics()
    {
        // Returns at once unless the statistics screen is the one open.
        if (Open != CharacterScreen.Statistics)
        {
            return;
        }
        // Details are closed before the remembered actor and screen are recorded.
        CloseDetails();
        RememberedActor = Actor;
        // Masking with 3 keeps the index inside the four-entry array: actor 5 would use slot 1.
        RememberedScreen[Actor & 3] = RememberedScreenKind.Statistics;
        Open = CharacterScreen.None;
    }

    /// <summary>PartyStatisticsCallback, the part done now: close on right-click.</summary>
    public int StatisticsCallback(ReadOnlySpan<ushort> message)
    {
        // Only a first word equal to CloseMessage closes the screen. An empty span or any other
        // value returns 0 and the loop continues, while -1 together with the cleared modal flag
        // ends it.
        if (message.Length > 0 && message[0] == CloseMessage)
        {
            CloseStatistics();
            ModalLoopRunning = false;
            return -1;
        }
        return 0;
    }

    // Inventory screen (PartyInventoryCallback).

    public void OpenInventory(short actor, short secondary = NoSecondary)
    {
        // ScreenListCallback: an external container ends the current dialog first.
        if ((ushort)secondary < NoSecondary)
        {
            // Any value at or above 9999 as unsigned, including -1, skips this step.
            World.EndDialogs();
        }
        State.SelectedActor = actor;
        ActiveActor = actor;
        State.SecondaryOwner = secondary;
        World.SuspendScene();
        Open = CharacterScreen.Inventory;
        ModalLoopRunning = true;
        DetailsOpen = false;
        // The screen drawing itself is host work; what it does to state is not.
        if ((ushort)secondary < NoSecondary)
        {
            if (World.Objects.Entry(secondary).Kind == ObjectKind.Combatant)
            {
                // TextWait also makes CanOpenFromWorld refuse. CloseInventory clears it.
                World.TextWait = true;
            }
            else
            {
                State.SecondaryOwner = NoSecondary;
            }
        }
        // Every character graph buffer is zeroed before SelectActor and the cell rebuild for the
        // new actor.
        foreach (var graph in State.CharacterGraphs)
        {
            Array.Clear(graph);
        }
        PortraitTargetPending = false;
        State.ActiveRecordsSet = true;
        State.CellMapPresent = true;
        // SelectActor runs before the cells are built from the same actor.
        World.Inventory.SelectActor(actor);
        RebuildCells(actor);
        if ((ushort)State.SecondaryOwner < NoSecondary)
        {
            // The external container filled on the right: its combatant, its name, its links.
            var cells = World.SecondaryCells;
            // The secondary's object entry index becomes the owning combatant, and Renumber then
            // receives both that combatant and the owner handle.
            cells.OwnerCombatant = World.Objects.Entry(State.SecondaryOwner).Index;
            cells.Renumber(cells.OwnerCombatant, State.SecondaryOwner);
            World.Inventory.DrawSecondaryItems();
        }
    }

    public void CloseInventory()
    {
        if (Open != CharacterScreen.Inventory)
        {
            return;
        }
        // Clears the TextWait raised when the screen opened onto a combatant's container.
        World.TextWait = false;
        RememberedActor = Actor;
        RememberedScreen[Actor & 3] = RememberedScreenKind.Inventory;
        CloseDetails();
        PortraitTargetPending = false;
        State.CellMapPresent = false;
        Open = CharacterScreen.None;
    }

    /// <summary>Either screen's closer.</summary>
    public void Close()
    {
        // With no screen open, neither closer runs.
        switch (Open)
        {
            case CharacterScreen.Statistics:
                CloseStatistics();
                return;
            case CharacterScreen.Inventory:
                CloseInventory();
                return;
        }
    }

    /// <summary><c>QuitStatisticsAndInventory</c>.</summary>
    public void Exit()
    {
        // Whether an item is on the mouse is captured before closing, and only in that case is the
        // input state set afterwards.
        var mouse = State.HeldNode != -1;
        Close();
        if (mouse)
        {
            World.Engine.Input.Set(3);
        }
        // Runs even when no screen was open, since Close does nothing in that case.
        World.ResumeScene();
    }

    /// <summary>
    /// <c>DetermineSecondaryCharacter</c>: the screen last shown for the member, statistics
    /// unless it was the inventory.
    /// </summary>
    public CharacterScreen Remembered(short actor) =>
        RememberedScreen[actor & 3] == RememberedScreenKind.Inventory
            ? CharacterScreen.Inventory
            : CharacterScreen.Statistics;

    /// <summary><c>TestForDialogStoppers</c> and <c>StopStatisticsAndInventory</c>, for one member.</summary>
    public bool OpenFromWorld(short actor, CharacterScreen screen)
    {
        // The gate requires every one of these: no screen open, SceneMode equal to 1, no TextWait,
        // an actor from 0 to 3, and an actor entry that is a combatant.
        if (!CanOpenFromWorld(actor))
        {
            return false;
        }
        Show(screen, actor);
        return true;
    }

    /// <summary>The <c>TestForDialogStoppers</c> gate, without closing anything.</summary>
    public bool CanOpenFromWorld(short actor) =>
        Open == CharacterScreen.None && World.SceneMode == 1 && !World.TextWait
        && actor is >= 0 and <= 3 && World.Objects.Entry(actor).Kind == ObjectKind.Combatant;

    /// <summary>
    /// Any value other than Inventory, including None, opens the statistics screen.
    /// </summary>
    public void Show(CharacterScreen screen, short actor)
    {
        if (screen == CharacterScreen.Inventory)
        {
            OpenInventory(actor);
            return;
        }
        OpenStatistics(actor);
    }

    /// <summary><c>SwapBetweenStatisticsAndInventory</c>.</summary>
    public bool Switch(CharacterScreen target)
    {
        // Returns false when nothing is open or the target is None. The same screen returns true
        // without reopening. Otherwise the current screen closes, recording it as remembered, and
        // the target opens for the same actor.
        if (Open == CharacterScreen.None || target == CharacterScreen.None)
        {
            return false;
        }
        if (target == Open)
        {
            return true;
        }
        // Captured before Close, which does not change SelectedActor.
        var actor = Actor;
        Close();
        Show(target, actor);
        return true;
    }

    public ScreenResult SelectMember(int member)
    {
        // An empty slot never reaches the switch below.
        if (World.Objects.Entry(member).Kind != ObjectKind.Combatant)
        {
            // An empty slot opens generation on the statistics screen; inventory ignores it.
            if (Open == CharacterScreen.Statistics && CreationRequested is { } create)
            {
                create(member, false);
                return ScreenResult.Handled;
            }
            return ScreenResult.Ignored;
        }
        switch (Open)
        {
            // A click on the member already shown on the statistics screen falls to default and is
            // ignored.
            case CharacterScreen.Statistics when member != Actor:
                CloseStatistics();
                OpenStatistics((short)member);
                return ScreenResult.Handled;
            case CharacterScreen.Inventory:
                // Passes a modifier of 0, which counts as a plain click.
                return Portrait(member, 0);
            default:
                return ScreenResult.Ignored;
        }
    }

    public ScreenResult NavigationButton(int control) => control switch
    {
        StatisticsButton => Switch(CharacterScreen.Statistics) ? ScreenResult.Handled : ScreenResult.Ignored,
        InventoryButton => Switch(CharacterScreen.Inventory) ? ScreenResult.Handled : ScreenResult.Ignored,
        SpellsButton or PsionicsButton or EffectsButton => ScreenResult.NotPorted,
        _ => ScreenResult.Ignored,
    };

    /// <summary>ScreenListCallback / InventoryCallbackRoutine for the screen's own controls.</summary>
    public ScreenResult Control(int control, int action, int modifier)
    {
        // Only the inventory screen handles its controls here, and only for left or right clicks.
        if (Open != CharacterScreen.Inventory || action is not (LeftClick or RightClick))
        {
            return ScreenResult.Ignored;
        }
        // Portraits are 11300..11303, navigation 11304..11307.
        if (control is >= FirstPortrait and < 11300 + 4)
        {
            // For example, control 11302 becomes a portrait click on member 2.
            return Portrait(control - FirstPortrait, modifier);
        }
        if (control == ExitButton)
        {
            Exit();
            return ScreenResult.Closed;
        }
        return control switch
        {
            StatisticsButton or InventoryButton or SpellsButton or PsionicsButton or EffectsButton
                => NavigationButton(control),
            DropButton or SplitButton or MoreButton or SellButton
                => CloseDetailsFirst(() => Button(control)),
            _ => ScreenResult.Ignored,
        };
    }

    /// <summary>
    /// Details close before any of the four item buttons, including those that return NotPorted.
    /// </summary>
    private ScreenResult CloseDetailsFirst(Func<ScreenResult> then)
    {
        CloseDetails();
        return then();
    }

    /// <summary>
    /// Split is the only item button with a handler; the others return NotPorted.
    /// </summary>
    private ScreenResult Button(int control) =>
        control == SplitButton ? Split() : ScreenResult.NotPorted;

    /// <summary><c>HandlePortraitClickState</c>, and the target resolution above it.</summary>
    public ScreenResult Portrait(int member, int modifier)
    {
        // A target mouse event during spell casting or potion drinking.
        if (PortraitTargetPending && modifier < PlainClickBelow)
        {
            // The flag is cleared first, so one click consumes the pending target. The selected
            // actor casts PendingDescriptor at the clicked member with level 6.
            PortraitTargetPending = false;
            var caster = Actor;
            var request = new DarkSun.Core.World.Combat.CastRequest(caster, member,
                PendingDescriptor, PortraitLevel, 0, 0, 0, 0, null, 1, 0);
            World.Powers.Cast(request);
            World.ItemUse.Finalize(1);
            return ScreenResult.Handled;
        }
        // A plain click on the member already shown does nothing, but a modifier of 8 or more
        // falls through.
        if (member == Actor && modifier < PlainClickBelow)
        {
            return ScreenResult.Ignored;
        }
        // The give path needs all four conditions: an item on the mouse, a different member, a
        // nonzero word at offset 16 of that member's combat record, and a modifier of 8 or more.
        // It returns Handled whether or not the backpack had room.
        if (World.ItemTrade.HasHeldItem && member != Actor
            && DarkSun.Core.World.Combat.CombatRecords.Word(World.CombatRecords.Character(member), 16) != 0
            && modifier >= PlainClickBelow)
        {
            // An item held on the mouse goes into the clicked member's backpack
            // (PartyInventoryCallback, CursorHooked branch).
            if (World.Inventory.FreeStoragePosition(member) == -1)
            {
                World.Notice(DarkSun.Core.Text.OriginalText.Get(DarkSun.Core.Text.OriginalMessage.BackpackFull));
            }
            else
            {
                World.ItemTrade.GiveHeldToMember(member);
            }
            return ScreenResult.Handled;
        }
        if (World.Objects.Entry(member).Kind != ObjectKind.Combatant)
        {
            return ScreenResult.Ignored;
        }
        // HandlePortraitClickState: close details, remember inventory for that member, highlight
        // the portrait, then pick up the actor and redraw its cells.
        CloseDetails();
        // The clicked member's remembered screen becomes the inventory, even though Actor may
        // differ.
        RememberedScreen[member & 3] = RememberedScreenKind.Inventory;
        // The portrait is highlighted only when no external container is shown and the HUD has a
        // window.
        if (World.Inventory.State.SecondaryOwner == NoSecondary && World.HudText.Window is not null)
        {
            World.HudText.SelectPortrait(FirstPortrait + member);
        }
        // The flag stays raised only around the actor selection and cell build.
        PortraitClickRunning = true;
        var result = Operate(() => World.Inventory.SelectActor((short)member));
        // Cells are rebuilt even when Operate returned NotPorted.
        Cells.Build((short)member);
        PortraitClickRunning = false;
        return result;
    }

    public ScreenResult Split()
    {
        // Requires an item on the mouse that is stackable with a quantity above 1, so a stack of 1
        // is ignored.
        if (State.HeldNode == -1 || HeldItem() is not { } item || !IsStackable(item) || Cells.Quantity(item) <= 1)
        {
            return ScreenResult.Ignored;
        }
        return Operate(() =>
        {
            // The returned node is -1 when nothing split off. Otherwise cells are rebuilt, the
            // node offset by four is placed, and the cells are rebuilt again.
            var node = World.Inventory.Split();
            RebuildCells(Actor);
            if (node != -1)
            {
                World.Inventory.Place(node + 4);
                RebuildCells(Actor);
            }
        });
    }

    public ScreenResult CellClick(int control, int action, int modifier)
    {
        if (Open != CharacterScreen.Inventory || !InventoryCells.IsCellControl(control))
        {
            return ScreenResult.Ignored;
        }
        var cell = InventoryCells.CellOfControl(control);
        var item = Cells.ItemAt(cell);
        // A right-click on an empty cell is ignored. On an item, it records the details state
        // before OpenDetails runs with flag 32.
        if (action == RightClick)
        {
            if (item < 0)
            {
                return ScreenResult.Ignored;
            }
            DetailsOpen = true;
            DetailsItem = item;
            return Operate(() => World.ItemUse.OpenDetails(item, 0, 0, DetailsUseFlag));
        }
        if (action != LeftClick)
        {
            return ScreenResult.Ignored;
        }
        // Empty-handed, a left-click on an item picks it up, and one on an empty cell does
        // nothing.
        if (State.HeldNode == -1)
        {
            if (item < 0)
            {
                return ScreenResult.Ignored;
            }
            return Operate(() =>
            {
                World.Inventory.Pickup(cell);
                RebuildCells(Actor);
            });
        }
        // -1 stands in if the held graph yields no item.
        var held = HeldItem() ?? -1;
        return Operate(() =>
        {
            // Validate returning 0 rejects the move with a Message and changes nothing. Otherwise
            // the held item goes into an empty cell or swaps with the occupant.
            if (World.Inventory.Validate(held, cell, 1) == 0)
            {
                Message = "That item cannot go there.";
                return;
            }
            if (item < 0)
            {
                World.Inventory.Place(cell);
            }
            else
            {
                World.Inventory.Exchange(cell);
            }
            RebuildCells(Actor);
        });
    }

    public ScreenResult StatisticsItem(int control, int action)
    {
        var index = control - FirstItemControl;
        if (Open != CharacterScreen.Statistics || index is < 0 or >= ItemControls)
        {
            return ScreenResult.Ignored;
        }
        // Hover actions 2 and 4 set the presentation message: 2 shows the line's text, 4 sends an
        // empty string. Both return Ignored.
        if (action is 2 or 4)
        {
            // StatisticsItemHoverCallback.
            World.Inventory.Presentation.Message(action == 2 ? StatisticsLineText(index) : string.Empty);
            return ScreenResult.Ignored;
        }
        if (action is not (LeftClick or RightClick))
        {
            return ScreenResult.Ignored;
        }
        // Details close on every click, even on a line with no item.
        CloseDetails();
        if (StatisticsItems[index] == -1)
        {
            return ScreenResult.Ignored;
        }
        DetailsOpen = true;
        DetailsItem = StatisticsItems[index];
        // Statistics lines open details with flag 1, where inventory cells use DetailsUseFlag.
        return Operate(() => World.ItemUse.OpenDetails(StatisticsItems[index], 0, 0, 1));
    }

    private string StatisticsLineText(int line)
    {
        var text = World.StatisticsHover.Texts[line];
        return text != -1
            ? GameText.CString(new DarkSun.Core.World.Combat.CombatRecords(World.Objects).Name(text))
            : (World.InterfaceData ?? throw new InvalidOperationException($"The interface data is not loaded ({nameof(GameWorld.LoadExecutableTables)}).")).Text(
                line == 0 ? NoMissileWeaponText : NoWeaponInHandText);
    }

    /// <summary><c>HeldItemOwnerIndex</c>, as the item index.</summary>
    public int? HeldItem() =>
        State.HeldNode == -1
            ? null
            : System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(State.HeldGraph.AsSpan(4));

    private bool IsStackable(int item)
    {
        // The word at offset 10 of the item record selects a template. Values of 9999 or more as
        // unsigned count as not stackable; otherwise bit 2 of template byte 15 decides.
        var combat = new DarkSun.Core.World.Combat.CombatRecords(World.Objects);
        var definition = (ushort)DarkSun.Core.World.Combat.CombatRecords.Word(combat.Item(item), 10);
        return definition < 9999
            && (combat.Template(definition)[15] & 2) != 0;
    }

    private void RebuildCells(short actor) => Cells.Build(actor);

    /// <summary>
    /// Only NotImplementedException is caught; any other exception leaves the handler. An action
    /// that returns normally is reported as Handled.
    /// </summary>
    private ScreenResult Operate(Action action)
    {
        try
        {
            action();
            return ScreenResult.Handled;
        }
        catch (NotImplementedException exception)
        {
            Notice = exception.Message;
            return ScreenResult.NotPorted;
        }
    }

    /// <summary>CloseDetailsAreaIfOpen.</summary>
    public void CloseDetails()
    {
        // Does nothing when no details are open. The state is cleared before ItemUse.CloseDetails
        // runs, so it stays closed even if that call reports NotPorted.
        if (!DetailsOpen)
        {
            return;
        }
        DetailsOpen = false;
        DetailsItem = -1;
        Operate(World.ItemUse.CloseDetails);
    }
}
