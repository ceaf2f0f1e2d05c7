/*
 * Springs a trap by creating a trap actor at the centre of a tile. If the actor is an item the
 * party does not bypass, the code plays its animation. It then rolls damage for every party member
 * in range and in sight. Non-items and finished traps both remove the actor's visible object and
 * flush pending deaths, returning 0. A bypass returns 1 and leaves the actor in place.
 */
using DarkSun.Core.World.Combat;
using DarkSun.Core.World.Powers;
using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Resting;

/// <summary>Place a trap at a tile (445:0004BF90). This routine supplies the actor mask,
/// the damage masks taken from the item's power bytes, the dice count and the area.</summary>
public sealed class Traps
{
    readonly GameWorld world;
    SkillChecks? skills;

    public Traps(GameWorld world)
    {
        this.world = world;
    }

    public GameWorld World => world;
    public SkillChecks Skills => skills ??= new SkillChecks(world);
    public ITrapHost? Host { get; set; }

    const int TrapClass = 6;
    const int TrapFlags = 7;
    const int TileCenter = 8;
    const int AnimationEntry = 34;
    const int PartyMask = 0x01;
    const int TrapSkill = 2;
    const int BypassItemFlag = 128;
    const int TrapSource = 2;
    const int Cycles = 1;
    static readonly ushort[] DamageMasks = [0x0001, 0x0002, 0x0010, 0x0080];

    /// <summary>Returns 0 when no actor was created.</summary>
    public int Spring(short template, int tileX, int tileY)
    {
        var kind = template < 0 ? (short)-template : template;
        // Each tile is 16 pixels, plus 8 to reach the centre, so tile (3, 5) becomes pixel (56,
        // 88).
        short x = (short)((tileX << 4) + TileCenter);
        short y = (short)((tileY << 4) + TileCenter);
        short actor = (short)(world.Creation ?? throw new DarkSun.Core.Scripting.ScriptUnsupportedException(
            "The world has no actor creation.")).Create(kind, -1, x, y, 0, TrapClass, TrapFlags);
        if (actor == -1)
        {
            world.Deaths.Flush();
            return 0;
        }
        var (actorKind, entry) = world.Objects.Entry(actor);
        // Anything but an item vanishes at once.
        if (actorKind != ObjectKind.Item)
            return Finish(actor);

        var record = world.CombatRecords.Item(entry);
        // The trap is bypassed when the trap skill check returns 1. It is also bypassed when the
        // selected actor has Detect Traps and bit 7 of byte 15 is clear.
        bool bypass = Skills.Check(32766, TrapSkill, 0) == 1 ||
            (world.Rules.HasEffect(world.Registers.SelectedActor, (int)EffectKind.DetectTraps)
                && (record[15] & BypassItemFlag) == 0);
        if (bypass) return 1;

        // Byte 15 packs the dice count in bits 0–2, the area in bits 3–4 and the damage-mask
        // choice in bits 5–6. For example, 0x4B gives 3 dice, area 1 and mask 0x0010.
        int b = record[15];
        int count = b & 7;
        int area = (b >> 3) & 3;
        var mask = DamageMasks[(b >> 5) & 3];

        var victims =
            world.Combat.Nearby((short)tileX, (short)tileY, PartyMask, area, needSight: true);
        world.Engine.Animations.SetCommand(actor,
            (byte)world.Engine.Host.AnimationSelector(world.Actors.Animation(actor), AnimationEntry));
        Host!.WaitAnimation(actor, Cycles);

        foreach (var (victim, _) in victims)
        {
            // Each victim gets a separate roll of count six-sided dice. The hit carries twice the
            // roll, while the raw roll is passed as the damage value.
            int raw = Dice.Roll(world.Random.Next, count, 6);
            var damage = (ushort)raw;
            world.Powers.ApplyToTarget(new PowerHit((short)victim, actor, -1, mask, (ushort)(raw * 2),
                0, 0, 0, 99, PartyMask, TrapSkill, false), ref damage);
        }
        return Finish(actor);
    }

    int Finish(short actor)
    {
        world.Removal.Remove(world.Actors.VisibleIndex(actor), 1, 0x00010001u);
        world.Deaths.Flush();
        return 0;
    }
}
