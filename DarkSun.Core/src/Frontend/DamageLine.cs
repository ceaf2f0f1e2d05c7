using System.Globalization;
using DarkSun.Core.World;
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Inventory;

namespace DarkSun.Core.Frontend;

/// <summary>
/// The damage line (<c>GIVE2SK1.C</c> <c>main()</c>): the label and a damage breakdown - attacks per round (with a half-blow mark),
/// the dice, their sides and the bonus.
/// <para>
/// The base damage is the first melee attack's template; without one, the rules' unarmed dice are used. The bonus adds the
/// strength damage.
/// </para>
/// </summary>
public sealed class DamageLine(GameWorld world)
{
    private const int Format = 3601; // PROG_os1 3601
    private const int Label = 3688; // PROG_os1 3688
    private const int HalfBlow = 3694; // PROG_os1 3694 (^^ = half a blow)
    private const int Times = 3697; // PROG_os1 3697 (^ x)
    private const int DiceMark = 3699; // PROG_os1 3699 (^d^ + ^)
    private const int Plus = 3701; // PROG_os1 3701

    /// <summary>The pane's bounded text slots (<c>newdesc[20]</c>, <c>DUDE_C.C</c> 0x4e9ed).</summary>
    private const int PartLimit = 20;

    /// <summary>The pane's composed line (<c>new_buffer[80]</c>).</summary>
    private const int LineLimit = 80;

    // prev_attack starts at -2 (DUDE_C.C 0x4e57c).
    private const int NoWeapon = -2;

    // item_attack_values starts distance at 1 (DUDE_C.C 0x4e628). COMPLIANCE.md 6.3.2.
    private const int MeleeDistance = 1;

    // Template bytes: [12] = sides, [13] = dice, [14] = bonus (COMBAT_C.C 0x4ebe0).
    private const int TemplateSides = 12;

    private const int TemplateDice = 13;
    private const int TemplateBonus = 14;

    public GameWorld World { get; } = world ?? throw new ArgumentNullException(nameof(world));

    private CombatRecords Records => World.CombatRecords;

    private PartsData Data => World.InterfaceData ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables).");

    /// <summary>Draws the label and the breakdown for the base (first melee) attack, or for the unarmed dice when there is none (COMPLIANCE.md 6.3.2).</summary>
    public void Draw(IWindowCanvas window, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(window);
        short actor = World.Inventory.State.SelectedActor;
        var attacks = new AttackList();
        attacks.Collect(World, actor);
        string header = Data.Text(Label);
        int tenths, dice, sides, bonus;
        // The start of -2 and the distance of 1 ask for the first melee attack. Narrowed to
        // ushort, a result of -1 becomes ushort.MaxValue, meaning no weapon attack.
        ushort first = (ushort)attacks.NextWeapon(Records, NoWeapon, MeleeDistance, out _);
        if (first != ushort.MaxValue)
        {
            var record = Records.Item(attacks.Index(first));
            var template = Records.Template(CombatRecords.Word(record, CombatRecords.ItemType));
            tenths = (sbyte)Records.CharacterOf(actor)[CombatRecords.Blows];
            dice = (sbyte)template[TemplateDice];
            sides = (sbyte)template[TemplateSides];
            // Template and record bytes are read as signed, so 0xFF counts as -1.
            bonus = (sbyte)template[TemplateBonus] + (sbyte)record[CombatRecords.ItemEnchant];
        }
        else
        {
            // DUDE_C.C 0x4ebc0..0x4ec26: strength_modifier + ((template[13] * roll_dice(template[14]) + template[15]) * total_speed) / 10.
            var dice3 = World.Rules.WeaponDice(actor, 0);
            tenths = dice3.Blows;
            dice = dice3.Count;
            sides = dice3.Sides;
            bonus = dice3.Bonus;
        }
        // The count is shown in halves: 5 prints "2" followed by the half-blow mark, and 4 prints
        // "2" alone.
        string str = Number(tenths / 2);
        if ((tenths & 1) == 1)
        {
            str = BoundedText.Append(str, Data.Text(HalfBlow), PartLimit);
        }
        // Each part is bounded to 20 characters and the whole line to 80.
        header = BoundedText.Append(header, BoundedText.Append(str, Data.Text(Times), PartLimit), LineLimit);
        header = BoundedText.Append(header, BoundedText.Append(Number(dice), Data.Text(DiceMark), PartLimit), LineLimit);
        header = BoundedText.Append(header, BoundedText.Append(Number(sides), Data.Text(Plus), PartLimit), LineLimit);
        // The last number is the strength damage plus the template and weapon bonus.
        header = BoundedText.Append(header, Number(CombatStats.StrengthDamage(World.Objects, actor) + bonus), LineLimit);
        window.FormatText(x, y, Data.Text(Format), [0, 255, 254, window.TextColor, PartLimit, window.ShadeColor, header]);
    }

    /// <summary>
    /// Values are narrowed to 16 bits before printing, so 70000 prints as 4464.
    /// </summary>
    private static string Number(int value) => ((short)value).ToString(CultureInfo.InvariantCulture);
}
