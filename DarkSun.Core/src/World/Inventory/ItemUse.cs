namespace DarkSun.Core.World.Inventory;

using DarkSun.Core.Objects;
using DarkSun.Core.Text;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Powers;

/// <summary>
/// Using an item from its detail card. A scripted item runs its script, a
/// learnable item teaches its spell or psionic power, and any other identified
/// item casts its power, spending a charge and an action point. Used spells are
/// recorded in short-term memory.
/// </summary>
public sealed class ItemUse
{
    /// <summary>
    /// The emptied inventory cell.
    /// </summary>
    public const int NoIndex = 9999;

    /// <summary>
    /// No memorisation record applies.
    /// </summary>
    public const byte NoMode = 255;

    const int ItemMode = 3;
    const int SpellMode = 0;
    const int SecondKindMode = 1;

    /// <summary>
    /// The six short-term-memory cells in which used powers are recorded.
    /// </summary>
    const int HistorySlots = 6;
    /// <summary>
    /// Each actor's block in the flat image is 30 bytes wide, for both the history cells and the
    /// memorised counters.
    /// </summary>
    const int MemoryStride = 30;
    const int HistoryBase = 19197;
    const int SpellCounters = 19208;
    const int SecondKindCounters = 19217;
    const int FirstPsionicPrompt = 21000;
    const int FirstPlainPrompt = 2862;
    const int NoPrompt = 11103;
    const int FirstPsionicIndex = 138;
    const int PowerCount = 172;
    const int ScriptItemPower = 190;

    /// <summary>
    /// A sparse image in which any address never written reads as zero, so a fresh instance has
    /// empty history and zero counters.
    /// </summary>
    readonly Dictionary<int, byte> _memory = new();

    /// <summary>
    /// The Use button of the detail card.
    /// </summary>
    public const int UseControl = 15305;

    /// <summary>
    /// The toggle button of the detail card.
    /// </summary>
    public const int ToggleControl = 15304;

    /// <summary>
    /// The item art of the detail card.
    /// </summary>
    public const int ArtControl = 15200;

    const int FirstScriptItem = 30029;
    const int LastScriptItem = 30999;
    const int FirstFoodItem = 31017;
    const int LastFoodItem = 31040;
    const int FirstLearnItem = 1400;
    const int LastLearnItem = 1499;
    const int FirstPsionicPower = 138;
    const int FirstHiddenPower = 172;
    const int FirstRecalculation = 196;
    const int PspRestore = 248;
    const int CastLevel = 6;
    const int SlotClass = 9;
    const int TemporaryItemHandle = 522;

    InventoryState State => this.World.Inventory.State;

    /// <summary>
    /// Starts with the null host until the presentation plugs in its own.
    /// </summary>
    public ItemUse(DarkSun.Core.World.GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        Presentation = NullItemUseHost.Instance;
        Screens = NullItemUseHost.Instance;
        Services = NullItemUseHost.Instance;
    }

    /// <summary>
    /// The loaded world.
    /// </summary>
    public DarkSun.Core.World.GameWorld World { get; }

    /// <summary>
    /// The screens, speech and item scripts.
    /// </summary>
    public IItemUsePresentation Presentation { get; set; }

    /// <summary>
    /// Inventory and statistics screens.
    /// </summary>
    public IItemUseScreens Screens { get; set; }

    /// <summary>
    /// Script and memorisation services.
    /// </summary>
    public IItemUseServices Services { get; set; }
    public short ActiveIndex { get => State.ActiveIndex; set => State.ActiveIndex = value; }
    public byte ActiveMode { get => State.ActiveMode; set => State.ActiveMode = value; }
    public byte ActiveActor { get => State.ActiveActor; set => State.ActiveActor = value; }
    public ushort Prompt { get => State.ActivePrompt; set => State.ActivePrompt = value; }
    public short PendingDescriptor { get => State.PendingDescriptor; set => State.PendingDescriptor = value; }
    public short PortraitPending { get => State.PortraitTarget; set => State.PortraitTarget = value; }
    public short CursorLine { get; set; } = -1;

    /// <summary>
    /// The memorisation slot of one power, supplied by the caller.
    /// </summary>
    public Func<int, int>? MemorySlot { get; set; }

    /// <summary>
    /// The slot code of each power, read from the executable.
    /// </summary>
    /// <param name="exe">The executable bytes.</param>
    /// <returns>The slot code byte.</returns>
    public static Func<int, int> SlotsFromExecutable(byte[] exe) => power => exe[282924 + 7 * power];

    /// <summary>
    /// The byte at an address of the original flat data image.
    /// </summary>
    /// <param name="address">The address.</param>
    /// <returns>The byte, zero where nothing was written.</returns>
    public byte MemoryByte(int address) => _memory.TryGetValue(address, out byte value) ? value : (byte)0;

    /// <summary>
    /// Writes a byte of the flat data image.
    /// </summary>
    /// <param name="address">The address.</param>
    /// <param name="value">The value.</param>
    public void SetMemoryByte(int address, byte value) => _memory[address] = value;

    /// <summary>
    /// The actor is read as a signed byte, so 255 becomes -1. For actor 2 and cell 3 the address is
    /// 19197 + 60 + 6 = 19263.
    /// </summary>
    int HistoryAddress(int cell) => HistoryBase + (sbyte)ActiveActor * MemoryStride + 2 * cell;
    /// <summary>
    /// The low byte comes first. Unwritten cells read as 0, which is why history stores power + 1.
    /// </summary>
    int HistoryWord(int cell) => MemoryByte(HistoryAddress(cell)) | MemoryByte(HistoryAddress(cell) + 1) << 8;

    void SetHistoryWord(int cell, int value)
    {
        SetMemoryByte(HistoryAddress(cell), (byte)value);
        SetMemoryByte(HistoryAddress(cell) + 1, (byte)(value >> 8));
    }

    /// <summary>
    /// Aims the selection at a source.
    /// </summary>
    /// <param name="actor">The selected actor.</param>
    /// <param name="mode">The memorisation record, 3 for an item.</param>
    /// <param name="index">The power number or the held-item descriptor.</param>
    public void SetContext(byte actor, byte mode, int index)
    {
        ActiveActor = actor;
        ActiveMode = mode;
        ActiveIndex = (short)index;
        // NoMode clears the prompt and leaves the index as given.
        if (mode == NoMode)
        {
            Prompt = 0;
        }
        else if (mode != ItemMode)
        {
            // Power 10 gives prompt 21010, power 150 gives 2862 + 150 = 3012, and 172 or above
            // gives 11103.
            Prompt = ActiveIndex < FirstPsionicIndex ? (ushort)(ActiveIndex + FirstPsionicPrompt) : ActiveIndex >= PowerCount ? (ushort)NoPrompt : (ushort)(ActiveIndex + FirstPlainPrompt);
        }
        else
        {
            // The item's counter is stored one above its power. A counter of zero wraps to 65535
            // and so takes NoPrompt.
            ushort item = (ushort)(ItemCounterByte(ActiveIndex) - 1);
            Prompt = item < FirstPsionicIndex ? (ushort)(item + FirstPsionicPrompt) : item < PowerCount ? (ushort)(item + FirstPlainPrompt) : (ushort)NoPrompt;
        }
    }

    /// <summary>
    /// The counter byte of a ground item: the value at +2, or at +14 when byte 15
    /// of its template carries flag 2.
    /// </summary>
    internal byte ItemCounterByte(int item)
    {
        Span<byte> record = World.CombatRecords.Item(item);
        // Items whose template carries flag 2 keep their counter at byte 14, and all others at
        // byte 2.
        return TemplateHasFlag2(record) ? record[14] : record[2];
    }

    bool TemplateHasFlag2(ReadOnlySpan<byte> item)
    {
        ushort template = (ushort)CombatRecords.Word(item, 10);
        // A template number of 9999 or more means the item has no template, so the flag reads as
        // clear.
        return template < NoIndex && (World.CombatRecords.Template(template)[15] & 2) != 0;
    }

    /// <summary>
    /// Records short-term memory and, when the use commits, removes one charge and
    /// returns the action point.
    /// </summary>
    /// <param name="commit">0 for a cancelled use.</param>
    public void Finalize(int commit)
    {
        // With no record, only power 190 used outside mode 0 spends an action and resets. Any
        // other case returns, leaves the context in place and ignores the commit.
        if (ActiveMode == NoMode)
        {
            if (World.Registers.Mode != 0 && ActiveIndex == ScriptItemPower)
            {
                SpendAction();
                Reset();
            }
            return;
        }

        // Items are never put in history. Spells are recorded even when the use is cancelled.
        if (ActiveMode != ItemMode)
        {
            RecordHistory();
        }

        if (commit != 0)
        {
            Consume();
            if (World.Registers.Mode != 0)
            {
                SpendAction();
            }
        }

        // Every path that reaches here clears the context, whether or not the use committed.
        Reset();
    }

    void RecordHistory()
    {
        // Power + 1 is stored so that power 0 is not mistaken for an empty cell.
        int spell = ActiveIndex + 1;
        for (int cell = 0; cell < HistorySlots; cell++)
        {
            // A power already in history keeps its cell and is not moved to the front.
            if (HistoryWord(cell) == (ushort)spell)
            {
                return;
            }
        }

        // Shifts the cells down from the newest end, which drops cell 5, the oldest, before the
        // new power goes into cell 0.
        for (int cell = HistorySlots - 1; cell > 0; cell--)
        {
            SetHistoryWord(cell, HistoryWord(cell - 1));
        }

        SetHistoryWord(0, spell);
    }

    void Consume()
    {
        if (ActiveMode == ItemMode)
        {
            // The charge reset runs before the counter is decremented.
            World.Rules.ResetCharge(ActiveIndex);
            Span<byte> item = World.CombatRecords.Item(ActiveIndex);
            // Flag-2 items are never decremented or removed. For other items the short-circuit
            // decrements byte 14, and the item is removed only when the count reaches exactly
            // zero. A count already at zero wraps to 255 and the item stays.
            if (!TemplateHasFlag2(item) && --item[14] == 0)
            {
                RemoveOwned((sbyte)ActiveActor, ActiveIndex);
            }
        }
        else if (ActiveMode is SpellMode or SecondKindMode && MemorySlot?.Invoke(ActiveIndex) is { } slot)
        {
            SpendMemorised(ActiveMode == SpellMode ? 1 : 2, (sbyte)ActiveActor, slot);
        }
    }

    void SpendMemorised(int kind, int actor, int slot)
    {
        DarkSun.Core.World.Resting.RestCache cache = World.Rest.Cache;
        // Party members 0 to 4 with slots 1 to 9 use the rest cache. Any other combination falls
        // through to the flat image.
        if (actor is >= 0 and < 5 && slot is >= 1 and <= 9)
        {
            byte count = cache.Counter(kind, actor, slot);
            // A counter never drops below zero.
            if (count != 0)
            {
                cache.SetCounter(kind, actor, slot, (byte)(count - 1));
            }

            return;
        }

        // For kind 1, actor 5 and slot 3 the address is 19208 + 150 + 3 = 19361.
        int address = (kind == 1 ? SpellCounters : SecondKindCounters) + actor * MemoryStride + slot;
        if (MemoryByte(address) != 0)
        {
            SetMemoryByte(address, (byte)(MemoryByte(address) - 1));
        }
    }

    /// <summary>
    /// The action is taken from the combat input's active actor, not from ActiveActor.
    /// </summary>
    void SpendAction() => World.CombatState.GrantActions(World.CombatInput.ActiveActor, 0);
    void Reset()
    {
        ActiveIndex = NoIndex;
        ActiveActor = 15;
        ActiveMode = NoMode;
        CursorLine = -1;
        World.Engine.Input.Set(1);
        Prompt = 0;
    }

    /// <summary>
    /// Removes an item from an owner's contents.
    /// </summary>
    /// <param name="owner">The holder.</param>
    /// <param name="item">The item's external number.</param>
    public void RemoveOwned(int owner, int item)
    {
        ContentList contents = World.Contents.Gather(owner);
        for (int index = 0; index < contents.Count; index++)
        {
            // Only the first matching item is released. If no item matches, nothing changes.
            if (contents[index].Kind == ObjectKind.Item && contents[index].Index == item)
            {
                // Release takes the item's position in the gathered list, not its item number.
                World.Contents.Graphs.Release(contents.Graph, index);
                return;
            }
        }
    }
    public short DetailsItem { get => State.DetailsItem; set => State.DetailsItem = value; }
    public short DetailsToggle { get => State.DetailsToggle; set => State.DetailsToggle = value; }
    public short DetailsUse { get => State.DetailsUse; set => State.DetailsUse = value; }
    public (int X, int Y) DetailsPosition { get; private set; }
    public bool DetailsOpen { get; private set; }

    /// <summary>
    /// Whether the detail card or an item description is still open.
    /// </summary>
    public bool DetailsWindowHeld => DetailsOpen || Presentation.DescriptionOpen;
    public bool UseEnabled { get; private set; }
    public bool ToggleEnabled { get; private set; }

    /// <summary>
    /// Opens the detail card for a ground item.
    /// </summary>
    /// <param name="item">The item's external number.</param>
    /// <param name="x">The card's screen position.</param>
    /// <param name="y">The card's screen position.</param>
    /// <param name="useFlag">Whether the item may be used from the card.</param>
    public void OpenDetails(int item, int x, int y, int useFlag)
    {
        DetailsToggle = 1;
        // Items can be used from the card only in scene mode 2.
        if (World.SceneMode != 2)
        {
            useFlag = 0;
        }

        // DetailsUse must be stored before EnableUse runs, because EnableUse returns false
        // whenever it is zero.
        DetailsUse = (short)useFlag;
        DetailsPosition = (x, y);
        DetailsItem = (short)item;
        Presentation.OpenDetailsWindow(item, x, y);
        DetailsOpen = true;

        Span<byte> record = World.CombatRecords.Item(item);
        ushort template = (ushort)CombatRecords.Word(record, 10);
        SetUse(EnableUse(item));
        // The toggle is disabled when there is no template, or when template byte 9 and item byte
        // 15 are both zero.
        if (template >= NoIndex || World.CombatRecords.Template(template)[9] == 0 && (sbyte)record[15] == 0)
        {
            ToggleEnabled = false;
            Presentation.SetDetailsButton(ToggleControl, false);
        }

        Presentation.SetPrompt(6001, 1);
    }
    void SetUse(bool enabled)
    {
        UseEnabled = enabled;
        Presentation.SetDetailsButton(UseControl, enabled);
    }

    /// <summary>
    /// Closes the detail card and redraws an open container.
    /// </summary>
    public void CloseDetails()
    {
        // Only one window is closed: the card takes precedence over a description.
        if (DetailsOpen)
        {
            Presentation.CloseDetailsWindow();
        }
        else if (Presentation.DescriptionOpen)
        {
            Presentation.CloseDescription();
        }

        DetailsOpen = false;
        // After a close, DetailsItem is -1, so any caller that needs the item must read it first.
        DetailsItem = -1;
        if (World.Containers.IsOpen)
        {
            Presentation.RedrawContainer();
        }
    }

    /// <summary>
    /// Whether an item may be used.
    /// </summary>
    /// <param name="item">The item's external number.</param>
    /// <returns>True when the Use button is enabled.</returns>
    public bool EnableUse(int item)
    {
        if (DetailsUse == 0)
        {
            return false;
        }

        Span<byte> record = World.CombatRecords.Item(item);
        int external = ExternalId(record);
        // Script and food items are usable even when they carry no power.
        if (external is >= FirstScriptItem and <= LastScriptItem or >= FirstFoodItem and <= LastFoodItem)
        {
            return true;
        }

        // Byte 15 holds the power + 1, so zero means the item has no power.
        if (record[15] == 0)
        {
            return false;
        }

        byte power = (byte)(record[15] - 1);
        // Powers from 196 upward are never usable from the card.
        if (power >= FirstRecalculation)
        {
            return false;
        }

        ushort template = (ushort)CombatRecords.Word(record, 10);
        if (template >= NoIndex)
        {
            return true;
        }

        byte allowed = World.CombatRecords.Template(template)[9];
        if (allowed == 0)
        {
            return true;
        }

        ReadOnlySpan<byte> descriptor = PowerRecord(power);
        // Powers whose low two bits are 1 are never usable from a templated item.
        int type = descriptor[0] & 3;
        if (type == 1)
        {
            return false;
        }

        // A set high bit at byte 20 of the item row that has the template's number blocks type 0
        // powers.
        if ((sbyte)ItemByteOfTemplateIndex(template, 20) < 0 && type == 0)
        {
            return false;
        }

        // Template byte 9 values of 5, 11 and 12 block use. Every other nonzero value allows it.
        return allowed is not (5 or 11 or 12);
    }

    byte ItemByteOfTemplateIndex(int row, int offset)
    {
        // The template number is used as a row of the item pool. A missing pool or an address past
        // its end yields zero, which blocks nothing.
        byte[] pool = World.Objects.Pool(ObjectKind.Item);
        int address = row * World.Objects.Layout.Stride(ObjectKind.Item) + offset;
        return pool is not null && address < pool.Length
            ? pool[address]
            : (byte)0;
    }

    /// <summary>
    /// This throws when no power table is loaded, so every caller needs one.
    /// </summary>
    ReadOnlySpan<byte> PowerRecord(int descriptor) => (World.PowerTable ?? throw new InvalidOperationException("The power table is not loaded.")).Record(descriptor);
    static int ExternalId(ReadOnlySpan<byte> item)
    {
        int value = CombatRecords.Word(item, 0);
        // A negative stored word is read by magnitude, so -30050 and 30050 name the same item.
        return value >= 0 ? value : (short)-value;
    }

    // Counters below the psionic range use the 21000 prompts, the rest below the
    // power count the 2862 prompts, and all later ones 11103.
    static int PromptOf(ushort counterLess)
    {
        if (counterLess >= FirstPsionicIndex)
        {
            return counterLess >= PowerCount ? NoPrompt : counterLess + FirstPlainPrompt;
        }

        return counterLess + FirstPsionicPrompt;
    }

    /// <summary>
    /// The callbacks of the ordinary detail card.
    /// </summary>
    /// <param name="message">The original message words.</param>
    public int DetailsCallback(ReadOnlySpan<short> message)
    {
        // The message must hold at least three words: kind, control and action.
        short kind = message[0], item = message[1], action = message[2];
        switch (kind)
        {
            case 1:
                CloseDetails();
                return -1;

            case 5:
                if (item != ArtControl)
                {
                    break;
                }

                // On the art control, action 32 closes the card and action 128 describes the item.
                // Other actions do nothing.
                if (action == 32)
                {
                    CloseDetails();
                }
                else if (action == 128)
                {
                    Describe();
                }
                break;

            case 2:
                if (item == ToggleControl)
                {
                    Toggle();
                }
                else if (item == UseControl)
                {
                    // The modifier is taken from word 9 when the message is long enough, and is 0
                    // otherwise.
                    Use(message.Length > 9 ? message[9] : 0);
                }

                break;
        }

        return 0;
    }

    void Describe()
    {
        // The item is read before CloseDetails sets DetailsItem to -1.
        short item = DetailsItem;
        Span<byte> record = World.CombatRecords.Item(item);
        int external = ExternalId(record);
        CloseDetails();
        // CloseDetails leaves DetailsToggle alone, so a toggled-off card shows no description.
        if (DetailsToggle == 0)
        {
            return;
        }

        if (record[15] != 0 || external is >= FirstScriptItem and <= LastScriptItem)
        {
            Presentation.DescribeItem(ItemCounterByte(item));
        }
    }

    void Toggle()
    {
        // The Use button is recomputed only when the toggle turns off.
        DetailsToggle = (short)(DetailsToggle == 0 ? 1 : 0);
        if (DetailsToggle == 0)
        {
            SetUse(EnableUse(DetailsItem));
        }

        Presentation.RedrawDetails(DetailsToggle == 0);
    }

    /// <summary>
    /// Handles the detail card's Use button.
    /// </summary>
    /// <param name="modifier">0 to use, 8 to describe.</param>
    public void Use(int modifier)
    {
        short item = DetailsItem;
        Span<byte> record = World.CombatRecords.Item(item);
        int external = ExternalId(record);
        short actor = World.Inventory.State.SelectedActor;

        // The comparison is unsigned, so a negative modifier also describes the item.
        if ((ushort)modifier >= 8)
        {
            CloseDetails();
            // Unlike ItemCounterByte, this reads the whole word at byte 2.
            short counter = TemplateHasFlag2(record) ? record[14] : CombatRecords.Word(record, 2);
            Presentation.DescribeItem(counter);
            return;
        }

        // The card is closed before any use, so DetailsItem must already be captured.
        CloseDetails();
        // A script-range item whose scratch object lacks flag 0x10 falls through to the power use
        // below.
        if (external is >= FirstScriptItem and <= LastScriptItem && RunScriptItem(item, actor))
        {
            return;
        }

        if ((sbyte)record[15] == 0)
        {
            Presentation.Message(NothingHappens);
            return;
        }

        // Byte 15 is stored one above the power number.
        byte descriptor = (byte)(record[15] - 1);
        if (external is >= FirstLearnItem and <= LastLearnItem)
        {
            Learn(item, actor, descriptor);
        }
        else
        {
            UseDescriptor(item, actor, descriptor, external, record);
        }
    }

    static string NothingHappens => OriginalText.Get(OriginalMessage.NothingHappens);

    bool RunScriptItem(int item, int selected)
    {
        // The scratch handle has to point at the item before its flags are read.
        World.Objects.SetEntry(ScratchHandle, ObjectKind.Item, item);
        if ((Services.ObjectFlags(ScratchHandle) & 0x10) == 0)
        {
            return false;
        }

        // Both screens close and the scene resumes before the script runs.
        Screens.CloseInventory();
        Screens.CloseStatistics();
        World.ResumeScene();
        World.Flow.End.SelectMember(selected, true);
        if (!Services.RunItemScript(ScratchHandle, World.CombatInput.ActiveActor))
        {
            Presentation.Message(NothingHappens);
        }

        // A failed script still counts as handled, so no power use follows.
        return true;
    }

    /// <summary>
    /// The scratch object cell used for a selected item.
    /// </summary>
    public int ScratchHandle { get; set; }
    void Learn(int item, int selected, byte descriptor)
    {
        // Powers below 138 are spells, from 138 to 171 they are psionic, and from 172 upward they
        // cannot be learned.
        if (descriptor < FirstPsionicIndex)
        {
            if (!Services.CanLearnSpell(selected, descriptor))
            {
                Presentation.Message(OriginalText.Get(OriginalMessage.SpellAlreadyKnown));
                // The item is kept when the spell is already known.
                return;
            }

            Services.LearnSpell(selected, descriptor);
            RemoveOwned(selected, item);
            Screens.RefreshInventory(selected);
            Presentation.Message(OriginalText.Get(OriginalMessage.SpellLearned));
            return;
        }

        if (descriptor >= PowerCount)
        {
            Presentation.Message(OriginalText.Get(OriginalMessage.CannotLearnFromItem));
            return;
        }

        // Descriptor 150 gives psionic power 12.
        int power = descriptor - FirstPsionicIndex;
        string text;
        if (Services.KnowsPsionic(selected, power))
        {
            int level = Services.EnhancePsionic(selected, power);
            text = $"{Services.PowerName(power)} ENHANCED TO {level}";
        }
        else
        {
            Services.LearnPsionic(selected, power);
            text = Services.PowerName(power) + " LEARNED";
        }

        // The item is spent whether the power was learned or enhanced.
        RemoveOwned(selected, item);
        Screens.RefreshInventory(selected);
        Presentation.Message(text);
    }

    void UseDescriptor(
        int item,
        int selected,
        byte descriptor,
        int external,
        ReadOnlySpan<byte> record)
    {
        // The prompt comes from the counter minus one and is set before any branch.
        int prompt = PromptOf((ushort)((TemplateHasFlag2(record) ? record[14] : CombatRecords.Word(record, 2)) - 1));
        Presentation.SetPrompt(prompt, 1);
        // The short-circuit skips reading the power record for descriptors of 196 and above.
        // Target kinds 0 and 7 and all food items take effect at once on the user.
        if (descriptor >= FirstRecalculation || PowerRecord(descriptor)[12] is 0 or 7
            || external is >= FirstFoodItem and <= LastFoodItem)
        {
            PortraitPending = 0;
            // Descriptors from 248 upward copy a value instead of casting a power.
            if (descriptor >= PspRestore)
            {
                // Word 12 of the character record replaces word 2 of the
                // combat record.
                short value = CombatRecords.Word(World.CombatRecords.Character(selected), 12);
                CombatRecords.SetWord(World.CombatRecords.Combatant(selected), 2, value);
            }
            else
            {
                // The power is cast with the user as both caster and target, at level 6.
                World.Powers.Cast(new(selected, selected, descriptor, CastLevel, 0, 0, 0, 0, new RepeatCounter(), 1, 0));
            }
            // The context must be set before Finalize, which consumes this item and then resets
            // the context.
            SetContext((byte)selected, ItemMode, item);
            Finalize(1);
            Screens.RefreshInventory(selected);
            Presentation.SetPrompt(6001, 1);
            return;
        }

        byte targetKind = PowerRecord(descriptor)[12];
        // Target kinds 3 and 5 wait for a portrait to be picked. The context and descriptor stay
        // pending until a later Finalize.
        if (targetKind is 3 or 5)
        {
            World.Flow.End.SelectMember(selected, false);
            SetContext((byte)selected, ItemMode, item);
            PendingDescriptor = descriptor;
            PortraitPending = 1;
            return;
        }

        // Any other target kind leaves the screens and starts scene targeting, with the context
        // set first so that targeting can finalize it.
        World.Engine.Input.ControlMode = 5;
        PortraitPending = 0;
        Screens.CloseStatistics();
        Screens.CloseInventory();
        SetContext((byte)selected, ItemMode, item);
        World.ResumeScene();
        World.Flow.End.SelectMember(selected, true);
        World.Targeting.Begin(selected, prompt, descriptor, 1, CastLevel);
    }
}

/// <summary>
/// The observable services of item use.
/// </summary>
public interface IItemUsePresentation
{
    /// <summary>
    /// Opens the ordinary item window.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="x">The horizontal position.</param>
    /// <param name="y">The vertical position.</param>
    void OpenDetailsWindow(int item, int x, int y) { }
    /// <summary>
    /// Closes the ordinary item window.
    /// </summary>
    void CloseDetailsWindow() { }
    /// <summary>
    /// Enables or disables a detail-window button.
    /// </summary>
    /// <param name="control">The control.</param>
    /// <param name="enabled">Whether it is enabled.</param>
    void SetDetailsButton(int control, bool enabled) { }
    /// <summary>
    /// Redraws the ordinary item window.
    /// </summary>
    /// <param name="alternateDisplay">Whether the toggle is off.</param>
    void RedrawDetails(bool alternateDisplay) { }

    /// <summary>
    /// Shows an item's description window.
    /// </summary>
    /// <param name="counter">The item counter.</param>
    void DescribeItem(int counter) { }

    /// <summary>
    /// Whether the description window is open.
    /// </summary>
    bool DescriptionOpen => false;

    /// <summary>
    /// Closes an open item description.
    /// </summary>
    void CloseDescription() { }

    /// <summary>
    /// Changes a combat prompt.
    /// </summary>
    /// <param name="id">The original string id.</param>
    /// <param name="flag">The original suppression flag.</param>
    void SetPrompt(int id, int flag) { }

    /// <summary>
    /// Shows a message.
    /// </summary>
    /// <param name="text">The message.</param>
    void Message(string text) { }

    /// <summary>
    /// Opens and redraws a container display.
    /// </summary>
    /// <param name="owner">The container object's external number.</param>
    void OpenContainerWindow(int owner) { }

    /// <summary>
    /// Closes the container window.
    /// </summary>
    void CloseContainerWindow() { }

    /// <summary>
    /// Redraws an already open container display.
    /// </summary>
    void RedrawContainer() { }
}

/// <summary>
/// The inventory and statistics screens a use closes.
/// </summary>
public interface IItemUseScreens
{
    /// <summary>
    /// Closes the statistics sheet.
    /// </summary>
    void CloseStatistics() { }

    /// <summary>
    /// Closes the inventory window.
    /// </summary>
    void CloseInventory() { }

    /// <summary>
    /// Repaints a member's inventory window.
    /// </summary>
    /// <param name="actor">The member.</param>
    void RefreshInventory(int actor) { }
}

/// <summary>
/// Data scripts and the memorisation records.
/// </summary>
public interface IItemUseServices
{
    /// <summary>
    /// The capability flags of an object handle.
    /// </summary>
    /// <param name="handle">The object handle.</param>
    /// <returns>The object's flag word.</returns>
    int ObjectFlags(int handle) => throw new NotImplementedException("scontainer: sub_1427A (object capability flags)");

    /// <summary>
    /// Runs the item's Use-with script when its target allows one.
    /// </summary>
    /// <param name="actor">The selected actor.</param>
    /// <param name="heldOwner">The holder whose hand item is being used.</param>
    /// <param name="target">The target object's slot.</param>
    /// <returns>True when a script ran.</returns>
    bool UseWith(int actor, int heldOwner, int target) => throw new NotImplementedException("scontainer: sub_13D0F (use-with scripts)");

    /// <summary>
    /// Puts down an item held by a hand.
    /// </summary>
    /// <param name="actor">The directed actor.</param>
    /// <param name="heldOwner">The hand owner.</param>
    void PutDownHeld(int actor, int heldOwner) => throw new NotImplementedException("scontainer: sub_13C77 (held item put down)");

    /// <summary>
    /// Runs an item-scratch script.
    /// </summary>
    /// <param name="handle">The scratch handle.</param>
    /// <param name="actor">The player context.</param>
    /// <returns>True when a script owns the use.</returns>
    bool RunItemScript(int handle, int actor) => throw new NotImplementedException("scontainer: 039D:0319 (item scripts)");

    /// <summary>
    /// Whether a member may learn a spell.
    /// </summary>
    /// <param name="actor">The member.</param>
    /// <param name="spell">The power record.</param>
    bool CanLearnSpell(int actor, int spell) => throw new NotImplementedException("scontainer: sub_6800C (learn a spell)");

    /// <summary>
    /// Learns a spell.
    /// </summary>
    /// <param name="actor">The member.</param>
    /// <param name="spell">The power record.</param>
    void LearnSpell(int actor, int spell) => throw new NotImplementedException("scontainer: 41E8:0043 (learn a spell)");

    /// <summary>
    /// Whether a member knows a psionic power number.
    /// </summary>
    /// <param name="actor">The member.</param>
    /// <param name="power">The power number.</param>
    bool KnowsPsionic(int actor, int power) => throw new NotImplementedException("scontainer: 41DD:0039 (psionic powers)");

    /// <summary>
    /// Enhances a known psionic power.
    /// </summary>
    /// <param name="actor">The member.</param>
    /// <param name="power">The power number.</param>
    /// <returns>The new level.</returns>
    int EnhancePsionic(int actor, int power) => throw new NotImplementedException("scontainer: 41DD:005C / 0093 (psionic powers)");

    /// <summary>
    /// Learns a psionic power.
    /// </summary>
    /// <param name="actor">The member.</param>
    /// <param name="power">The power number.</param>
    void LearnPsionic(int actor, int power) => throw new NotImplementedException("scontainer: sub_67145 (psionic powers)");

    /// <summary>
    /// The name of a psionic power.
    /// </summary>
    /// <param name="power">The power number.</param>
    string PowerName(int power) => $"power {power}";
}

/// <summary>
/// A null host: headless, observable calls ignored,
/// critical references throw NotImplementedException.
/// </summary>
public sealed class NullItemUseHost : IItemUsePresentation, IItemUseScreens, IItemUseServices
{
    /// <summary>
    /// Gets the reusable null host.
    /// </summary>
    public static NullItemUseHost Instance { get; } = new();
}
