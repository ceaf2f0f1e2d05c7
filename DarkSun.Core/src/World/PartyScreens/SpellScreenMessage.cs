using System;
using DarkSun.Core.Frontend;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The spell-screen message callback. ALGORITHM: FUN_1863_2508 @ 1863:2508
/// </summary>
public sealed class SpellScreenMessage
{
    // The portrait rows, the power-mode button, the two spell-name buttons, and the
    // picture across the top.
    #region Controls
    public const int FirstPortrait = 11300;             // first portrait row.
    public const int PowersButton = 11305;
    public const int KindButton = 11319;                // first name
    public const int LevelButton = 11320;               // second name.
    public const int PlayfieldControl = 10308;          // the 320x136 picture across the top
    #endregion

    #region Keys and clicks
    public const int KeyU = 117;                        // 'u'
    public const int KeyC = 99;                         // 'c'
    public const int PlainClickBelow = 8;               // Below this, the modifier word is a plain click.
    #endregion

    /// <summary>
    /// Together with the unsigned compare in Control, this covers ids 11300 through 11320. Ids
    /// below 11300 wrap to large values and go to Strip with everything else.
    /// </summary>
    private const int LastHandled = 20;                 // the last control offset past FirstPortrait this callback handles.

    private const int Shown = 0;
    private const int Hidden = 1;
    /// <summary>
    /// The modifier word this compares to 8.
    /// </summary>
    private const int ModifierWord = 9;
    /// <summary>
    /// The group byte's empty value.
    /// </summary>
    private const byte NoGroup = 255;

    // Words and texts of the interface data.
    private const int KindNames = 4672;
    private const int GroupNames = 12538;
    private const int ToggleHint = 12623;
    private const int LevelHint = 12648;
    private const int DisciplineHint = 12667;
    private const int EmptyText = 12562;
    private const int CombatNotice = 12693;

    // The pending descriptor against 138 and 172: the spell icons, the psionic ones, and
    // anything else takes 6009.
    private const int SpellIcons = 21000;   // icon base for a descriptor below SpellEnd
    /// <summary>
    /// A descriptor below 138 maps to 21000 plus itself; 10 gives 21010.
    /// </summary>
    private const int SpellEnd = 138;
    /// <summary>
    /// 2862 + 138 = 3000, so pending descriptor 138 + p gets the same icon as psionic list entry p,
    /// which is drawn from 3000.
    /// </summary>
    private const int PsionicIcons = 2862;
    private const int PsionicEnd = 172;
    private const int OtherIcon = 6009;
    /// <summary>
    /// Descriptors 172 to 195 take OtherIcon; 196 and up start no targeting at all.
    /// </summary>
    private const int CastEnd = 196;        // from here on the descriptor is not a usual power.

    private readonly GameWorld _world;
    private readonly ScreenOpenServices _services;
    private readonly Func<GuiOpenWindow>? _active;      // the window currently showing.
    private readonly IHudCallbacks _hud;               // The common message handling.
    private readonly Action<int>? _validate;           // to check the current selected PC.
    private readonly CastGroups _groups;              // Acces to cast groups.

    /// <param name="validate">Validates a member; null uses the spell screen tabs' validation.</param>
    public SpellScreenMessage(
        GameWorld world,
        ScreenOpenServices services,
        Func<GuiOpenWindow> active,
        IHudCallbacks hud,
        Action<int>? validate = null)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _active = active ?? throw new ArgumentNullException(nameof(active));
        _hud = hud ?? throw new ArgumentNullException(nameof(hud));
        // When no validator is given, each instance builds its own SpellScreenTabs.
        _validate = validate ?? new SpellScreenTabs(world).Validate;
        _groups = new CastGroups(world);
    }

    private SpellScreenState State => _world.SpellScreenState;

    // The original re-reads this between messages, as the portraits do.
    private short Selected => _world.Inventory.State.SelectedActor;

    private PartsData Data => _world.InterfaceData
        ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    private GuiOpenWindow Window => _active()
        ?? throw new InvalidOperationException("The active window is not set (DS:11A4 is null).");

    // 1863:270b
    private void Close() => _world.SpellWindow.Close();

    // ALGORITHM: FUN_1863_2508 @ 1863:2508
    public int Message(GuiMessage message)
    {
        // Read once per message and passed down, so a cast and the clearing of the target both act
        // on this value.
        var pending = _world.Inventory.State.PortraitTarget;
        switch (message.Event)
        {
            // ALGORITHM: FUN_1863_2508 block 1863:262e
            // An escape in the spell screen ends the whole portrait loop it is inside.
            case 1:
                // Escape returns -1 and is the only path that skips FlushInput.
                Close();
                _world.Screens.ModalLoopRunning = false;
                return -1;
            // ALGORITHM: FUN_14a1_497d @ 14a1:497d
            // The shared HUD loop of messages.
            case 6:
                // Or-ing 0x20 folds ASCII capitals to lower case, so 'U' (85) reads as 117 and 'C'
                // (67) as 99. Only the low byte is compared.
                int key = (message.KeyWord | 0x20) & 0xff;
                // The u and c keys are kept from the shared HUD handling while this screen is
                // open.
                if (key != KeyU && key != KeyC) _hud.Main(message, Close);
                break;
            case 2:
                Control(message, pending);
                break;
        }
        _services.Input.FlushInput();
        return 0;
    }

    // ALGORITHM: FUN_1863_2508 @ 1863:263d
    private void Control(GuiMessage message, short pending)
    {
        int control = message.ControlId;

        // PC: [FirstPortrait ..(FirstPortrait + Slots)[ is just a PC portrait
        if ((ushort)(control - FirstPortrait) <= LastHandled)
        {
            // Offsets 0 to 3 are portraits. Of the rest, only the three buttons below are handled
            // here; other ids in range go to Strip.
            if (control - FirstPortrait < SpellScreenState.Slots)
            {
                Portrait(message, pending);
                return;
            }
            switch (control)
            {
                // A click on this button is consumed without reaching Strip.
                case PowersButton:
                    return;
                case KindButton:
                    ChangeKind(message);
                    return;
                case LevelButton:
                    ChangeLevel(message);
                    return;
            }
        }
        Strip(message, pending);
    }

    // The common buttons. 1863:3665
    private void Strip(GuiMessage message, short pending)
    {
        _hud.Strip(message, Close);
        // The shared strip handling always runs first. A map cast follows only with a descriptor
        // pending and a click on the playfield.
        if (pending == 0 || message.ControlId != PlayfieldControl) return;

        // ALGORITHM: FUN_1863_2508 @ 1863:2716
        ushort descriptor = (ushort)_world.Inventory.State.PendingDescriptor;
        int icon;
        if (descriptor < SpellEnd)
            icon = descriptor + SpellIcons;
        else if (descriptor < PsionicEnd)
            icon = descriptor + PsionicIcons;
        else
            icon = OtherIcon;

        if (descriptor >= CastEnd) return;

        // The map cast is made by ItemUse.ActiveActor, while a portrait cast is made by
        // SelectedActor.
        var caster = (sbyte)_world.ItemUse.ActiveActor;
        _world.Targeting.Begin(caster, (ushort)icon, descriptor, 0,
            (byte)new PowerEffects(_world).CasterLevel(caster, descriptor));
    }

    // ALGORITHM: FUN_1863_2508 @ 1863:263d
    // A click on a portrait.
    private void Portrait(GuiMessage message, short pending)
    {
        // A modifier word of 8 or more skips the cast and treats the click as a plain portrait
        // switch, even with a descriptor pending.
        if (pending != 0 && message[ModifierWord] < PlainClickBelow)
        {// A descriptor pending and no modifier key: a plain click casts it on this portrait.
            // ALGORITHM: FUN_1863_2508 @ 1863:27a1
            CastOnMember(message.ControlId - FirstPortrait);
            return;
        }
        // 288a Not in combat.
        if (_world.Registers.Mode != 0)
        {
            // Outside mode 0 the member cannot be switched; only the notice is shown.
            _world.Notice(Data.Text(CombatNotice));
            return;
        }

        // 28ef the screen this member returns to.
        _world.Screens.RememberedScreen[Selected & 3] = RememberedScreenKind.Spells;

        // 290b the shared portrait handling.
        _hud.Portrait(message, Close);

        // The shared handling can leave no controls behind, and then nothing is redrawn.
        if (_world.ScreenWindow.Controls == null) return;
        // Selected is re-read here, so Show gets the member the shared handling picked.
        Show(Selected);
    }

    // 1863:271a
    private void CastOnMember(int member)
    {
        // ALGORITHM: FUN_1863_2508 @ 1863:271a.
        // 271a zeros the target.
        InventoryState inventory = _world.Inventory.State; // 1000:C106
        // Cleared before anything else, so a later portrait click does not cast the same
        // descriptor again.
        inventory.PortraitTarget = 0;

        const int Skull = 6001;
        const int Cursor = 1;
        _services.SelectCursor(Skull, Cursor); // 2733 FUN_24c9c_2b52

        short caster = inventory.SelectedActor;
        short descriptor = inventory.PendingDescriptor;
        // The level is taken for the selected caster before the cast runs.
        byte level = (byte)new PowerEffects(_world).CasterLevel(caster, descriptor);

        // 2768 FUN_2535_c858
        _world.Powers.Cast(new CastRequest(caster, member, descriptor, level, 0, 0, 0, 0, new RepeatCounter(), 0, 0));
        _world.ItemUse.Finalize(1);

        InputControl input = _world.Engine.Input;
        // Only a mode of 5 is put back to 1; any other mode is left as it is.
        if (input.ControlMode == 5) input.ControlMode = 1;
        if (input.UpdateMode == 5) input.UpdateMode = 1;

        // 27bc present the window as drawn.
        _services.Gui.ShowWindow(Window);
        _services.Display.Present();
        // In mode 0 the screen stays open after the cast; otherwise it closes and the scene
        // resumes.
        if (_world.Registers.Mode == 0) return;

        // 27d7 A cast in combat used the PC's turn.
        _world.CombatState.GrantActions(input.CursorSource, 0);
        Close();
        // 2810 the scene again.
        _world.ResumeScene();
        _services.Gui.RefreshDisplay(); // 281c
        _services.Display.Present();
    }

    // ALGORITHM: FUN_1863_2508 @ 1863:2848.
    // Shows the member's kind and level or discipline on the two buttons.
    private void Show(int member)
    {
        SpellScreenState state = State;
        GuiOpenWindow window = Window;

        // Validation runs before any level is read, so the checks below see the member's current
        // state.
        _validate(member);
        // BothKinds is only ever set here, never cleared.
        if (state.PriestLevel[member] != 0 && state.WizardLevel[member] != 0)
            state.BothKinds = 1;

        // 28bc the level the listing starts at is this member's for the kind it holds.
        sbyte kind = (sbyte)state.Kind[member];
        // For a psionic list, LevelOrPicks keeps whatever value it already had.
        if (kind == SpellScreenState.PriestSpells) _world.HudText.LevelOrPicks = (sbyte)state.PriestLevel[member];
        if (kind == SpellScreenState.WizardSpells) _world.HudText.LevelOrPicks = (sbyte)state.WizardLevel[member];

        if (kind != SpellScreenState.NoList)
        {
            // 28f1 The two buttons carry the kind's name and the level or the discipline.
            ScreenOpening.Label(_services, window, KindButton, KindName(state.Kind[member]));
            // State 0 enables both buttons; the empty branch sets 1 to disable them.
            ScreenOpening.State(window, KindButton, 0);
            ScreenOpening.State(window, LevelButton, 0);
            _world.HudHelp.FirstPowerHelp = Data.Text(ToggleHint);
            if (state.Kind[member] != SpellScreenState.PsionicPowers)
            {
                _world.HudText.DrawLevel();
                _world.HudHelp.SecondPowerHelp = Data.Text(LevelHint);
            }
            else
            {
                ScreenOpening.Label(_services, window, LevelButton, GroupName(state.PowerGroup[member]));
                _world.HudHelp.SecondPowerHelp = Data.Text(DisciplineHint);
            }
        }
        else
        {
            // A PC that knows none has empty buttons instead, and is disabled.
            state.Listed = 0;
            ScreenOpening.Label(_services, window, KindButton, Data.Text(EmptyText));
            ScreenOpening.Label(_services, window, LevelButton, Data.Text(EmptyText));
            ScreenOpening.State(window, KindButton, 1);
            ScreenOpening.State(window, LevelButton, 1);
            // With no list, both buttons show no help text.
            _world.HudHelp.FirstPowerHelp = null;
            _world.HudHelp.SecondPowerHelp = null;
        }

        // 2a92 the class icon comes with this member.
        _world.SpellScreenView.DrawGroupPicture();
        _services.Display.Present();
    }

    // 1863:0400
    private string KindName(byte kind) => Data.Text(Data.Word((ushort)(KindNames + (sbyte)kind * 4)));

    // 1863:150a
    private string GroupName(byte group) => Data.Text(Data.Word((ushort)(GroupNames + (sbyte)group * 4)));

    // A conditional on the character's race being nonzero. 1863:0c48.
    private bool HasCharacter(int member) =>
        CombatRecords.Word(_world.CombatRecords.Character(member), 0x10) != 0;

    // 1863:29d0
    private void ChangeKind(GuiMessage message)
    {
        short character = Selected;
        // A slot whose race word is 0 ignores both buttons.
        if (!HasCharacter(character)) return;

        SpellScreenState state = State;

        // 2b1a
        ScreenOpening.State(Window, message.ControlId, 4);
        // Presented right away so the pressed look shows before the relabelling.
        _services.Display.Present();

        int kind = (sbyte)state.Kind[character];
        // The cycle is priest, wizard, psionic, then back to priest. A kind whose level byte is
        // not above zero as a signed byte, or a discipline of 255, is passed over. NoList is left
        // unchanged.
        switch (kind)
        {
            // 2ab2: priest to wizard, else onwards.
            case SpellScreenState.PriestSpells when (sbyte)state.WizardLevel[character] > 0:
                ToWizard(character);
                break;
            // 2abe wizard, or priest with no wizard level: the psionic discipline next.
            case SpellScreenState.PriestSpells or SpellScreenState.WizardSpells: AfterWizard(character);
                break;
            // 2b02: psionic back to the priest level, else the wizard one.
            case SpellScreenState.PsionicPowers: ToPriest(character);
                break;
        }

        Retitle(character); 
        Finish(message.ControlId);
    }

    private void ToWizard(int member)
    {
        State.Kind[member] = SpellScreenState.WizardSpells;
        // LevelOrPicks follows the new kind so that DrawLevel shows that kind's level.
        _world.HudText.LevelOrPicks = (sbyte)State.WizardLevel[member];
    }

    private void AfterWizard(int member)
    {
        // A group of 0xff means no discipline, so psionic is skipped.
        if (State.PowerGroup[member] == 0xff) ToPriest(member);
        else State.Kind[member] = SpellScreenState.PsionicPowers;
    }

    private void ToPriest(int member)
    {
        // 2ac5: PriestLevel as a signed byte before the negative test.
        if ((sbyte)State.PriestLevel[member] > 0)
        {
            State.Kind[member] = SpellScreenState.PriestSpells;
            _world.HudText.LevelOrPicks = (sbyte)State.PriestLevel[member];
        }
        else if ((sbyte)State.WizardLevel[member] > 0)
            ToWizard(member);
    }

    private void Retitle(int member)
    {
        SpellScreenState state = State;
        if (state.Kind[member] != SpellScreenState.NoList)
        {
            ScreenOpening.Label(_services, Window, KindButton, KindName(state.Kind[member]));
            // Only the labels change here; the enabled state of the buttons stays as Show set it.
            if (state.Kind[member] != SpellScreenState.PsionicPowers) _world.HudText.DrawLevel();
            else ScreenOpening.Label(_services, Window, LevelButton, GroupName(state.PowerGroup[member]));
        }
    }

    private void Finish(int control)
    {
        GuiOpenWindow window = Window;
        // 1863:155f: ShowWindow, the pressed state, the cursor.
        _services.Gui.ShowWindow(window);
        // State 5 is set after ShowWindow and before Present, so the button shows as released.
        ScreenOpening.State(window, control, 5);
        _services.Display.Present();
        _services.SelectCursor(6001, 1); // 2946 FUN_24c9c_2b52  The cursor back 
    }

    // ALGORITHM: FUN_1863_2508 @ 1863:1603.
    // A plain click takes the level up, a modified one down; a psionic list goes to the next discipline.
    private void ChangeLevel(GuiMessage message)
    {
        short character = Selected;
        if (!HasCharacter(character)) return;

        SpellScreenState state = State;
        ScreenOpening.State(Window, message.ControlId, 4);
        _services.Display.Present();

        int kind = (sbyte)state.Kind[character];
        if (message[ModifierWord] < PlainClickBelow)
        {
            // A NoList member falls through both branches and only gets relabelled.
            if (kind is SpellScreenState.PriestSpells or SpellScreenState.WizardSpells) Up(character, kind);
            else if (kind == SpellScreenState.PsionicPowers) NextGroup(character);
        }
        else
        {
            if (kind is SpellScreenState.PriestSpells or SpellScreenState.WizardSpells) Down(character, kind);
            else if (kind == SpellScreenState.PsionicPowers) NextGroup(character);
        }

        // The level the buttons label each kind by is a byte.
        if (kind == SpellScreenState.PriestSpells) state.PriestLevel[character] = (byte)_world.HudText.LevelOrPicks;
        else if (kind == SpellScreenState.WizardSpells) state.WizardLevel[character] = (byte)_world.HudText.LevelOrPicks;

        // A psionic change writes back no level; NextGroup has already stored the group.
        Retitle(character);
        Finish(message.ControlId);
    }

    private byte Castable(int member, int kind, byte level) =>
        (byte)_world.SpellScreens.FirstCastableLevel(member, kind, level);

    // 0b7c
    private void Up(int member, int kind)
    {
        HudText text = _world.HudText;
        // If the search returns the current level, the climb starts again from zero. Example: with
        // levels 1 and 3 castable, 1 goes to 3; from 3 nothing is found and the 0 becomes 1.
        if (Castable(member, kind, (byte)text.LevelOrPicks) == (byte)text.LevelOrPicks) text.LevelOrPicks = 0;
        text.LevelOrPicks = (sbyte)Castable(member, kind, (byte)text.LevelOrPicks);
        if (text.LevelOrPicks == 0) text.LevelOrPicks = 1;
    }

    // 2a26
    private void Down(int member, int kind)
    {
        HudText text = _world.HudText;
        // Only ever called for priest or wizard, so anything but priest uses the wizard array.
        byte[] level = kind == SpellScreenState.PriestSpells ? State.PriestLevel : State.WizardLevel;
        // Going down steps by one with no castable check; the search below runs only when the
        // level reaches zero.
        if (--text.LevelOrPicks != 0) return;

        // Below the first level, the highest castable one.
        while (Castable(member, kind, (byte)text.LevelOrPicks) != 0)
        {
            // Each pass moves to the next castable level and stores it. It stops when none is
            // higher (0) or when the search returns the same level. Example: levels 1, 2 and 4
            // castable and no cap end at 4. With none castable, the level stays 0.
            byte first = Castable(member, kind, (byte)text.LevelOrPicks);
            level[member] = first;
            text.LevelOrPicks = (sbyte)first;
            if (Castable(member, kind, first) == (byte)text.LevelOrPicks) return;
        }
    }

    // ALGORITHM: FUN_1863_2508 @ 1863:2b8b touched by NextGroup
    private void NextGroup(int member)
    {
        SpellScreenState state = State;
        state.PowerGroup[member] = _groups.NextWithPowers((sbyte)state.PowerGroup[member]);
        // If the first search returns 255, a second search starts from 255, which is passed as -1.
        if (state.PowerGroup[member] == 0xff) state.PowerGroup[member] = _groups.NextWithPowers((sbyte)state.PowerGroup[member]);
    }
}
