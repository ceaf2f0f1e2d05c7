using DarkSun.Core.Objects;
using DarkSun.Core.World;

namespace DarkSun.Persistence;

/// <summary>
/// What follows a bank's tables into the world: the actors of the restored visible records are
/// built, the combatants put back where they stood, and their bitmaps loaded.
/// </summary>
public static class LoadRebuild
{
    /// <summary>The flags every rebuilt actor is built with, as the region scene's own build.</summary>
    private const int BuildFlags = 0b000110;

    /// <summary>One call of the builder and what it returned.</summary>
    public sealed record BuilderCall(int Template, int Record, int Handle, int Class, int Flags, int Result);

    /// <summary>
    /// Builds an actor for every visible record without one (its owner is the template negated),
    /// noting each call in <paramref name="calls"/>, then runs the tail.
    /// </summary>
    public static void RestoreBank(GameWorld world, ActorBuilder builder, List<BuilderCall>? calls = null)
    {
        VisibleObjects visible = world.Resolver.Visible;
        for (int record = 0; record < visible.Count; record++)
        {
            VisibleRecord v = visible.Get(record);
            // Empty records (flag 8 clear) and built ones are passed over.
            if ((v.Flags & 8) == 0 || v.Owner >= 0) continue;
            int created = builder.Build(-v.Owner, record, -1, v.Flags & 7, BuildFlags);
            calls?.Add(new BuilderCall(-v.Owner, record, -1, v.Flags & 7, BuildFlags, created));
            // A failed build leaves the owner negative, so the record stays unbuilt.
            if (created != -1) visible.SetOwner(record, (short)created);
        }
        RestoreTail(world);
    }

    /// <summary>
    /// The part that also runs for a region without a snapshot: every combatant back on the centre
    /// of its cached tile, then the visible records' bitmaps loaded afresh.
    /// </summary>
    public static void RestoreTail(GameWorld world)
    {
        for (int actor = 5; actor < 320; actor++)
            if (world.Objects.Entry(actor).Kind is ObjectKind.Combatant)
            {
                var (x, y) = world.Actors.CachedPosition(actor);
                world.Placer.Place(actor, (ushort)((x >> 4 << 4) + 8), (ushort)((y >> 4 << 4) + 8));
            }
        ActorBuilder? builder = world.Creation?.Builder;
        world.Bitmaps.Clear();
        world.Bitmaps.LoadVisible(world.Resolver.Visible, template => builder?.TemplateBitmap(template));
    }

    /// <summary>After a whole game is restored: the animations, bitmaps and view of the game
    /// before are dropped, so the scene that opens next loads its own.</summary>
    public static void Invalidate(GameWorld world)
    {
        world.Engine.Animations.Release(world.Resolver.Visible);
        world.Bitmaps.Clear();
        world.Engine.View.Pending = 1;
    }
}
