using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// What a loaded bank needs before it runs: the visible records that are built
/// at once get their actors, the saved actors drop the animation and bitmap slots
/// of the session that saved them, and the tail places the combatants and loads
/// what the scene shows.
/// </summary>
public static class LoadRebuild
{
    /// <summary>One build the rebuild asked for, with the handle it got (-1 failed).</summary>
    public sealed record BuilderCall(int Template, int Record, int Handle, int Class, int Flags, int Result);

    // The flags a scene's own build passes: bits 1 and 2, as the region entry does.
    private const int BuildFlags = 0b000110;
    private const int ClassMask = 7, FirstBuiltClass = 6, FirstPlaced = 5, TileCenter = 8;

    /// <summary>Rebuilds a bank just read into the world, then runs the tail.</summary>
    public static void RestoreBank(GameWorld world, ActorBuilder builder, List<BuilderCall>? calls = null)
    {
        VisibleObjects visible = world.Resolver.Visible;
        ActorTable actors = world.Actors;
        for (int record = 0; record < visible.Count; record++)
        {
            VisibleRecord placed = visible.Get(record);
            if (placed.Owner >= 0)
            {
                if (placed.Owner >= ActorTable.Capacity) continue;
                // The saved slots named the old session's cache; the template's resource is
                // loaded again on the next materialise.
                actors.SetBitmapSlot(placed.Owner, -1);
                short template = actors.Template(placed.Owner);
                if (actors.Animation(placed.Owner) >= 0)
                    actors.SetAnimation(placed.Owner, template > 0 ? (short)-template : AnimationCache.Automatic);
                continue;
            }
            // Like the region entry, only portal icons and classes 6 and 7 are built at once; the
            // view builds the rest when it shows them.
            int built = -placed.Owner;
            if (!Portals.IsPortalIcon(built) && (placed.Flags & ClassMask) < FirstBuiltClass) continue;
            int handle = builder.Build(built, record, -1, placed.Flags & ClassMask, BuildFlags);
            calls?.Add(new BuilderCall(built, record, -1, placed.Flags & ClassMask, BuildFlags, handle));
        }
        RestoreTail(world);
    }

    /// <summary>
    /// The part of the rebuild that also runs without a snapshot: the combatants past the party
    /// stand again on the centres of their cached tiles, and the animations and bitmaps of the
    /// visible actors load.
    /// </summary>
    public static void RestoreTail(GameWorld world)
    {
        if (world.Map is not null)
        {
            for (int actor = FirstPlaced; actor < ActorTable.Capacity; actor++)
            {
                if (world.Objects.Entry(actor).Kind != ObjectKind.Combatant || world.Actors.VisibleIndex(actor) < 0) continue;
                var (x, y) = world.Actors.CachedPosition(actor);
                world.Placer.Place(actor, (ushort)((x >> 4 << 4) + TileCenter), (ushort)((y >> 4 << 4) + TileCenter));
            }
        }
        world.Engine.Animations.Rebuild();
        ActorBuilder? builder = world.Creation?.Builder;
        world.Bitmaps.LoadVisible(world.Resolver.Visible, template => builder?.TemplateBitmap(template));
    }

    /// <summary>After a whole game is restored, the view stands again on the selected actor, unpainted.</summary>
    public static void Invalidate(GameWorld world)
    {
        short selected = world.Registers.SelectedActor;
        if ((ushort)selected < ActorTable.Capacity) world.Engine.View.CenterOn(selected, 0);
    }
}
