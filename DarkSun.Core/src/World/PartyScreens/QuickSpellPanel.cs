using DarkSun.Core.Frontend;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;
using DarkSun.Core.World.Powers;

namespace DarkSun.Core.World.PartyScreens;

/// <summary>The quick-spell panel: the party member's six most recently cast powers.</summary>
public sealed class QuickSpellPanel(GameWorld world)
{
    /// <summary>The six slots.</summary>
    public const int Slots = 6;

    /// <summary>Slot controls <c>0x2bcd + slot</c>.</summary>
    public const int FirstControl = 0x2BCD;

    /// <summary>Spells below this use the first-kind counters, the rest the second-kind ones.</summary>
    public const int FirstPriest = 69;

    /// <summary>Powers 0..137 are spells, 138.. psionic powers.</summary>
    public const int FirstPsionic = 138;

    /// <summary>Total cast-power count.</summary>
    public const int PowerCount = 172;

    /// <summary>Spell <c>n</c> reads icon <c>n + 0x5208</c>.</summary>
    public const int FirstSpellIcon = 0x5208;

    /// <summary>Psionic power <c>n</c> reads icon <c>n + 0xbb8</c>.</summary>
    public const int FirstPsionicIcon = 0xBB8;

    /// <summary>Icon for power ids past the psionic range.</summary>
    public const int UnknownIcon = 0x2B5F;

    /// <summary>Slot outline frame.</summary>
    public const int SlotFrame = 2;

    /// <summary>Frame over a slot whose power can't be used now.</summary>
    public const int DimFrame = 6;
    // Per-member per-group counters (30-byte stride): whether the member has any of a group of
    // powers left.
    internal const int FirstKindCounters = 19208;
    internal const int SecondKindCounters = 19217;

    /// <summary>The world.</summary>
    public GameWorld World { get; } = world ?? throw new ArgumentNullException(nameof(world));

    /// <summary>The member the panel was opened for.</summary>
    public int Member { get; set; }

    /// <summary>The open window's controls.</summary>
    public GuiControls? Controls { get; set; }

    /// <summary>The window's frame origin.</summary>
    public int WindowLeft { get; set; }
    public int WindowTop { get; set; }

    /// <summary>Whether the window frames are loaded.</summary>
    public bool FramesLoaded { get; set; }

    private IPartyPresentation Presentation => World.PartyPresentation;

    /// <summary>History slot <c>slot</c> of a member, as cast-power id + 1 (0 = empty).</summary>
    /// <remarks>History records are 30 bytes apart, two bytes a slot from 19197.</remarks>
    public int History(int member, int slot)
    {
        // Member 2, slot 3 reads bytes 19263 and 19264 (19197 + 60 + 6). The six slots fill the
        // first 12 bytes of the member's 30-byte record.
        int address = 0x4AFD + (member * 30) + (2 * slot);
        // The low byte comes first, so the value is 0 only when both bytes are 0.
        return World.ItemUse.MemoryByte(address) | (World.ItemUse.MemoryByte(address + 1) << 8);
    }

    /// <summary>Draws the six slots.</summary>
    /// <returns>0.</returns>
    public int Redraw()
    {
        bool usable = false;
        for (int slot = 0; slot < Slots; slot++)
        {
            GuiRectangle box = default;
            // With no controls yet, the box stays zeroed and the slots are placed at the window
            // origin.
            Controls?.GetRectangle(FirstControl + slot, out box);
            int left = box.Left + WindowLeft;
            int top = box.Top + WindowTop;

            if (FramesLoaded)
            {
                Presentation.DrawSlotFrame(left, top, SlotFrame);
            }

            int power = History(Member, slot);
            if (power != 0)
            {
                // Stored values are id + 1. For example, 6 is spell 5, which is drawn with icon
                // 0x520D.
                ushort what = (ushort)(power - 1);
                int icon;
                if (what < FirstPsionic)
                {
                    usable = SpellUsable(what);
                    icon = what + FirstSpellIcon;
                }
                else if (what < PowerCount)
                {
                    // Power id 140 is psionic power 2 and gets icon 0xBB8 + 2 = 0xBBA.
                    icon = what + FirstPsionicIcon - FirstPsionic;
                    usable = PsionicUsable((ushort)(what - FirstPsionic));
                }
                else
                {
                    // Ids of 172 and up have no icon of their own.
                    icon = UnknownIcon;
                }

                Presentation.DrawIcon(icon, left + 1, top + 1);
                if (!usable && FramesLoaded)
                {
                    // This is drawn after the icon, so the dim frame sits over it.
                    Presentation.DrawSlotFrame(left, top, DimFrame);
                }
            }
        }

        // Always 0. Redraw is the window's after-controls callback, and this is that callback's
        // result.
        return 0;
    }

    private bool SpellUsable(int spell)
    {
        // Spells 0..68 read the first-kind counters, and spells 69..137 read the second-kind ones.
        int counters = spell < FirstPriest ? FirstKindCounters : SecondKindCounters;
        int group = World.CombatAi.Tables.PowerGroup(spell);
        // A zero counter means none of the spell's group is left. An out-of-play member can't cast
        // either.
        if (World.ItemUse.MemoryByte(counters + (Member * 30) + group) == 0
            || World.SpellScreens.IsOutOfPlay(Member))
        {
            return false;
        }

        return MayAct();
    }

    private bool PsionicUsable(int power)
        => World.Psionics.CanStart(Member, power) && MayAct();

    /// <summary>
    /// While Registers.Mode is 0, a member may cast even after acting. Otherwise the member may
    /// cast only before acting.
    /// </summary>
    private bool MayAct()
        => World.CombatState.Acted[Member] == 0 || World.Registers.Mode == 0;
}
