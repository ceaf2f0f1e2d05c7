using DarkSun.Core.Characters;
using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.Text;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using System;
using System.Buffers.Binary;

namespace DarkSun.Core.Frontend;

/// <summary>
/// Character creation and editing: the sheet works on scratch copies of a character
/// and its combat record and writes them back into the party pool.
/// </summary>
public sealed class CharacterCreation
{
    public const short NewCharacter = -1;
    private const int CharacterSize = 71;
    private const int CombatSize = 58;
    private const int Experience = 0;
    private const int BaseHitPoints = 8;
    private const int MaximumHitPoints = 10;
    private const int BasePsionicPoints = 12;
    private const int Gender = 25, Alignment = 26, Abilities = 27;
    private const int NewAlignment = 5, BaseArmorClass = 39;
    private const byte ThriKreenMovement = 15;
    private const byte OtherRacesMovement = 12;
    private const int MaleNameCount = 33;
    private const int FemaleNameCount = 19;
    private const int FemaleNameBase = 99;
    private const int ThriKreenNameBase = 199;
    private const int AllowedAlignments = 594;
    private const int CtrlKey = 4;
    private const int DeepestRestriction = 64;
    private int _restrictionDepth;

    /// <summary>
    /// Step the alignment, wrapping around, and re-impose the class constraints
    /// unless the Control key is held.
    /// </summary>
    public void StepAlignmentBy(int step)
    {
        // Values above 9 wrap to 1 and values below 1 wrap to 8. For example, 9 + 1 gives 1 and 1
        // − 1 gives 8.
        sbyte alignment = (sbyte)(Scratch[Alignment] + step);
        if (alignment > 9) alignment = 1;
        if (alignment < 1) alignment = 8;
        Scratch[Alignment] = (byte)alignment;
        // Holding Control lets any alignment stand, whatever the classes.
        if ((ShiftState() & CtrlKey) == 0) RestrictAlignment(step);
    }

    /// <summary>
    /// Keep stepping the alignment until the table allows it for each chosen class;
    /// a depth guard stops an endless recursion.
    /// </summary>
    public void RestrictAlignment(int step)
    {
        // StepUnlessAllowed calls StepAlignmentBy, which calls back into RestrictAlignment, so
        // each forbidden alignment adds one level of recursion. Past 64 levels no alignment fits
        // the classes. The counter is zeroed before the throw so that the enclosing finally
        // blocks, which only decrement above zero, leave it at zero for the next press.
        if (++_restrictionDepth > DeepestRestriction)
        {
            _restrictionDepth = 0;
            throw new ScriptFatalException("No alignment satisfies the classes (the original recurses until the stack overflows).");
        }
        try
        {
            // Only the contiguous class selections 4, 6 and 7 are checked, one slot each. An empty
            // selection returns to NewAlignment. Kind 5 and the unlisted kinds keep the alignment
            // unchanged.
            switch (Kind)
            {
                case 0:
                    Scratch[Alignment] = NewAlignment;
                    break;
                case 4:
                    StepUnlessAllowed(0, step);
                    break;
                case 6:
                    // A step made for slot 0 has already re-checked every slot in the nested call,
                    // but slot 1 is still tested again against the alignment that results.
                    StepUnlessAllowed(0, step);
                    StepUnlessAllowed(1, step);
                    break;
                case 7:
                    StepUnlessAllowed(0, step);
                    StepUnlessAllowed(1, step);
                    StepUnlessAllowed(2, step);
                    break;
                case 5:
                    break;
            }
        }
        finally { if (_restrictionDepth > 0) _restrictionDepth--; }
    }

    private void StepUnlessAllowed(int slot, int step)
    {
        // The table row is the class number times nine plus the alignment. For example, class 3
        // with alignment 5 gives 32, so the byte at offset 626 is read. Zero means the alignment
        // is forbidden for that class.
        int table = (sbyte)Scratch[MaleNameCount + slot] * 9 + (sbyte)Scratch[Alignment];
        if (_tables.Byte(14576, AllowedAlignments + table) == 0)
            StepAlignmentBy(step);
    }

    private const int DoneControl = 2000;   // $07D0
    private const int FirstClassButton = 2002;
    /// <summary>
    /// ClassMark plus the class number gives the class button: class 1 gives 2002 (Cleric) and
    /// class 8 gives 2009 (Thief). This matches the numbers Activate passes to ToggleClass. The
    /// value is shared with PictureArrow.
    /// </summary>
    private const int ClassMark = 2001;      // $07D1
    private const int PictureArrow = 2001;
    private const int Cleric = 2002, Druid = 2003, Fighter = 2004, Gladiator = 2005, Preserver = 2006, Psionicist = 2007, Ranger = 2008, Thief = 2009,
                      RollAllButton = 2010, AlignmentArrow = 2011,
                      FirstScoreControl = 2012, LastScoreControl = 2017, HitPointsControl = 2018,
                      SecondPictureArrow = 2027, ExitControl = 2058, NameControl = 4003,
                      FirstSphere = 2038, LastSphere = 2040, SphereDim = 2041,
                      ElementOpener = 2046, FirstElement = 2042, LastElement = 2045,
                      ElementClose = 2047, LastPicture = 13, ThriKreenManPicture = 12;

    /// <summary>The keyboard shift state, consulted to restrict the alignment.</summary>
    public System.Func<int> ShiftState { get; set; } = static () => 0;

    /// <summary>
    /// The screen's control states are not read back, so Chosen and ReadMask depend on this record.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, int> _controls = new();

    /// <summary>The last state set on a control, or -1.</summary>
    public int ControlStateOf(int control) =>
        _controls.TryGetValue(control, out int state) ? state : -1;

    /// <summary>Set a control's state and pass it to the screen.</summary>
    private void SetControl(int control, int state)
    {
        _controls[control] = state;
        Screen.ControlState(control, state);
    }

    /// <summary>
    /// State 2 means chosen.
    /// </summary>
    private bool Chosen(int control) => ControlStateOf(control) == 2;

    public string GeneratedName { get; private set; } = "";

    /// <summary>The window's callback: presses respond here.</summary>
    public int Callback(System.ReadOnlySpan<ushort> message)
    {
        // Handlers read up to word 9, so a message must have all twelve words.
        if (message.Length < 12) throw new System.ArgumentException("A GUI message has twelve words.", nameof(message));
        switch (message[0])
        {
            case 1:
                _world.Screens.Dialog = false;
                return -1;
            case 6:
                // This leaves the sheet like the exit button, without accepting.
                if (message[6] == 283) Finish(Selected, false);
                return 0;
            case 2:
                Activate(message[1], message);
                // A picture arrow or class button re-checks whether the sheet may be accepted.
                ushort identification = message[1];
                // Controls 2001 to 2009 cover the picture arrow and the eight class buttons, and
                // 2027 is the second picture arrow.
                // The gate runs after Activate, so it sees the new classes.
                if (identification >= PictureArrow && identification <= Thief || identification == SecondPictureArrow) DoneGate();
                return 0;
        }
        return 0;
    }

    /// <summary>A press on one of the sheet's controls.</summary>
    private void Activate(int control, System.ReadOnlySpan<ushort> message)
    {
        switch (control)
        {
            case DoneControl:
            case ExitControl:
                // Only Done accepts, and exit discards the sheet.
                SetControl(control, 4);
                SetControl(control, 5);
                Finish(Selected, control == DoneControl);
                break;
            case PictureArrow:
            case SecondPictureArrow:
                StepPicture(message);
                break;
            case Cleric:
                ChooseElementClass(1, Cleric);
                break;
            case Druid:
                ChooseElementClass(2, Druid);
                break;
            case Ranger:
                ChooseElementClass(7, Ranger);
                break;
            case Psionicist:
                ChoosePsionicist();
                break;
            case Fighter:
                ToggleClass(3, false, true);
                break;
            case Gladiator:
                ToggleClass(4, false, true);
                break;
            case Preserver:
                ToggleClass(5, false, true);
                break;
            case Thief:
                ToggleClass(8, false, true);
                break;
            case RollAllButton:
                RollAll();
                break;
            case AlignmentArrow:
                StepAlignment(message);
                break;
            case >= FirstScoreControl and <= LastScoreControl:
                StepScore(control - FirstScoreControl, message);
                break;
            case HitPointsControl:
                StepHitPoints(message);
                break;
            case NameControl:
                // If the screen returns no name, the current name is kept.
                CommitName(Screen.ReadName() ?? Name);
                break;
        }
    }


    // ---- the sheet's action code ------------------------------------------

    /// <summary>
    /// The step of an arrow click: +1 when the message's button word is below 8,
    /// otherwise -1.
    /// </summary>
    public static int ClickDelta(System.ReadOnlySpan<ushort> message) =>
        message.Length > 9 && message[9] < 8 ? 1 : -1;

    /// <summary>One callback message for a control press, primary or secondary.</summary>
    public static ushort[] ControlMessage(int control, bool secondary = false) =>
        [2, (ushort)control, 0, 0, 0, 0, 0, 0, 0,
         (ushort)(secondary ? 16 : 1), 0, 0];

    /// <summary>
    /// Picture arrows: step through the fourteen pictures, resync race and gender,
    /// and reset the classes, spheres, experience, hit points and alignment.
    /// </summary>
    public void StepPicture(System.ReadOnlySpan<ushort> message)
    {
        // The picture word at combat offset 24 wraps between 0 and 13.
        int picture = ReadInt16(ScratchCombat, 24) + ClickDelta(message);
        if (picture < 0) picture = LastPicture;
        if (picture > LastPicture) picture = 0;
        SetWord(ScratchCombat, 24, picture);

        // The low bit is cleared, then the value is halved and 1 added. Pictures 0 and 1 give race
        // 1, picture 12 gives race 7, and picture 13 alone gives race 8.
        Scratch[24] = (byte)((picture & ~1) / 2 + 1);
        if (picture == LastPicture) Scratch[24] = 8;
        // Even pictures give gender 1 and odd pictures give gender 2.
        Scratch[Gender] = (byte)((picture & 1) + 1);
        if (picture == ThriKreenManPicture) Scratch[Gender] = 1;
        if (picture == LastPicture) Scratch[Gender] = 2;

        // Different picture: every earlier choice is void.
        Scratch[MaleNameCount] = Scratch[34] = Scratch[35] = 0;
        // The element selection is saved before its window closes, then reset below.
        if (ElementWindowOpen)
        {
            SchoolMask = (ushort)ReadMask(FirstElement, LastElement);
            ElementWindowOpen = false;
            Screen.SubWindow(CreationSubWindow.Element, false);
        }
        MakeSphereWindow();
        SphereMask = 128;
        ChooseButtons(FirstSphere, LastSphere, SphereMask);
        SchoolMask = 0;
        SetWord(Scratch, BaseHitPoints, 0);
        BinaryPrimitives.WriteInt32LittleEndian(Scratch.AsSpan(Experience), 0);
        Scratch[Alignment] = NewAlignment;
        HitPointsLow = 0;
        HitPointsHigh = 0;
        // With every class slot empty, this makes the character a fighter and rerolls everything.
        ToggleClass(3, true, true);
        if (EditSlot != -1) Screen.PicturesChanged();
        else
        {
            // The name is only regenerated while the player has not changed the generated one.
            if (Name == GeneratedName) GeneratedName = GenerateName();
            Screen.PicturesChanged();
        }
    }

    /// <summary>Alignment arrows: step, wrap and restrict.</summary>
    public void StepAlignment(System.ReadOnlySpan<ushort> message)
    {
        StepAlignmentBy(ClickDelta(message));
        Screen.SheetPart(CreationSheetPart.Alignment);
        Screen.Changed();
    }

    /// <summary>
    /// A score arrow: step the score, wrap it between the class minimum and the
    /// racial maximum, recalculate the derived lines.
    /// </summary>
    public void StepScore(int stat, System.ReadOnlySpan<ushort> message)
    {
        int delta = ClickDelta(message);
        int prime = PrimeCount;
        // The racial maximum is set even when no score changes, because the derived lines below
        // still use it.
        ScoreMaximum = (short)(_tables.SByte(14548, 333 + Scratch[24] * 6 + stat) + 20);
        if (prime != 0)
        {
            int value = (sbyte)ScratchCombat[34 + stat] + delta;
            ScoreMinimum = (short)MinimumScore(prime, stat);
            // Scores wrap: above the maximum they go to the minimum, and below the minimum they go
            // to the maximum.
            if (value > ScoreMaximum) value = ScoreMinimum;
            if (value < ScoreMinimum) value = ScoreMaximum;
            ScratchCombat[34 + stat] = (byte)value;
        }
        // Stats 0 and 1 go through the party copy so that the rules recompute the values behind
        // the damage and armour-class lines.
        if (stat is 0 or 1) PartyCopy(Selected);
        if (stat == 2)
        {
            // The range is recalculated without rolling, then the current and base hit points are
            // clamped into it.
            HitPointRange(false);
            int hitPoints = ReadInt16(Scratch, BaseHitPoints);
            if (hitPoints < HitPointsLow) hitPoints = HitPointsLow;
            if (hitPoints > HitPointsHigh) hitPoints = HitPointsHigh;
            SetWord(Scratch, BaseHitPoints, hitPoints);
            SetWord(ScratchCombat, 0, hitPoints);
        }
        Screen.SheetPart(CreationSheetPart.Abilities);
        switch (stat)
        {
            case 0:
                Screen.SheetPart(CreationSheetPart.Damage);
                break;
            case 1:
                Screen.SheetPart(CreationSheetPart.ArmourClass);
                break;
            case 2:
                Screen.SheetPart(CreationSheetPart.HitPoints);
                break;
        }
        // Any score can move the psionic points, which come from stats 2 to 4.
        SetPsionicPoints();
        SetWord(ScratchCombat, 2,
                ReadInt16(Scratch, BasePsionicPoints));
        Screen.SheetPart(CreationSheetPart.PsionicPoints);
        Screen.Changed();
    }

    /// <summary>Hit-point arrows: step within the range, wrapping.</summary>
    public void StepHitPoints(System.ReadOnlySpan<ushort> message)
    {
        int hitPoints = ReadInt16(Scratch, BaseHitPoints) + ClickDelta(message);
        if (hitPoints > HitPointsHigh) hitPoints = HitPointsLow;
        if (hitPoints < HitPointsLow) hitPoints = HitPointsHigh;
        SetWord(Scratch, BaseHitPoints, hitPoints);
        SetWord(ScratchCombat, 0, hitPoints);
        Screen.SheetPart(CreationSheetPart.HitPoints);
        Screen.Changed();
    }

    /// <summary>Roll all: five rolls with the die's frames, then one with a random frame.</summary>
    public void RollAll()
    {
        for (int i = 0; i < 5; i++)
        {
            // Five fixed die frames come from the table. The final frame is one of six random
            // entries, and a Next value below 32768 maps to 0 to 5, so 16384 gives 3.
            OpeningPicture = _tables.SByte(14576, 592 + i);
            Screen.DrawDie(OpeningPicture);
            // Each pass rerolls the scores and hit points, so only the sixth roll remains.
            Refresh(reroll: true);
            Screen.Present();
            Screen.Changed();
        }
        OpeningPicture = _tables.SByte(14576, 598 + _world.Random.Next() * 6 / 32768);
        Screen.DrawDie(OpeningPicture);
        Refresh(reroll: true);
        Screen.Present();
        Screen.Changed();
    }

    /// <summary>The name control's press: take the typed name, or the default when empty.</summary>
    public void CommitName(string text)
    {
        Name = text;
        if (Name.Length == 0)
        {
            Screen.WriteName(OriginalText.Get(OriginalMessage.DefaultName));
            Name = Screen.ReadName() ?? OriginalText.Get(OriginalMessage.DefaultName);
        }
        Screen.Changed();
    }

    /// <summary>A class with elements: its element window when chosen, else the sphere window.</summary>
    private void ChooseElementClass(int cls, int button)
    {
        // ToggleClass marks the chosen classes' buttons with state 2, so Chosen already reflects
        // the new class set.
        ToggleClass(cls, false, true);
        if (Chosen(button))
        {
            // A newly chosen element class starts with the first element.
            SchoolMask = 128;
            OpenElementWindow();
        }
        else
        {
            ShowSphereWindow();
            SchoolMask = 0;
        }
    }

    /// <summary>The psionicist button.</summary>
    private void ChoosePsionicist()
    {
        ToggleClass(6, false, true);
        if (Chosen(Psionicist))
        {
            // A psionicist takes all three spheres: 128, 64 and 32.
            SphereMask = 224;
            ShowSphereWindow();
            ForButtons(FirstSphere, LastSphere, 0);
        }
        else
        {
            SphereMask = 128;
            // Dropping the psionicist while a cleric or druid is still chosen leads to the element
            // window instead of the spheres.
            if (Chosen(Cleric) || Chosen(Druid))
            {
                OpenElementWindow();
                return;
            }
            ShowSphereWindow();
            int sphere = 128;
            for (int i = FirstSphere; i <= LastSphere; i++)
            {
                // Every sphere except the first is cleared, and the mask is read back from the
                // controls.
                if ((SphereMask & sphere) == 0)
                {
                    SetControl(i, 3);
                    SetControl(i, 1);
                    SphereMask = (ushort)ReadMask(FirstSphere, LastSphere);
                }
                sphere >>= 1;
            }
        }
    }

    // ---- windows ------------------------------------------------------------

    /// <summary>Show the sphere window and set its dim control.</summary>
    private void MakeSphereWindow()
    {
        Screen.SubWindow(CreationSubWindow.Sphere, true);
        SphereWindowOpen = true;
        SetControl(SphereDim, 1);
    }

    /// <summary>
    /// Open the element window: remember the spheres, hide the sphere window,
    /// show and reset the element window from the sheet.
    /// </summary>
    private void OpenElementWindow()
    {
        if (SphereWindowOpen)
        {
            // The sphere choice is read from the controls before they are hidden, so that
            // reopening can restore it.
            SphereMask = (ushort)ReadMask(FirstSphere, LastSphere);
            SphereWindowOpen = false;
            Screen.SubWindow(CreationSubWindow.Sphere, false);
        }
        Screen.SubWindow(CreationSubWindow.Element, true);
        ElementWindowOpen = true;
        ChooseButtons(FirstElement, LastElement, SchoolMask);
    }

    /// <summary>
    /// Open the sphere window: remember the elements, hide the element window,
    /// and reset the spheres from the sheet.
    /// </summary>
    public void ShowSphereWindow()
    {
        if (ElementWindowOpen)
        {
            SchoolMask = (ushort)ReadMask(FirstElement, LastElement);
            ElementWindowOpen = false;
            Screen.SubWindow(CreationSubWindow.Element, false);
        }
        MakeSphereWindow();
        for (int i = 0; i < 3; i++)
        {
            byte difficulty = Scratch[MaleNameCount + i];
            // Classes 1, 2 and 7 use elements, so the opener button is set to 2 and then 0.
            if (difficulty is 1 or 2 or 7)
            {
                SetControl(ElementOpener, 2);
                SetControl(ElementOpener, 0);
            }
        }
        if (Chosen(Psionicist))
        {
            // A psionicist always shows all three spheres.
            SphereMask = 224;
            ForButtons(FirstSphere, LastSphere, 0);
        }
        ChooseButtons(FirstSphere, LastSphere, SphereMask);
    }

    // ---- the callbacks ------------------------------------------------------

    /// <summary>The sphere window's callback: sphere toggles and the element opener.</summary>
    public int SphereCallback(System.ReadOnlySpan<ushort> message)
    {
        if (message[0] == 1) { _world.Screens.Dialog = false; return -1; }
        if (message[0] == 2)
        {
            switch (message[1])
            {
                case 2038: PressSphere(message[1], 128); break;
                case 2039: PressSphere(message[1], 64); break;
                case 2040: PressSphere(message[1], 32); break;
                case ElementOpener: OpenElementWindow(); break;
            }
        }
        // The gate is re-checked after every message, including the close message.
        DoneGate();
        return 0;
    }

    /// <summary>Toggle a control and send its press to the sphere or element window.</summary>
    public void Press(int control)
    {
        _controls[control] = ControlStateOf(control) == 2 ? 0 : 2;
        Screen.ControlState(control, _controls[control]);
        var message = ControlMessage(control);
        // Controls from 2042 to 2047 go to the element window, and everything else goes to the
        // sphere window.
        if (control is >= FirstElement and <= ElementClose) ElementCallback(message);
        else SphereCallback(message);
    }

    /// <summary>
    /// A sphere toggle: a psionicist may keep several spheres; others keep only
    /// the one pressed.
    /// </summary>
    private void PressSphere(int control, int mask)
    {
        SphereMask = (ushort)ReadMask(FirstSphere, LastSphere);
        if (Chosen(Psionicist))
        {
            // Clearing the last sphere resets the group. A psionicist otherwise keeps every chosen
            // sphere, while other classes keep only the one pressed.
            if (SphereMask == 0) ResetButtons(FirstSphere, LastSphere);
            else
            {
                ChooseButtons(FirstSphere, LastSphere, SphereMask);
                ForButtons(FirstSphere, LastSphere, 0);
            }
        }
        else if (SphereMask == 0) ResetButtons(FirstSphere, LastSphere);
        else ChooseButtons(FirstSphere, LastSphere, mask);
        SphereMask = (ushort)ReadMask(FirstSphere, LastSphere);
    }

    /// <summary>The element window's callback: element toggles and the close button.</summary>
    public int ElementCallback(System.ReadOnlySpan<ushort> message)
    {
        if (message[0] == 1) { _world.Screens.Dialog = false; return -1; }
        if (message[0] == 2)
        {
            ushort identification = message[1];
            if (identification >= FirstElement)
            {
                if (identification > LastElement)
                {
                    if (identification == ElementClose) ShowSphereWindow();
                }
                else PressElement(message[1], 128 >> (message[1] - FirstElement));
            }
        }
        DoneGate();
        return 0;
    }

    private void PressElement(int control, int mask)
    {
        // Choosing an element keeps it alone. Unchoosing it clears every element, so SchoolMask
        // becomes 0.
        if (Chosen(control)) ChooseButtons(FirstElement, LastElement, mask);
        else ResetButtons(FirstElement, LastElement);
        SchoolMask = (ushort)ReadMask(FirstElement, LastElement);
    }

    /// <summary>The mask of the chosen buttons, most significant bit first.</summary>
    private int ReadMask(int first, int last)
    {
        // For example, chosen controls 2038 and 2040 give 160. Groups of more than eight controls
        // would shift the bit out.
        int mask = 0, bit = 128;
        for (int control = first; control <= last; control++, bit >>= 1)
            if (ControlStateOf(control) == 2) mask |= bit;
        return mask;
    }

    private void ForButtons(int first, int last, int state)
    {
        for (int control = first; control <= last; control++) SetControl(control, state);
    }

    private void ResetButtons(int first, int last)
    {
        for (int control = first; control <= last; control++)
        {
            SetControl(control, 3);
            SetControl(control, 0);
        }
    }

    /// <summary>Set a group of buttons from a mask, most significant bit first.</summary>
    private void ChooseButtons(int first, int last, int mask)
    {
        // The last state stored is 2 for a member and 3 otherwise, so ReadMask afterwards gives
        // back the mask limited to the group.
        if (mask == 0) { ResetButtons(first, last); return; }
        int bit = 128;
        for (int control = first; control <= last; control++, bit >>= 1)
        {
            if ((mask & bit) == 0)
            {
                SetControl(control, 1);
                SetControl(control, 3);
            }
            else
            {
                SetControl(control, 0);
                SetControl(control, 2);
            }
        }
    }

    public ICreationScreen Screen { get; set; } = NullCreationScreen.Instance;
    public ICreationServices Services { get; set; } = DefaultCreationServices.Instance;
    private readonly GameWorld _world;
    private readonly CreationTables _tables;
    private ushort _gearPreserver, _gearPriest, _gearPriestSecond;

    public CharacterCreation(GameWorld world, CreationTables tables)
    {
        _world = world ?? throw new System.ArgumentNullException(nameof(world));
        _tables = tables ?? throw new System.ArgumentNullException(nameof(tables));
        Rules = new CharacterRules(world, tables);
        // The scratch arrays are exactly one record long. Span CopyTo to and from the party
        // records throws when the destination is shorter than the source.
        Scratch = _tables.Bytes(14548, 72, CharacterSize).ToArray();
        ScratchCombat = _tables.Bytes(14548, 143, CombatSize).ToArray();
    }

    /// <summary>The character rules the sheet works with.</summary>
    public CharacterRules Rules { get; }

    /// <summary>The sheet's working copies of the character and combat records.</summary>
    public byte[] Scratch { get; }
    public byte[] ScratchCombat { get; }

    /// <summary>Whether the creation window is open.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>Whether the sheet works on its own copies rather than the party's.</summary>
    public bool ActiveIsScratch { get; private set; }

    public bool SphereWindowOpen { get; private set; }
    public bool ElementWindowOpen { get; private set; }

    /// <summary>The sheet's sphere selection: bit 128 for sphere one, 64, 32.</summary>
    public ushort SphereMask { get; set; }

    /// <summary>The sheet's element selection: bit 128 for the first, then 64, 32, 16.</summary>
    public ushort SchoolMask { get; set; }

    /// <summary>The hit-point range from the last calculation, or zero.</summary>
    public short HitPointsLow { get; private set; }
    public short HitPointsHigh { get; private set; }

    /// <summary>The scored ability's bounds from the last calculation.</summary>
    public short ScoreMaximum { get; private set; }
    public short ScoreMinimum { get; private set; }
    public int OpeningPicture { get; private set; }

    /// <summary>The party slot being edited, or -1 for a new character.</summary>
    public short EditSlot { get; set; } = -1;

    /// <summary>The sphere flags saved per slot.</summary>
    public byte[] SphereFlags { get; set; } = new byte[28];

    short Selected
    {
        get => _world.Inventory.State.SelectedActor;
        set => _world.Inventory.State.SelectedActor = value;
    }

    private static int ReadInt16(byte[] record, int offset) =>
        BinaryPrimitives.ReadInt16LittleEndian(record.AsSpan(offset));

    /// <summary>
    /// Values are truncated to 16 bits, so 40000 is stored as −25536.
    /// </summary>
    private static void SetWord(byte[] record, int offset, int value) =>
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(offset), (short)value);

    private System.Span<byte> PartyCharacter(int slot) => Rules.Character(slot);

    private System.Span<byte> PartyCombat(int slot) => Rules.Combat(slot);

    /// <summary>
    /// Open the sheet: reset the scratch for a new character, draw the die, the name
    /// and the sheet, set the classes and the sphere window, and present it.
    /// </summary>
    public void Open(int slot)
    {
        Selected = (short)slot;
        ActiveIsScratch = true;
        IsOpen = true;
        // Chosen only reflects states set since this opening.
        _controls.Clear();
        SphereWindowOpen = false;
        ElementWindowOpen = false;
        if (EditSlot == -1)
        {
            SetWord(ScratchCombat, 24, 0);
            Scratch[24] = 1;
            Scratch[Gender] = 1;
            SetWord(Scratch, BaseHitPoints, 0);
            Scratch[Alignment] = NewAlignment;
            BinaryPrimitives.WriteInt32LittleEndian(Scratch.AsSpan(Experience), 0);
            Scratch[MaleNameCount] = Scratch[34] = Scratch[35] = 0;
            SphereMask = 128;
            SchoolMask = 0;
            HitPointsLow = 0;
            HitPointsHigh = 0;
            _gearPreserver = 0;
            _gearPriest = _gearPriestSecond = 0;
            SetWord(ScratchCombat, 8, 9999);
            SetWord(ScratchCombat, MaximumHitPoints, 9999);
            SetWord(ScratchCombat, BasePsionicPoints, 9999);
        }
        Screen.WindowOpening(slot, EditSlot == -1);
        int openingFrame = _world.Random.Next() * 6 / 32768;
        OpeningPicture = _tables.SByte(14576, 598 + openingFrame);
        Screen.DrawDie(OpeningPicture);
        Screen.OpeningPictures();
        if (EditSlot == -1)
        {
            // A typed name also becomes GeneratedName, so a later picture change still replaces
            // it.
            GenerateName();
            // A name typed on the screen replaces the generated one.
            if (Screen.ReadName() is { } typed) { Name = typed; GeneratedName = typed; }
        }
        else Screen.WriteName(Name);
        Screen.SheetFrame();
        // Editing passes class 0 without applying it, which redraws the buttons and sheet and
        // keeps the current scores.
        if (EditSlot == -1) ToggleClass(3, true, true);
        else ToggleClass(0, false, false);

        MakeSphereWindow();
        ChooseButtons(FirstSphere, LastSphere, SphereMask);
        if (EditSlot != -1)
        {
            if (Chosen(Psionicist) && SphereMask is 8 or 16 or 32 or 64 or 128)
                ForButtons(FirstSphere, LastSphere, 0);
            for (int slotIndex = 0; slotIndex < 3; slotIndex++)
            {
                // The levels are remembered so that SpellListGear only sets up the lists that
                // change when the sheet is accepted.
                if (Scratch[MaleNameCount + slotIndex] == 5)
                    _gearPreserver = (ushort)(sbyte)Scratch[36 + slotIndex];
                if (Scratch[MaleNameCount + slotIndex] is 1 or 2)
                {
                    _gearPriest = (ushort)(sbyte)Scratch[36 + slotIndex];
                    _gearPriestSecond = (ushort)(sbyte)ScratchCombat[38];
                    SetControl(ElementOpener, 2);
                    SetControl(ElementOpener, 0);
                }
            }
        }
        Screen.Present();
        Screen.Changed();
    }

    /// <summary>The name: the combat scratch text from offset 40 up to its NUL, at most 15 characters.</summary>
    public string Name
    {
        get
        {
            // Without a NUL, 15 bytes are read.
            int length = Array.IndexOf(ScratchCombat, (byte)0, 40);
            return System.Text.Encoding.Latin1.GetString(ScratchCombat, 40,
                Math.Min(length < 0 ? 16 : length - 40, 15));
        }
        set
        {
            // Latin-1 uses one byte per character, and characters outside it become '?'. At most
            // 15 bytes are kept, followed by a NUL at offset 55 or below.
            byte[] text = System.Text.Encoding.Latin1.GetBytes(value);
            int length = Math.Min(text.Length, 15);
            Array.Copy(text, 0, ScratchCombat, 40, length);
            ScratchCombat[40 + length] = 0;
        }
    }

    /// <summary>
    /// Generate a name for the race or gender from the name texts, cut at a carriage
    /// return and at fifteen characters, and place it in the name field.
    /// </summary>
    public string GenerateName()
    {
        // For example, a roll of 3 gives index 202 for race 8, 2 for a male and 102 for a female.
        int index = Scratch[24] == 8 ? _world.CombatState.Roll(1, 8) + ThriKreenNameBase
            : Scratch[Gender] == 1 ? _world.CombatState.Roll(1, MaleNameCount) - 1
            : _world.CombatState.Roll(1, FemaleNameCount) + FemaleNameBase;
        string? text = Services.NameText(index);
        string generated;
        // A missing text gives a name built from the index.
        if (text is null) generated = $"{index} Default";
        else
        {
            int cr = text.IndexOf('\r');
            generated = cr >= 0 ? text[..cr] : text;
            if (generated.Length > 15) generated = generated[..15];
        }
        Name = generated;
        GeneratedName = generated;
        Screen.WriteName(generated);
        return generated;
    }

    /// <summary>Edit an existing character: load the scratch and open the sheet.</summary>
    public void Edit(int slot)
    {
        EditSlot = (short)slot;
        // The sphere mask is cleared so that LoadScratch fills it from the saved flags.
        SphereMask = 0;
        Selected = (short)slot;
        LoadScratch(slot, slot);
        Open(slot);
    }

    /// <summary>
    /// Build the scratch from a character: its records, its classes mapped through the
    /// tables, and the sphere mask from the saved sphere flags.
    /// </summary>
    public void LoadScratch(int source, int flagsSlot)
    {
        PartyCharacter(source).CopyTo(Scratch);
        PartyCombat(source).CopyTo(ScratchCombat);
        SchoolMask = 0;
        // The classes are read from the Selected slot, not from source, so Selected must already
        // be the source. Edit and HitPointRange both ensure this.
        var character = PartyCharacter(Selected);
        for (int slot = 0; slot < 3; slot++)
        {
            sbyte difficulty = (sbyte)character[MaleNameCount + slot];
            if (SchoolMask == 0)
                SchoolMask = _tables.Byte(14548, 201 + difficulty * 2);
            Scratch[MaleNameCount + slot] =
                _tables.Byte(14548, 202 + difficulty * 2);
        }
        int mask = 0, bit = 128;
        for (int mentor = 0; mentor < 3; mentor++)
        {
            // Only the low byte of each flag word is read. With a stride of 7, slot 3 reaches byte
            // 26 at most, which fits in the 28 flag bytes.
            if (SphereFlags[flagsSlot * 7 + mentor * 2] == 1) mask |= bit;
            bit >>= 1;
        }
        // A sphere selection that is already set wins. Edit clears it first so that the saved
        // flags apply.
        if (mask != 0 && SphereMask == 0) SphereMask = (ushort)mask;
    }

    /// <summary>Which of the three class slots are filled, as bits 4, 2 and 1.</summary>
    public static int ClassKind(int first, int second, int third) =>
        (first != 0 ? 4 : 0) | (second != 0 ? 2 : 0) | (third != 0 ? 1 : 0);

    /// <summary>How many classes are chosen, for a contiguous selection: 0–3.</summary>
    private int PrimeCount => Kind switch
    {
        4 => 1,
        6 => 2,
        7 => 3,
        _ => 0,
    };

    private int SlotOf(CreationClass cls)
    {
        for (int slot = 0; slot < 3; slot++)
            if ((sbyte)Scratch[MaleNameCount + slot] == (sbyte)cls) return slot;
        return -1;
    }

    /// <summary>The class combination of the scratch.</summary>
    private int Kind => ClassKind((sbyte)Scratch[MaleNameCount],
        (sbyte)Scratch[34], (sbyte)Scratch[35]);

    /// <summary>Set the eight class buttons from a mask of the allowed classes.</summary>
    private void ClassButtons(int mask)
    {
        int bit = 128;
        for (int i = 0; i < 8; i++)
        {
            // Bit 128 is the first button, 2002. The stored state ends as 3, and ChosenMark then
            // sets 2 for the chosen classes.
            SetControl(FirstClassButton + i, (mask & bit) == 0 ? 1 : 0);
            SetControl(FirstClassButton + i, 3);
            bit >>= 1;
        }
    }

    /// <summary>A chosen class: its sheet mark and its button chosen.</summary>
    private void ChosenMark(int cls)
    {
        Screen.DrawClassMark(cls, _tables.Word(14548, 409 + 2 * cls) + 1);
        SetControl(ClassMark + cls, 0);
        SetControl(ClassMark + cls, 2);
    }

    /// <summary>The chosen classes' marks, first to third.</summary>
    private void ChosenMarks(int first, int second, int third)
    {
        if (first != 0) ChosenMark(first);
        if (second != 0) ChosenMark(second);
        if (third != 0) ChosenMark(third);
    }

    /// <summary>
    /// Choose or drop a class, close up the class slots, set the allowed class
    /// buttons, and recalculate the sheet.
    /// </summary>
    public void ToggleClass(int cls, bool reroll, bool apply)
    {
        if (apply)
        {
            // The first slot that is empty or already holds cls decides. If it is empty, the class
            // is added; if it matches, the class is dropped.
            for (int slot = 0; slot < 3; slot++)
            {
                if (Scratch[MaleNameCount + slot] == 0)
                {
                    Scratch[MaleNameCount + slot] = (byte)cls;
                    break;
                }
                if ((sbyte)Scratch[MaleNameCount + slot] == cls)
                {
                    Scratch[MaleNameCount + slot] = 0;
                    break;
                }
            }
        }
        byte race = Scratch[24];
        // Every case closes gaps so that only kinds 0, 4, 6 and 7 remain. For example, dropping
        // the first class of (3, 5, 8) leaves kind 3, which becomes (5, 8, 0). With three classes
        // set, no further button is allowed.
        switch (Kind)
        {
            case 0:
                // With no classes, the allowed buttons come from a word for each race, where race
                // 1 is at offset 0.
                ClassButtons(_tables.Word(14576, race * 2 - 2));
                break;
            case 1:
                Scratch[MaleNameCount] = Scratch[35];
                Scratch[35] = 0;
                SingleClass(race);
                break;
            case 2:
                Scratch[MaleNameCount] = Scratch[34];
                Scratch[34] = 0;
                SingleClass(race);
                break;
            case 3:
                Scratch[MaleNameCount] = Scratch[34];
                CloseUp(race);
                break;
            case 4:
                SingleClass(race);
                break;
            case 5:
                CloseUp(race);
                break;
            case 6:
                Pair(race);
                break;
            default:
                ClassButtons(0);
                ChosenMarks((sbyte)Scratch[MaleNameCount], (sbyte)Scratch[34], (sbyte)Scratch[35]);
                break;
        }
        if (apply)
        {
            // The levels must be set before the hit-point range, because the range is summed over
            // those levels and the rolls depend on them.
            SetStartingLevels();
            HitPointRange(true);
            int clamped = ReadInt16(Scratch, BaseHitPoints);
            // The hit points are clamped into the new range and also written as the current hit
            // points.
            if (clamped >= HitPointsHigh) clamped = HitPointsHigh;
            if (clamped <= HitPointsLow) clamped = HitPointsLow;
            SetWord(Scratch, BaseHitPoints, clamped);
            SetWord(ScratchCombat, 0, clamped);
        }
        Refresh(reroll);
    }

    private void SingleClass(int race)
    {
        // For example, race 1 with class 3 reads offset 72 + 27 − 65 = 34. Pair adds the second
        // class, so classes 3 and 5 read offset 39.
        ClassButtons(_tables.Byte(14576,
            race * 72 + Scratch[MaleNameCount] * 9 - 65));
        ChosenMarks((sbyte)Scratch[MaleNameCount], 0, 0);
    }

    private void CloseUp(int race)
    {
        Scratch[34] = Scratch[35];
        Scratch[35] = 0;
        Pair(race);
    }

    private void Pair(int race)
    {
        ClassButtons(_tables.Byte(14576,
            race * 72 + Scratch[MaleNameCount] * 9 + Scratch[34] - 65));
        ChosenMarks((sbyte)Scratch[MaleNameCount], (sbyte)Scratch[34], 0);
    }

    /// <summary>The experience of each class slot from the last level setting.</summary>
    public int[] LevelExperience { get; } = new int[3];

    /// <summary>
    /// The class set changed: set the starting levels and the experience total,
    /// for one class directly, for several from the highest class threshold.
    /// </summary>
    public void SetStartingLevels()
    {
        // Thresholds are table words times 100. Offset 638 is the level-2 threshold and 640 is the
        // level-3 threshold, the next word.
        int Threshold(int cls, int offset) => _tables.Word(14576, cls * 40 + offset) * 100;
        switch (Kind)
        {
            case 0:
                Scratch[36] = Scratch[37] = Scratch[38] = 0;
                BinaryPrimitives.WriteInt32LittleEndian(Scratch.AsSpan(Experience), 0);
                LevelExperience[0] = LevelExperience[1] = LevelExperience[2] = 0;
                break;
            case 4:
                // A single class starts at level 3, with the experience set to its threshold.
                Scratch[36] = 3;
                Scratch[37] = Scratch[38] = 0;
                LevelExperience[0] = Threshold((sbyte)Scratch[MaleNameCount], 640);
                BinaryPrimitives.WriteInt32LittleEndian(Scratch.AsSpan(Experience), LevelExperience[0]);
                LevelExperience[1] = LevelExperience[2] = 0;
                break;
            case 6 or 7:
                int classes = Kind == 6 ? 2 : 3;
                int maximum = 0;
                for (int slot = 0; slot < classes; slot++)
                {
                    LevelExperience[slot] = Threshold((sbyte)Scratch[MaleNameCount + slot], 638);
                    Scratch[36 + slot] = 2;
                }
                for (int slot = classes; slot < 3; slot++)
                {
                    LevelExperience[slot] = 0;
                    Scratch[36 + slot] = 0;
                }
                // Several classes start at level 2 and share the highest level-2 threshold as
                // their experience. For example, 2000 and 2500 give 2500, and any class whose
                // level-3 threshold is 2500 or less then moves to level 3.
                for (int slot = 0; slot < classes; slot++)
                    maximum = Math.Max(maximum, LevelExperience[slot]);
                BinaryPrimitives.WriteInt32LittleEndian(Scratch.AsSpan(Experience), maximum);
                for (int slot = 0; slot < classes; slot++)
                {
                    int level = Threshold((sbyte)Scratch[MaleNameCount + slot], 640);
                    if (level <= maximum) { LevelExperience[slot] = level; Scratch[36 + slot] = 3; }
                }
                break;
        }
    }


    /// <summary>The minimum an ability score may take for the chosen classes.</summary>
    public int MinimumScore(int count, int stat)
    {
        int minimum = 0;
        for (int slot = 0; slot < count; slot++)
        {
            int difficulty = (sbyte)Scratch[MaleNameCount + slot];
            // Each class has a 3-byte record. The word names its prime stat, which needs 17; any
            // other stat uses the byte that follows. The highest minimum over the counted classes
            // wins, and a count of zero gives 0.
            int score = _tables.Word(14548, difficulty * 3 + 384) == stat
                ? 17
                : _tables.SByte(14548, difficulty * 3 + 386);
            if (score > minimum) minimum = score;
        }
        return minimum;
    }

    /// <summary>
    /// An ability score from a roll or a kept value: the best of four rolls of 4d4
    /// plus the racial bonus and four, at least the class minimum; a kept score is
    /// clamped between the class minimum and the racial maximum.
    /// </summary>
    public int ScoreService(int stat, bool reroll, int value, int prime)
    {
        ScoreMinimum = (short)MinimumScore(prime, stat);
        // The racial bonus for a stat is found at race × 6 + stat, and the maximum is that bonus
        // plus 20. For example, a bonus of −1 gives 19.
        sbyte bonus = _tables.SByte(14548, 333 + Scratch[24] * 6 + stat);
        ScoreMaximum = (short)(bonus + 20);
        if (reroll)
        {
            int best = 0;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // For example, with a racial bonus of −1 and rolls of 9, 12, 7 and 10, the best
                // result is 12 + 3 = 15, which is then raised to the class minimum if it falls
                // below it.
                int roll = _world.CombatState.Roll(4, 4) + (bonus + 4);
                if (roll > best) best = roll;
            }
            return Math.Max(ScoreMinimum, best);
        }
        // A kept score is clamped between the class minimum and ScoreMaximum, with the minimum
        // checked first.
        return value < ScoreMinimum ? ScoreMinimum : Math.Min(value, ScoreMaximum);
    }

    /// <summary>Score one ability and refresh its sheet part.</summary>
    public void SetScore(int stat, bool reroll)
    {
        int prime = PrimeCount;
        ScratchCombat[34 + stat] = (byte)ScoreService(stat, reroll, ScratchCombat[34 + stat], prime);
        Screen.SheetPart(CreationSheetPart.Abilities);
        Screen.Changed();
    }


    /// <summary>
    /// Redraw what a change can alter: gender and race, alignment, classes, levels,
    /// experience, the ability scores, hit and psionic points, armour class and damage.
    /// </summary>
    private void Refresh(bool reroll)
    {
        Screen.SheetPart(CreationSheetPart.GenderAndRace);
        // The alignment is re-checked after every class change, so that it fits the classes now
        // chosen.
        RestrictAlignment(1);
        Screen.SheetPart(CreationSheetPart.Alignment);
        Screen.SheetPart(CreationSheetPart.Classes);
        Screen.SheetPart(CreationSheetPart.Levels);
        Screen.SheetPart(CreationSheetPart.Experience);
        int prime = PrimeCount;
        // Scores are only set for a contiguous class selection. Kind 0 leaves them as they are.
        if (prime != 0)
        {
            for (int stat = 0; stat < 6; stat++)
                ScratchCombat[34 + stat] = (byte)ScoreService(stat, reroll, ScratchCombat[34 + stat], prime);
        }
        Screen.SheetPart(CreationSheetPart.Abilities);
        HitPointRange(reroll);
        // When editing without a reroll, the character's current hit and psionic points are kept,
        // and only the base values change.
        if (reroll || EditSlot == -1) SetWord(ScratchCombat, 0, ReadInt16(Scratch, BaseHitPoints));
        Screen.SheetPart(CreationSheetPart.HitPoints);
        SetPsionicPoints();
        if (reroll || EditSlot == -1) SetWord(ScratchCombat, 2, ReadInt16(Scratch, BasePsionicPoints));
        Screen.SheetPart(CreationSheetPart.PsionicPoints);
        // The base armour class is 10, or 5 for race 8.
        Scratch[BaseArmorClass] = MaximumHitPoints;
        if (Scratch[24] == 8) Scratch[BaseArmorClass] = 5;
        // The party records must hold the new values before the armour-class and damage lines are
        // redrawn.
        PartyCopy(Selected);
        Screen.SheetPart(CreationSheetPart.ArmourClass);
        Screen.SheetPart(CreationSheetPart.Damage);
        Screen.Changed();
    }

    /// <summary>
    /// The psionic points: table bonuses for the three scores of 15 and more, plus,
    /// for a psionicist, ten points a level above the first and a level-scaled bonus
    /// for a third score above 15.
    /// </summary>
    public void SetPsionicPoints()
    {
        int points = 0;
        sbyte first = (sbyte)ScratchCombat[36];
        sbyte second = (sbyte)ScratchCombat[37];
        sbyte third = (sbyte)ScratchCombat[38];
        // Combat bytes 36 to 38 hold stats 2 to 4. Each has its own table, indexed by score, so a
        // score of 15 reads offsets 299, 307 and 315.
        if (first >= 15) points += _tables.SByte(14548, 284 + first);
        if (second >= 15) points += _tables.SByte(14548, 292 + second);
        if (third >= 15) points += _tables.SByte(14548, 300 + third);
        int psionicist = SlotOf(CreationClass.Psionicist);
        if (psionicist >= 0)
        {
            int multiplier = (sbyte)Scratch[36 + psionicist];
            // A psionicist gains 10 points for each level above the first, so level 3 gains 20,
            // plus the table value for a third score above 15 times the same factor.
            points += (multiplier - 1) * MaximumHitPoints;
            if (third > 15)
                points += (short)(_tables.SByte(14548, 308 + third) * (multiplier - 1));
        }
        SetWord(Scratch, BasePsionicPoints, points);
    }

    /// <summary>
    /// The hit-point range of the selected character: over the classes and their
    /// levels, doubled for a half-giant, averaged per class plus the constitution
    /// bonus; rolling assigns hit points to each level.
    /// </summary>
    /// <returns>The character's hit-point total.</returns>
    public short HitPointRange(bool roll)
    {
        short slot = Selected;
        int minimum = 0, maximum = 0, classes = 0;
        // The scratch is copied into the party record first, because the rolls and the
        // constitution bonus work on the party record, not on the scratch.
        PartyCopy(slot);
        var ch = PartyCharacter(slot);
        BinaryPrimitives.WriteInt16LittleEndian(ch.Slice(MaximumHitPoints), 0);
        for (int i = 0; i < 3; i++)
        {
            sbyte level = (sbyte)ch[36 + i];
            // Each slot's level is also copied to offset 63 onwards before the per-level rolls.
            ch[63 + i] = (byte)level;
            if (level != 0)
            {
                classes++;
                for (int n = 1; n <= level; n++)
                {
                    minimum++;
                    // Each level adds 1 to the minimum and the class's table value to the maximum.
                    // The class comes from the scratch, while the roll is given the class from the
                    // party record.
                    maximum += _tables.SByte(14548, 330 + (sbyte)Scratch[MaleNameCount + i]);
                    if (roll) Rules.RollLevelHitPoints(slot, (sbyte)ch[MaleNameCount + i], n);
                }
            }
        }
        // Race 5 doubles both sums before they are averaged.
        if (ch[24] == 5) { minimum *= 2; maximum *= 2; }
        int hitPoints;
        if (classes != 0)
        {
            int constitutionBonus = Rules.ConstitutionBonus(slot);
            // The sums are averaged over the classes and the bonus is added. For example, two
            // classes at level 2 with table values 10 and 6 give 4 and 32, which become 2 and 16
            // plus the constitution bonus.
            minimum = (short)(minimum / classes) + constitutionBonus;
            maximum = (short)(maximum / classes) + constitutionBonus;
            hitPoints = BinaryPrimitives.ReadInt16LittleEndian(ch.Slice(BaseHitPoints));
            SetWord(Scratch, BaseHitPoints, hitPoints);
        }
        else
        {
            maximum = 0;
            minimum = 0;
            hitPoints = 0;
            SetWord(Scratch, BaseHitPoints, 0);
        }
        HitPointsLow = (short)minimum;
        HitPointsHigh = (short)maximum;
        // Reloading the scratch from the party record brings back the rolled hit points and the
        // classes mapped back through the tables. This overwrites every change made to the scratch
        // since the PartyCopy above, and SchoolMask is recomputed from the party record.
        LoadScratch(slot, slot);
        return (short)hitPoints;
    }

    /// <summary>
    /// Copy the scratch into the party records, map the classes for the chosen
    /// element, and set the race's fixed values, blows, maximum hit points, to-hit
    /// base and saving throws; returns the slot.
    /// </summary>
    public int PartyCopy(int slot)
    {
        // The element index is the first set bit among the top four: 128 gives 0, 64 gives 1, 32
        // gives 2 and 16 gives 3. No bit set also gives 0.
        int school = 0, school1 = 128;
        for (int i = 0; i < 4; i++)
        {
            if ((SchoolMask & school1) != 0) { school = i; break; }
            school1 >>= 1;
        }
        int target;
        // An edit writes back to the slot being edited. A new character also gets its combatant
        // object entry and its slot number in combat word 4.
        if (EditSlot != -1) target = EditSlot;
        else
        {
            target = slot;
            _world.Objects.SetEntry(slot, ObjectKind.Combatant, slot);
            SetWord(ScratchCombat, 4, slot);
        }
        Scratch.CopyTo(PartyCharacter(target));
        ScratchCombat.CopyTo(PartyCombat(target));

        // The class mapping is written into the Selected slot's record, from the pair at offset
        // 237 + 4 × class + element.
        var character = PartyCharacter(Selected);
        for (int i = 0; i < 3; i++)
        {
            sbyte difficulty = (sbyte)Scratch[MaleNameCount + i];
            character[MaleNameCount + i] =
                _tables.Byte(14548, 237 + difficulty * 4 + school);
        }
        Rules.SetBlows(slot);

        var ch = PartyCharacter(slot);
        var co = PartyCombat(slot);
        // The fixed values are set after the blows, on the slot's own records.
        if (ch[24] == 8)
        {
            ch[49] = 4; ch[40] = ThriKreenMovement; co[27] = ThriKreenMovement;
            ch[51] = 4;
            ch[48] = 1;
            ch[54] = 1;
        }
        else
        {
            ch[51] = 0; ch[48] = 0; ch[54] = 0; ch[45] = 0;
            ch[49] = 1; ch[40] = OtherRacesMovement; co[27] = OtherRacesMovement;
        }
        BinaryPrimitives.WriteInt16LittleEndian(ch.Slice(MaximumHitPoints), Rules.MaximumHitPointsOf(slot));
        co[31] = (byte)Rules.ToHitBase(slot);
        Rules.SetSavingThrows(slot);
        return slot;
    }

    /// <summary>
    /// Whether the sheet may be accepted: a class and a sphere chosen, an element for
    /// a class that needs one, and all three spheres for a psionicist.
    /// </summary>
    public bool DoneGate()
    {
        // A class and a sphere are always needed. Classes 1 and 2 also need an element, and class
        // 6 needs mask 224.
        bool accepted = Scratch[MaleNameCount] != 0 && SphereMask != 0;
        for (int i = 0; i < 3; i++)
        {
            if (Scratch[MaleNameCount + i] is 1 or 2)
            {
                if (SchoolMask == 0) accepted = false;
                break;
            }
        }
        for (int i = 0; i < 3; i++)
        {
            if (Scratch[MaleNameCount + i] == 6)
            {
                if (SphereMask != 224) accepted = false;
                break;
            }
        }
        // State 0 enables Done and state 1 disables it.
        SetControl(DoneControl, accepted ? 0 : 1);
        return accepted;
    }

    /// <summary>Done (accepted) or exit: record the character and restore the screen.</summary>
    public void Finish(int slot, bool accepted)
    {
        if (accepted)
        {
            // Accepting a sheet with no class makes it a fighter with no experience, and a missing
            // sphere becomes the first one.
            if (Scratch[MaleNameCount] == 0)
            {
                BinaryPrimitives.WriteInt32LittleEndian(Scratch.AsSpan(Experience), 0);
                ToggleClass(3, false, true);
            }
            if (SphereMask == 0) SphereMask = 128;
            // The scores are moved from the combat scratch into the character record, and the
            // current points are set from the base values.
            for (int stat = 0; stat < 6; stat++)
                Scratch[Abilities + stat] = ScratchCombat[34 + stat];
            SetWord(ScratchCombat, 0, ReadInt16(Scratch, BaseHitPoints));
            SetWord(ScratchCombat, 2, ReadInt16(Scratch, BasePsionicPoints));
            // The base armour class byte is copied into combat offset 26.
            ScratchCombat[Alignment] = Scratch[BaseArmorClass];
            // The party records must hold the final classes and levels first, because Disciplines,
            // SpellListGear and AssignExternalId read or write them directly.
            PartyCopy(slot);
            DisciplineResult = Disciplines(slot);
            SpellListGear(slot);
            AssignExternalId(slot);
            Rules.SetLegalClasses(slot);
            Services.ClearActionTable(slot);
        }
        else if (EditSlot == -1)
        {
            // Leaving a new character clears its object entry and its identifier.
            _world.Objects.ClearKind(slot);
            // Clears the slot's identifier word in the character pool.
            SetWord(PartyCharacterArray(), slot * CharacterSize + 16, 0);
        }
        Screen.WindowClosing();
        IsOpen = false;
        SphereWindowOpen = false;
        ElementWindowOpen = false;
        if (accepted)
        {
            // Equipment, export and placement only run after the window has closed.
            Services.GiveStartingEquipment(slot);
            Services.ExportCharacter(slot);
            if (EditSlot == -1)
            {
                Services.PlaceMember(slot);
                _world.Rest.Cache.Rebuild(slot);
            }
        }
        // Combat byte 28 of a new character is zeroed whether or not it was accepted.
        if (EditSlot == -1) PartyCombat(Selected)[28] = 0;
        ActiveIsScratch = false;
        // EditSlot is only reset after every step above has consulted it.
        EditSlot = -1;
        PartySize = CombatStats.PartySize(_world.Objects);
        ReturnToScreen(slot);
    }

    /// <summary>The last power looked up by <see cref="Disciplines"/>.</summary>
    public int DisciplineResult { get; private set; }

    /// <summary>The party size, read back after the sheet closes.</summary>
    public int PartySize { get; private set; }
    public CharacterScreen Returned { get; private set; }

    /// <summary>Return to the screen the slot was on, or the statistics.</summary>
    private void ReturnToScreen(int slot)
    {
        var screens = _world.Screens;
        // Only the low two bits of the slot select the remembered screen.
        switch (screens.RememberedScreen[slot & 3])
        {
            case RememberedScreenKind.Inventory:
                screens.OpenInventory((short)slot, 9999);
                Returned = CharacterScreen.Inventory;
                break;
            case RememberedScreenKind.Spells:
                // If the service cannot open its screen, the statistics screen opens instead.
                if (Services.OpenSpells(slot)) Returned = CharacterScreen.None;
                else { screens.OpenStatistics((short)slot); Returned = CharacterScreen.Statistics; }
                break;
            case RememberedScreenKind.Effects:
                if (Services.OpenEffects(slot)) Returned = CharacterScreen.None;
                else { screens.OpenStatistics((short)slot); Returned = CharacterScreen.Statistics; }
                break;
            default:
                screens.OpenStatistics((short)slot);
                Returned = CharacterScreen.Statistics;
                break;
        }
    }

    /// <summary>
    /// This throws when the character pool is absent.
    /// </summary>
    private byte[] PartyCharacterArray() => _world.Objects.Pool(ObjectKind.Character)
        ?? throw new ScriptUnsupportedException("The Character pool is not loaded.");

    /// <summary>
    /// Save the slot's sphere flags, forget all its powers and learn those of its
    /// priest level or its first chosen sphere. Returns the last power looked up.
    /// </summary>
    public int Disciplines(int slot)
    {
        int priestLevel = 0;
        bool priest = false;
        int first = 0, firstSphere = 128;
        var character = PartyCharacter(slot);
        // The priest test uses the mapped class 12 from the party record. Its level selects the
        // priest table row.
        for (int i = 0; i < 3 && !priest; i++)
            if (character[MaleNameCount + i] == 12)
            { priest = true; priestLevel = (sbyte)character[36 + i]; }
        for (int mentor = 0; mentor < 3; mentor++)
        {
            // first ends as the index of the last set sphere bit. For example, mask 160 gives 2.
            if ((SphereMask & firstSphere) != 0) { SetWord(SphereFlags, slot * 7 + mentor * 2, 1); first = mentor; }
            else SetWord(SphereFlags, slot * 7 + mentor * 2, 0);
            firstSphere >>= 1;
        }
        // All 34 powers are dropped before the row's 11 entries are learned, and −1 entries are
        // skipped.
        for (int power = 0; power < 34; power++) Services.ForgetPower(slot, power);
        int lastLevel = 0;
        for (int power = 0; power < 11; power++)
        {
            // For example, a priest at level 2 reads offsets 50 to 60, and a first sphere of 1
            // reads offsets 17 to 27. The returned value may be −1.
            lastLevel = priest
                ? _tables.SByte(14548, 28 + priestLevel * 11 + power)
                : _tables.SByte(14548, 6 + first * 11 + power);
            if (lastLevel != -1) Services.LearnPower(slot, lastLevel);
        }
        return lastLevel;
    }



    /// <summary>
    /// Set up the slot's spell lists when a spell-casting class's level changed.
    /// Returns which lists changed: preserver, priest.
    /// </summary>
    public (bool Preserver, bool Priest) SpellListGear(int slot)
    {
        var character = PartyCharacter(slot);
        bool preserver = false, priest = false;
        bool found = false;
        int level = 0, priestClass = 0;
        for (int i = 0; i < 3 && !found; i++)
            if (character[MaleNameCount + i] == 11)
            { found = true; level = (sbyte)character[36 + i]; if (_gearPreserver != (sbyte)character[36 + i]) preserver = true; }
        found = false;
        for (int i = 0; i < 3 && !found; i++)
        {
            sbyte cls = (sbyte)character[MaleNameCount + i];
            // Only the first slot holding a class from 1 to 8 or from 13 to 16 counts, compared
            // with the remembered level and combat byte 38.
            if (cls is >= 1 and <= 8 or >= 13 and <= 16)
            {
                found = true;
                priestClass = cls;
                if (_gearPriest != (sbyte)character[36 + i]
                    || _gearPriestSecond != (sbyte)PartyCombat(slot)[38])
                    priest = true;
            }
        }
        // The level passed on is the preserver's level, or 0 when there is no preserver.
        if (preserver || priest) Services.SetUpSpellLists(slot, level, priestClass, preserver, priest);
        return (preserver, priest);
    }



    /// <summary>
    /// Assign a new character an external identifier: the first value from −32767
    /// to −32001 used by neither the four combatants nor the saved characters.
    /// </summary>
    public void AssignExternalId(int slot)
    {
        // Edits keep their identifier, and only new characters get one.
        if (EditSlot != -1) return;
        var combat = _world.Objects.Pool(ObjectKind.Combatant)!;
        for (int id = -32767; id < -32000; id++)
        {
            bool used = false;
            // An identifier is taken if any of the four combatants' word 6 or any saved character
            // from 1 to 19 holds it. If every value is taken, nothing is written.
            for (int member = 0; member < 4 && !used; member++)
                used = BinaryPrimitives.ReadInt16LittleEndian(combat.AsSpan(member * CombatSize + 6)) == id;
            for (int saved = 1; saved < 20 && !used; saved++)
            {
                int? savedId = Services.SavedCharacterId(saved);
                used = savedId.HasValue && (short)savedId.GetValueOrDefault() == id;
            }
            if (used) continue;
            // The identifier is written to the scratch and straight into both pools, because
            // PartyCopy has already run.
            SetWord(Scratch, 16, id);
            SetWord(ScratchCombat, 6, id);
            SetWord(PartyCharacterArray(), slot * CharacterSize + 16, id);
            SetWord(combat, slot * CombatSize + 6, id);
            return;
        }
    }
}
