using System;
using DarkSun.Core.Characters;
using DarkSun.Core.Frontend;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>
/// The character screen's effect list view: one button for each effect on the
/// selected member, followed by one for each prepared power, and the dismissal
/// of either by a press.
/// </summary>
public sealed class EffectScreen
{
    /// <summary>
    /// The list holds 35 entries of three bytes each, and only an entry's first byte is read or
    /// written here.
    /// </summary>
    public const int ListSize = 35;
    public const int EntrySize = 3;
    public const byte EndEffect = 0;
    public const byte EndPreparedPower = 1;
    private const int FirstListedPower = 24;
    private const int PowerEnd = 34;
    private const byte PreparedMask = 2;
    private const int FirstPowerParameter = 138;
    private const int PowerParameterEnd = 172;
    private const int FlagsPerMember = 34;
    public const int FirstControl = 11213;
    public const int ButtonFrame = 2;
    public const int EnterFrame = 8;
    public const int LeaveFrame = 5;
    public const int ActionEnter = 2;
    public const int ActionLeave = 4;
    public const int ActionPress = 32;
    private const int FirstPowerIcon = 3000;
    private const int LeaveText = 8176;
    private const int Buttons = 35;
    private const int KindRoom = 148;
    public const int FirstPortrait = 11300;
    private const int EffectsButton = 11306;

    /// <summary>
    /// Both PreparedPower and Draw skip these powers, so the button order and the selector-to-power
    /// mapping stay in step.
    /// </summary>
    private static readonly int[] UnlistedPowers = { 25, 26, 29, 31, 32 };

    public GuiDispatcher? Dispatcher { get; set; }

    /// <summary>Closes the window and unhooks the idle callback.</summary>
    public void Close()
    {
        var screens = World.Screens;
        // The actor and the screen kind are stored so the effects view can be reopened for this
        // member.
        screens.RememberedActor = Member;
        // The index uses only the slot's low two bits.
        screens.RememberedScreen[Member & 3] = RememberedScreenKind.Effects;
        Dispatcher?.SetIdleCallback(null);
        World.ScreenWindow.Frames = null;
        // The following steps run only if the window is open, so calling Close a second time does
        // nothing more.
        if (Window is { } window)
        {
            Presentation.CloseEffectWindow();
            // Only cleared while the screen window still holds this window's controls.
            if (ReferenceEquals(World.ScreenWindow.Controls, window.Controls))
            {
                World.ScreenWindow.Controls = null;
            }

            Window = null;
        }
    }

    public EffectScreen(GameWorld world)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        List = new byte[ListSize * EntrySize];
    }

    public GameWorld World { get; }

    /// <summary>The listed effects, an entry's kind every three bytes.</summary>
    public byte[] List { get; }
    /// <summary>How many effects are listed.</summary>
    public short EffectCount { get; set; }

    /// <summary>The slot the buttons act on.</summary>
    public short Member => World.Inventory.State.SelectedActor;

    /// <summary>The kind a selector names.</summary>
    public sbyte Kind(int index) => (sbyte)List[index * EntrySize];

    /// <summary>
    /// The prepared power a selector past the listed effects names, skipping the
    /// unlisted powers.
    /// </summary>
    public int PreparedPower(int index)
    {
        // For example, with four effects listed, selector 5 gives 2, so the walk stops at the
        // second prepared listed power.
        short skipped = (short)(index + 1 - EffectCount); // one-based, counting the prepared powers
        int power = FirstListedPower;
        // If skipped starts at zero or below, no power matches and the loop runs to PowerEnd.
        for (; skipped != 0 && power < PowerEnd; power++)
        {
            if (Array.IndexOf(UnlistedPowers, power) >= 0
                || (World.Psionics.Flags(Member, power) & PreparedMask) == 0)
            {
                continue;
            }

            skipped--;
        }

        // The loop's increment still runs after the match, so one is taken back. If nothing
        // matches, the result is 33.
        return power - 1;
    }

    /// <summary>
    /// Ends the effect or the prepared power a selector names.
    /// </summary>
    public void Dismiss(byte mode, int index)
    {
        switch (mode)
        {
            case EndEffect:
                EndListedEffect(index);
                break;
            case EndPreparedPower:
                ClearPrepared(PreparedPower(index));
                break;
        }
    }

    /// <summary>The listed half of <see cref="Dismiss"/>.</summary>
    private void EndListedEffect(int index)
    {
        // The unsigned compare rejects negative selectors as well.
        if ((uint)index >= ListSize || World.Effects is not { } effects)
        {
            return;
        }

        var table = effects.Table;
        var kind = Kind(index);

        // The first effect of this kind on this character.
        int slot = -1;
        // Only the first matching effect is removed, so repeated presses end duplicates one at a
        // time.
        for (int i = 0; i < table.Count && slot == -1; i++)
        {
            if ((sbyte)table.Kind(i) == kind && table.Owner(i) == Member)
            {
                slot = i;
            }
        }

        if (slot == -1)
        {
            return;
        }

        var parameter = table.Parameter(slot);

        // A power's own effect: the parameter is the power plus 138.
        if (parameter is >= FirstPowerParameter and < PowerParameterEnd
            && table.Source(slot) == Member)
        {
            ClearPrepared(parameter - FirstPowerParameter);
        }

        effects.RemoveSerial(Member, table.Serial(slot));
    }

    /// <summary>Clears the member's prepared flag of <paramref name="power"/>.</summary>
    private void ClearPrepared(int power)
    {
        // The flags are 34 bytes per member, so member 2 and power 24 give byte 92. Indices
        // outside the array are ignored.
        int i = (Member * FlagsPerMember) + power;
        var flags = World.CombatState.PowerFlags;
        if ((uint)i < (uint)flags.Length)
        {
            // Only the prepared bit is cleared; the other flag bits keep their values.
            flags[i] &= unchecked((byte)~PreparedMask);
        }
    }

    /// <summary>The presentation the frame is drawn through.</summary>
    private IPartyPresentation Presentation => World.PartyPresentation;
    /// <summary>The window's canvas.</summary>
    public IWindowCanvas? Window { get; set; }

    /// <summary>How many of the listed effects a press does not dismiss.</summary>
    public short LockedCount { get; set; }

    /// <summary>How many prepared powers follow the effects.</summary>
    public short PreparedCount { get; set; }

    /// <summary>The set the effect kinds are collected with.</summary>
    public EffectKindFlags? KindFlags { get; set; }

    /// <summary>The effect kinds' names and icons.</summary>
    public EffectKindEntry[] Kinds { get; set; }

    private IWindowCanvas EffectWindow =>
        Window ?? throw new InvalidOperationException("The effect screen's window is not open (DS:11A4 is null).");

    /// <summary>The entries are <c>(Name, Icon)</c>, in selector order.</summary>
    public EffectKindEntry KindEntry(int kind)
    {
        // Kinds are one-based. Zero, negative or too-large kinds give the default entry, which has
        // a null name and icon 0.
        return (uint)(kind - 1) < (uint)Kinds.Length ? Kinds[kind - 1] : default;
    }

    /// <summary>Builds the effect list and draws a button for each effect and prepared power.</summary>
    public void Draw()
    {
        var window = EffectWindow;
        var table = World.Effects?.Table;
        var kindFlags = KindFlags ?? throw new InvalidOperationException("The effect kind table is not set (EffectScreen.KindFlags).");
        Span<byte> kinds = stackalloc byte[KindRoom];
        int locked = 0;
        int total = 0;
        if (table is not null)
        {
            var conditions = ActorConditions.Of(table, Member);
            // Mode 0 kinds are collected first, so the first LockedCount rows are the ones a press
            // will not dismiss.
            locked = EffectListOperations.CollectKinds(table, kindFlags, Member, 0, conditions.Bytes, kinds);
            // Mode 1 kinds are written straight after the locked ones, within the same 148-byte
            // buffer.
            total = locked + EffectListOperations.CollectKinds(table, kindFlags, Member, 1, conditions.Bytes, kinds.Slice(locked));
        }

        // Anything past 35 entries is dropped.
        EffectCount = (short)Math.Min(total, ListSize);
        LockedCount = (short)Math.Min(locked, ListSize);
        for (int n = 0; n < EffectCount; n++)
        {
            List[n * EntrySize] = kinds[n];
        }

        int button = 0;
        var rectangle = default(GuiRectangle);
        while (button < Buttons && button < EffectCount)
        {
            // The byte is read signed, so bytes of 128 and above become negative kinds and resolve
            // to the default entry.
            var entry = KindEntry((sbyte)List[button * EntrySize]);
            if (entry.Icon == 0)
            {
                // A kind without an icon is struck out of the list.
                for (int row = button; row < EffectCount; row++)
                {
                    int next = (row + 1) * EntrySize;
                    List[row * EntrySize] = next < List.Length ? List[next] : (byte)LockedCount;
                }

                // The button is not advanced, so the kind that moved into this row is tried next.
                // The shrinking count ends the loop.
                EffectCount--;
            }
            else
            {
                DrawButton(window, button, Presentation.LoadIcon((ushort)entry.Icon), ref rectangle);
                button++;
            }
        }

        PreparedCount = 0;
        // Prepared powers fill whichever of the 35 buttons the effects left free.
        for (int power = FirstListedPower; button < Buttons && power < PowerEnd; power++)
        {
            if (Array.IndexOf(UnlistedPowers, power) < 0
                && (World.Psionics.Flags(Member, power) & PreparedMask) != 0)
            {
                PreparedCount++;
                // A power's icon number is the power plus 3000; for example, power 24 uses icon
                // 3024.
                var icon = Presentation.LoadIcon(power + FirstPowerIcon);
                if (icon is not null)
                {
                    DrawButton(window, button, icon, ref rectangle);
                    button++;
                }
            }
        }
    }

    private void DrawButton(IWindowCanvas window, int button, IPieceBitmap? icon, ref GuiRectangle rectangle)
    {
        if (icon is null)
        {
            return;
        }

        // The control's rectangle is relative to the window, so the window's origin is added.
        ScreenWindow.QueryRectangle(window.Controls, FirstControl + button, ref rectangle);
        short x = (short)(rectangle.Left + window.Left);
        short y = (short)(rectangle.Top + window.Top);
        Presentation.DrawBitmap(World.ScreenWindow.Frames, x, y, ButtonFrame, true);
        // The icon is drawn one pixel inside the frame, after the frame.
        Presentation.DrawBitmap(icon, x + 1, y + 1, 0, true);
    }

    /// <summary>Handles the mouse entering, leaving or pressing one of the list's buttons.</summary>
    public int ButtonCallback(ReadOnlySpan<short> message)
    {
        var window = EffectWindow;
        ushort control = (ushort)message[1];
        // For example, control 11215 is button 2.
        short button = (short)(control - FirstControl);
        window.Controls.GetRectangle(control, out var rectangle);
        short x = (short)(rectangle.Left + window.Left);
        short y = (short)(rectangle.Top + window.Top);
        short count = (short)(EffectCount + PreparedCount);
        // Buttons past the listed entries, and every button when nothing is listed, do nothing.
        if (count <= 0 || count <= button)
        {
            return 0;
        }

        switch ((ushort)message[2])
        {
            case ActionEnter:
                Presentation.DrawBitmap(World.ScreenWindow.Frames, x, y, EnterFrame, true);
                string name;
                if (button >= EffectCount)
                {
                    name = World.Spells.PowerName(PreparedPower(button)) ?? string.Empty;
                }
                else
                {
                    name = KindEntry(Kind(button)).Name ?? string.Empty;
                }

                World.HudText.DrawDescription(window, 11270, name);
                break;
            case ActionLeave:
                Presentation.DrawBitmap(World.ScreenWindow.Frames, x, y, LeaveFrame, true);
                World.HudText.DrawDescription(window, 11270, World.InterfaceData?.Text(LeaveText) ?? string.Empty);
                break;
            case ActionPress:
                Presentation.DrawBitmap(World.ScreenWindow.Frames, x, y, LeaveFrame, true);
                // The first LockedCount buttons only redraw their frame and are never dismissed.
                if (button >= LockedCount)
                {
                    // Selectors at or past EffectCount name prepared powers.
                    Dismiss(button >= EffectCount ? EndPreparedPower : EndEffect, button);
                }

                window.Redraw();
                break;
        }

        return 0;
    }

    /// <summary>The window's message callback.</summary>
    public int Message(GuiMessage message, IHudCallbacks hud, Action flush)
    {
        ArgumentNullException.ThrowIfNull(hud);
        ArgumentNullException.ThrowIfNull(flush);
        switch (message.Event)
        {
            case 1:
                Close();
                // Event 1 closes the window and ends the modal loop, and it returns before the
                // flush.
                World.Screens.ModalLoopRunning = false;
                return -1;
            case 6:
                hud.Main(message, Close);
                break;
            case 2:
                // The unsigned subtraction wraps lower ids to large values, so only controls
                // 11300..11303 count as portraits.
                if ((ushort)(message.ControlId - FirstPortrait) < 4)
                {
                    hud.Portrait(message, Close);
                }
                else if (message.ControlId != EffectsButton)
                {
                    hud.Strip(message, Close);
                }

                break;
        }

        flush();
        return 0;
    }
}
