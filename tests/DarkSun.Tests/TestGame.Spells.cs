using DarkSun.Core.World;
using DarkSun.Core.World.PartyScreens;

namespace DarkSun.Tests;

/// <summary>The spells the party member memorises and casts, and the quick-spell list that shows them.</summary>
public sealed partial class TestGame
{
    /// <summary>Where the quick-spell list's first slot sits (its window 14002 at 0, 0).</summary>
    public const int QuickSlotX = 20, QuickSlotY = 10;

    /// <summary>The colour of <see cref="Spell"/>'s icon.</summary>
    public const byte SpellIconColour = 240;

    /// <summary>
    /// Makes the party member a wizard with <see cref="Spell"/> in its book but no casts memorised
    /// (<see cref="AddSpell"/>), and a bed at tile (13, 7) (<see cref="AddBed"/>) whose rest memorises
    /// them; adds the quick-spell list's window with its first slot, and the spell's icon.
    /// </summary>
    public void AddSpellToMemorise()
    {
        AddSpell(EffectKind.Blessed, casts: 0);
        AddBed(13, 7, MemberHitPoints);
        AddWindow(QuickSpellWindow.Template, 100, 60, ("APFM", QuickSpellPanel.FirstControl, QuickSlotX, QuickSlotY, 16, 16));
        AddResources(("ICON", QuickSpellPanel.FirstSpellIcon + Spell, TileImage(SpellIconColour)));
    }
}
