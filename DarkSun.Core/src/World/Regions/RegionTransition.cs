using System;
using System.Collections.Generic;
using System.Linq;
using DarkSun.Core.Objects;
using DarkSun.Core.World.Combat;
using DarkSun.Core.Scripting;
namespace DarkSun.Core.World.Regions
{
    /// <summary>
    /// Leave the current region: let it stop by itself, write the party into the bank,
    /// save the scene, remove marked actors, rebuild the whole object set for the new
    /// region, and start its map script. The emulated half of this lives in
    /// <c>Engine.Reads.region_switch</c>.
    /// </summary>
    public sealed class RegionTransition
    {
        /// <summary>
        /// The game itself. Region object numbers are negative only inside the region
        /// bank; everywhere else — templates, dialog graphs, the master script — they
        /// are ordinary, and zero is the player. Script.cs bakes in number 2.
        /// </summary>
        private const int MasterScript = 2;

        /// <summary>
        /// The secret area. Entering it does not restore the rest of the party.
        /// </summary>
        private const int ArenaRegion = 42;

        /// <summary>Region ids run 0..99.</summary>
        private const int MaxRegion = 99;

        /// <summary>The actor's region byte when it is somewhere else.</summary>
        private const byte NoneMark = 0xFF;

        /// <summary>The value the leaving routine plants in an actor's region field.</summary>
        private const int MarkedExternalId = -1101;

        /// <summary>The actor class, the low three bits of its first flag byte.</summary>
        private const int ClassMask = 7;

        /// <summary>
        /// The portal class. At or above it the browser still places the actor in the
        /// region, but the picture is not part of it: the object heights stay zero and
        /// the clipping test's third term fails.
        /// </summary>
        private const int PortalClass = 6;

        /// <summary>The creation mode of Engine.Reads.region_switch.</summary>
        private const int CreateFlags = 0b000110;

        /// <summary>Party templates are numbered from here.</summary>
        private const int PartyTemplateBase = 300;

        /// <summary>The template field of a combatant record.</summary>
        private const int CombatTemplateField = 24;

        /// <summary>The size of an item record.</summary>
        private const int ItemStride = 21;

        private PartyTransfer? _transfer;

        public GameWorld World { get; }

        /// <summary>Absent under a fake read side; then Enter has nothing to save into.</summary>
        public IRegionBanks? Banks { get; set; }

        /// <summary>
        /// Where the region data lives: the realm, or a save shadowing it. Each Enter
        /// names its region, so nothing corrects this topic.
        /// </summary>
        public IRegionSource? Source { get; set; }

        /// <summary>The latest region's colour cycles. Read by start.c__601 in Setup.</summary>
        public RegionColourCycles ColourCycles { get; } = new();

        /// <summary>
        /// The region's file, by id. Region switches run start.c__601, which maps
        /// TILES.OBA and re-reads these in every switch, before the registry is serialised.
        /// </summary>
        public Func<int, byte[]>? ColourCycleData { get; set; }

        /// <summary>The music started on arrival, for hosts that start their own track.</summary>
        public Action<int>? ArrivalMusic { get; set; }

        public IColourCycleService? CycleService { get; set; }

        /// <summary>The shell: presentation and script changes of state.</summary>
        public IRegionHost? Host { get; set; }

        /// <summary>
        /// The game's opening: put the whole party on the map. Runs only when SetupGame
        /// found nothing to restore.
        /// </summary>
        public Action? NewParty { get; set; }

        /// <summary>
        /// The party's stay in the region banks: a party bank plus one chunk per
        /// visited region.
        /// </summary>
        public TransferArchive Archive { get; }

        /// <summary>For nfall_memory: the queued script loop, as (chunk, entry, type): the region's MAS chunk from entry 0.</summary>
        public Action<int, int, int>? Script { get; set; }

        /// <summary>This session's log.</summary>
        public Action<string>? Probe { get; set; }

        public RegionTransition(GameWorld world)
        {
            World = world;
            Archive = new TransferArchive();
        }

        /// <summary>The staged loading body: party banks plus one chunk per visited region.</summary>
        public PartyTransfer Transfer => _transfer ??= new PartyTransfer(World, Archive);

        public bool Enter(int region, int tileX, int tileY)
        {
            // Each argument is cut to 16 bits, wrapping out-of-range values: 65537 becomes 1.
            region = (short)region; tileX = (short)tileX; tileY = (short)tileY;
            GameWorld world = World;
            bool fresh = false;
            if (world.Engine.Host.CursorOverrideActive())
            {
                // IndGrabbedItem never clears itself, and SetCursorImage never switches back.
                Host!.GuestLeaves(world.Registers.SelectedActor);
            }

            RemoveMarked();
            // With options set, Scene puts the scene into mode 4. That is the only mode in which
            // the later Scene call loads anything, so this call must come first.
            Scene(region, 0, 1, 0);

            // Ends dialog without waiting — only prompts are left when the call comes.
            world.EndDialogs();
            Host!.Waiting();
            ForgetAnimations();

            // Failed always throws, so neither check returns false. Banks and Host must be set
            // before Enter, because they are used without a check.
            if (!Transfer.Outgoing(region, tileX, tileY))
                return Failed("The party could not be written into the working archive.");
            if (!Banks!.Serialize(world, world.Region))
                return Failed("The region could not be saved into the working archive.");
            Probe?.Invoke("serialized");

            // fr_1b96b: marked-for-removal visibles are scene geometry, not shutdown
            // residue, so they are removed before the scene script runs.
            VisibleObjects visible = world.Resolver.Visible;
            // Repeats only while record 5 carries bit 3 (0x08), so each Remove must eventually
            // clear that bit or the loop does not end.
            while ((visible.Records[5] & 8) != 0)
                world.Removal.Remove(0, 1, 0);

            // The new id is set before Restore, so the banks read the target region rather than
            // the one just saved.
            world.Region = (short)region;
            if (Banks!.Restore(world, region))
            {
                // fr_1b104 deliberately resets the restored region id to -1 before
                // downstream setup and rebuild; marking alone is insufficient.
                for (int i = 0; i < 250 * 5 && (visible.Get(i).Flags & 8) != 0; i++)
                    if (visible.Owner(i) is var o && o >= 0 && o < 320)
                        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(world.Actors.RecordBytes(o).Slice(15), -1);
            }
            else
            {
                fresh = true;
            }

            Probe?.Invoke("restored");
            int count = 0;
            while (count < 250 * 5 && (visible.Get(count).Flags & 8) != 0) count++;
            visible.Count = count;
            // Fresh setup happens only when Restore found no bank for the region. With incoming
            // set, the result is Transfer.Incoming's.
            bool placed = Scene(region, fresh ? 1 : 0, 0, 1);
            world.Engine.View.CenterOn(world.Registers.SelectedActor, 1);
            Probe?.Invoke("master");
            RunMaster(region);
            Probe?.Invoke("mastered");

            // fr_1be16: -1 only when the owner test at 1b1b6 fails for the whole party —
            // all four slots empty, or every occupant an actor being removed.
            if (!placed)
                Host!.Message($"No party member could be placed in region {region}.");
            return true;
        }

        private bool Failed(string text)
        {
            Host!.Message(text);
            // Never returns; the bool return type lets call sites write "return Failed(...)".
            throw new Scripting.ScriptFatalException(text);
        }

        /// <summary>LeavingScene's marked-actor sweep.</summary>
        private void RemoveMarked()
        {
            GameWorld world = World;
            // The sweep scans the actor table by identifying number; a marked actor's
            // class is derived from its flags, never from a list. RemoveOneActor goes
            // through the same checked routine a script-driven removal does.
            int actor = 0;
            while (true)
            {
                int a = world.Objects.Next(ref actor, MarkedExternalId);
                // 9999 ends the scan. Classes 6 and 7, the portal class and above, are never
                // removed here.
                if (a == 9999) break;
                if ((world.Actors.Flags(a) & 0b111) < 0b110)
                    world.Removal.Remove(world.Actors.VisibleIndex(a), 1, 0);
            }
        }

        /// <summary>fr_3d2a9: every actor's cached animation is cleared on leave.</summary>
        private void ForgetAnimations()
        {
            GameWorld world = World;
            VisibleObjects visible = world.Resolver.Visible;
            // The first five actors are skipped. Timed events are cancelled for every other actor,
            // even one without an animation.
            for (int actor = 5; actor < 320; actor++)
            {
                world.RemovalServices.CancelTimedEvents(actor);
                short animation = world.Actors.Animation(actor);
                if (animation >= 0 && world.Engine.Animations.Cache is { } cache)
                {
                    // A negative id marks an unloaded resource: resource 12 is kept as -12. Bit 6
                    // (0x40) of the visible flags is cleared with it.
                    world.Actors.SetAnimation(actor, (short)-cache.Resource(animation));
                    short record = world.Actors.VisibleIndex(actor);
                    var v = visible.Get(record); visible.Set(record, v with { Flags = (byte)(v.Flags & ~(1 << 6)) });
                }
            }
        }

        /// <summary>
        /// LoadUpRegion's scene setup: read the new region's TILES map and rebuild the
        /// visible population. Refreshes Map (+0x12): New restores the saved one for
        /// the cold boot and the restore path's caller sets it too.
        /// </summary>
        public bool Scene(int region, int fresh, int options, int incoming)
        {
            GameWorld world = World;
            bool restored = true;
            // Mode 0 only records the region; nothing is loaded or drawn.
            if (world.SceneMode == 0) { world.Region = (short)region; return true; }

            // OPEN without BACKGROUND.RMF defers the read to Main. OPEN with
            // BACKGROUND.RMF, executed before 42fac, suspends it for region 0.
            if (options != 0)
            {
                world.SceneMode = 4; world.WorldEnabled = false;
                world.Engine.Animations.Release(world.Resolver.Visible);
                Host!.SuspendScene(region); return true;
            }

            // Activation must display first; only an already inactive scene gets a
            // pending fresh setup here (...5f1e/...5f3e).
            if (world.SceneMode != 4) return true;
            world.Engine.View.ScrollStep = 8;
            world.Region = (short)region;
            Setup(region, fresh != 0, fresh != 0);

            // Without incoming, restored stays true.
            if (incoming != 0) restored = Transfer.Incoming(region);
            world.Engine.Animations.Rebuild();
            CreateActors();
            // fr_36e21 drops every visible's resource reference before LoadVisibleRes;
            // without this each switch's bitmap load adds a reference the clear never sees.
            ForgetBitmaps();
            LoadWalls(region);
            LoadVisibleBitmaps();

            // fr_15045 (Main, 0x3c8d5d) is the only draw of the scene; the browse and
            // inventory-open paths only clear 0x252 and save the background. Drawing from
            // here covers every route a region switch can take.
            Host!.RebuildScene(region, fresh != 0);
            world.WorldEnabled = true;
            world.SceneMode = 1; world.Engine.View.Pending = 1;
            world.Engine.Input.Set(1);
            return restored;
        }

        /// <summary>
        /// Regions 0..31, 32..50 and 51..99 carry separate cycle windows at 0x277/0x27f
        /// and song indices at 0xf38/0xf52/0xf6c.
        /// </summary>
        private void ReadRegionData(int region)
        {
            if (ColourCycleData is null) return;
            ColourCycles.Read(ColourCycleData(region));
            World.Engine.Music.Driver.RegionMusic = ColourCycles.MusicSlot;
            // Block needs at least 49 bytes and Cells at least 43, or Array.Copy throws.
            Array.Copy(ColourCycles.Block, 6, World.Engine.Music.CombatTable.Cells, 0, 43);
        }

        /// <summary>Repeats the arrival music when a scene is active.</summary>
        public void RepeatArrivalMusic()
        {
            if (World.SceneMode != 0) StartArrivalMusic();
        }

        private void StartArrivalMusic()
        {
            if (ColourCycleData is null || !World.Engine.Music.Enabled) return;
            byte song = World.Engine.Music.Driver.RegionMusic;
            if (ArrivalMusic is { } host) host(song);
            else Exercise.Observer?.Invoke("music", song.ToString());
        }

        private void StartColourCycles(int region)
        {
            if (ColourCycleData is null) return;
            for (int slot = 0; slot < 2; slot++)
            {
                ColourCycle c = ColourCycles.Cycle(slot);
                // Region cycles use service slots 4 and 5, clear of the scene cycles in 0..3. The
                // speed is divided by 10 as an integer: 25 gives 2, and anything under 10 gives 0.
                // A zero count stops the slot.
                if (c.Count > 0) CycleService!.Start(4 + slot, c.Start, c.Count, (ushort)(c.Speed / 10));
                else CycleService!.Stop(4 + slot);
            }
        }

        /// <summary>
        /// start.c__601: read the colour cycles, the music selection and the map routing.
        /// Wall heights (slot 0x16) get their own window.
        /// </summary>
        private void Setup(int region, bool fresh, bool clearMarks)
        {
            GameWorld world = World;
            ReadRegionData(region);
            StartArrivalMusic();
            VisibleObjects visible = world.Resolver.Visible;
            // Source must be set when clearMarks is true and a map exists. The map is replaced
            // only if a saved grid exists.
            if (clearMarks && world.Map != null)
            {
                RegionGrid? saved = Source!.Grid(region);
                if (saved != null) world.Map = saved;
            }
            // Clears bit 0x20 on tiles 0..97 in both directions.
            if (clearMarks && world.Map != null)
                for (int y = 0; y < 98; y++)
                    for (int x = 0; x < 98; x++)
                        RegionGrid.ClearFlag(world.Map, x, y, 0x20);

            // start.c__601 only touches .data's $dcc4..$dcd1 region — the 14 colour-cycle bytes
            // into the arrival scene's script. It writes .sdata nothing. The script's own run —
            // cycle_color_range — handles the fresh-setup gating.
            StartColourCycles(region);
            // Only a fresh setup rebuilds the party.
            if (!fresh) return;
            var party = new VisibleRecord[4];
            // The snapshot is taken before ReadPlacements changes the visible list. A slot without
            // a record keeps flags 0 and is skipped below.
            if (visible.Count != 0)
                for (int slot = 0; slot < 4; slot++)
                {
                    short record = world.Actors.VisibleIndex(slot);
                    if (record > -1) party[slot] = visible.Get(record);
                }
            bool wasFresh = visible.Count != 0;
            ReadPlacements(region);
            // When the visible list was empty before placements, NewParty builds the party and the
            // snapshot is unused.
            if (!wasFresh) { NewParty?.Invoke(); return; }
            short chosen = world.Registers.SelectedActor;
            byte[] templates = world.Objects.Pool(ObjectKind.Combatant);
            int stride = world.Objects.Layout.Stride(ObjectKind.Combatant);
            for (int slot = 0; slot < 4; slot++)
            {
                VisibleRecord record = party[slot];
                if ((record.Flags & 8) == 0) continue;
                int tx = record.X, ty = record.Y;
                if (chosen == slot || world.PlaceFollowers)
                    new CombatStart(world).FreeSpotNear(ref tx, ref ty);
                // The template is the int16 at byte 24 of the slot's combatant record plus 300: a
                // stored 2 gives template 302.
                int template = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(templates.AsSpan(slot * stride + 24)) + 300;
                // The slot is skipped when there is no creator or creation fails.
                if (world.Creation is not { } creation || creation.Create(template, slot, tx, ty, record.Z, 0b111, 0) == -1) continue;
                var kept = visible.Get(world.Actors.VisibleIndex(slot));
                // Sets the class bits to 7.
                visible.Set(world.Actors.VisibleIndex(slot),
                    kept with { Flags = (byte)(kept.Flags | 7) });
                byte moved = world.Actors.Flags(slot);
                // Bit 7 is cleared for the selected member, or for everyone when followers are
                // placed, and set for the rest.
                world.Actors.SetFlags(slot, chosen == slot || world.PlaceFollowers
                    ? (byte)(moved & 0x7F) : (byte)(moved | 0x80));
            }
        }

        /// <summary>
        /// start.c__601: the optional eight-byte placement block ($fac5) after the two
        /// cycle windows is additional visible-object choices. A tile-list entry indexes
        /// _DAT_0003:$0226.
        /// </summary>
        private void ReadPlacements(int region)
        {
            // Region 0 and ids above 99 never read placements.
            if (!World.Engine.Animations.CommandsEnabled || region <= 0 || region > MaxRegion) return;
            if (Source!.Placements(region) is {} data) World.Resolver.Visible.ReadPlacements(data);
        }

        /// <summary>loc_25e6e: create an actor for every visible record that needs one.</summary>
        private void CreateActors()
        {
            GameWorld world = World;
            VisibleObjects visible = world.Resolver.Visible;
            ActorBuilder? builder = world.Creation?.Builder;
            int record = 0;
            while (record < visible.Count && (visible.Get(record).Flags & 8) != 0)
            {
                VisibleRecord v = visible.Get(record);
                // An unbuilt record's owner is its template negated: owner -57 means template 57.
                int template = -v.Owner;
                bool portal = Portals.IsPortalIcon(template);
                // Only portal icons and classes 6..7 are built; other records keep their owner.
                if (!portal && (v.Flags & 7) < 6) { record++; continue; }
                if (visible.Get(record).Owner < 0 && builder is not null)
                {
                    int created = builder.Build(template, record, -1, v.Flags & 7, 0b000110);
                    // On failure the owner stays negative, so the record remains unbuilt.
                    if (created == -1) { Probe?.Invoke($"build failed: template {template} at visible {record}"); record++; continue; }
                    visible.SetOwner(record, (short)created);
                    if (portal && world.Objects.Entry(created).Kind is ObjectKind.Item)
                    {
                        int entry = world.Objects.Entry(created).Index;
                        // Byte 15 of the 21-byte item record: entry 3 reads byte 78.
                        byte templateFlags = world.Objects.Pool(ObjectKind.Item)[entry * 21 + 15];
                        const int OpenVariant = 1;
                        const int ClosedVariant = 2;
                        int variant = (templateFlags & 3) != 0 ? OpenVariant : ClosedVariant;
                        // The variant is chosen first. Afterwards bit 1 is copied into bit 0, so
                        // Footprint sees bit 0 set whenever bit 1 is.
                        if ((templateFlags & 2) != 0) templateFlags |= 1;
                        short animation = world.Actors.Animation(created);
                        if (world.Engine.Animations.Cache is { } cache && animation >= 0)
                            world.Engine.Animations.SetCommand(created, (byte)cache.Selector(animation, variant));
                        world.Engine.Portals.Footprint(world.Map, created, templateFlags);
                    }
                }
                record++;
            }

            for (int actor = 5; actor < 320; actor++)
                if (world.Objects.Entry(actor).Kind is ObjectKind.Combatant)
                {
                    var (savedX, savedY) = world.Actors.CachedPosition(actor);
                    // SetPositionFromSaved centres on the raw middle of the cached pair.
                    world.Placer.Place(actor, (ushort)((savedX >> 4 << 4) + 8), (ushort)((savedY >> 4 << 4) + 8));
                }
        }

        /// <summary>
        /// fr_36e21: before LoadVisibleRes runs, every visible's resource reference is
        /// dropped, actors' animation ids land negated and their SHP buffers close.
        /// </summary>
        private void ForgetBitmaps()
        {
            GameWorld world = World;
            VisibleObjects visible = world.Resolver.Visible;
            AnimationCache? cache = world.Engine.Animations.Cache;
            for (int i = 0; i < visible.Count; i++)
            {
                short owner = visible.Owner(i);
                if (owner < 0) continue;
                world.Actors.SetBitmapSlot(owner, -1);
                short animation = world.Actors.Animation(owner);
                if (animation > 0 && cache != null)
                    world.Actors.SetAnimation(owner, (short)-cache.Resource(animation));
            }
            // The cache is cleared only after the ids have been negated from it.
            cache?.Clear();
            world.Bitmaps.Clear();
        }

        /// <summary>
        /// load_visible.c__9dd: TILES[7][0] names the region's RMF wall copies — the same height
        /// bank the 0xcd colour points read from.
        /// </summary>
        private void LoadWalls(int region)
        {
            World.Bitmaps.LoadRegionWalls(region);
        }

        /// <summary>
        /// load_visible.c__9dd: five loops — party members (tag 0), the item visibles
        /// of the inventory-browse surfaces (tag 5), all actors (tag 10), the container
        /// snapshots and the container view grid (tag 8).
        /// </summary>
        private void LoadVisibleBitmaps()
        {
            ActorBuilder? builder = World.Creation?.Builder;
            World.Bitmaps.LoadVisible(World.Resolver.Visible,
                template => builder?.TemplateBitmap(template));
        }

        /// <summary>fn_21c68: DisplayScene, or a suspended scene whose Main deferred fresh setup.</summary>
        public void OpenScene(bool forceFresh)
        {
            GameWorld world = World;
            // 43223 reaches DrawScene even with no visible list at all; this returns after TILES only.
            VisibleObjects visible = world.Resolver.Visible;
            // In 42e7c both fresh-setup modes converge on start.c__601. Mode 2 without a visible
            // list is the intro's live path; it does not reach the 0x42150 search that creates
            // that list. After count 4, DAT_0003:$0223 is this game's arena scene byte.
            const int ArenaOpenScene = 1;
            // At most four visibles in region 42 shows the arena scene.
            if (visible.Count <= 4 && world.Region == ArenaRegion)
                world.Scenes.Show(ArenaOpenScene);

            // 42e7c, per raw template: a non-zero position with byte +28 still zero sets it to 1.
            byte[] templates = world.Objects.Pool(ObjectKind.Combatant);
            int stride = world.Objects.Layout.Stride(ObjectKind.Combatant);
            for (int slot = 0; slot < 4; slot++)
            {
                int o = slot * stride;
                // The byte at +28 becomes 1 only when the int16 at +6 is non-zero and the byte is
                // still zero.
                if (System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(templates.AsSpan(o + 6)) != 0
                    && (sbyte)templates[o + 28] == 0) templates[o + 28] = 1;
            }
            // The template fix-up above runs even when the scene is already open; everything below
            // runs only from mode 0.
            if (world.SceneMode != 0) return;   // fr_21e18 disables world input only
            bool fresh = visible.Count <= 4;
            world.SceneMode = 1; world.WorldEnabled = true;
            world.Engine.Animations.Rebuild();
            // fr_21ec2 (42e7c path) loads GameWorld.rgw; Activate uses the saved current name.
            LoadWalls(world.Region);
            // A forced open clears the map marks without a fresh party setup.
            Setup(world.Region, fresh, fresh || forceFresh);
            // The opening is over: a region entered later takes its party from the transfer.
            NewParty = null;
            CreateActors();
            LoadVisibleBitmaps();
            // The one draw of the scene, LoadUpRegion.c__15045.
            Host!.RebuildScene(world.Region, fresh);
            world.Engine.View.CenterOn(world.Registers.SelectedActor, 1);
            world.Engine.Input.Set(1);
            if (fresh) RunMaster(world.Region);

            // Restore restored saved presence/facing, but nested cache allocation can
            // replace actors; this pass re-faces and repaints them (fr_42e7c_3c).
            for (int actor = 0; actor < 4; actor++)
                if (world.Objects.Entry(actor).Kind is ObjectKind.Combatant)
                {
                    world.Registers.EventActor = (short)actor;
                    var (savedX, savedY) = world.Actors.CachedPosition(actor);
                    world.MovementHost.Moved(actor, (short)(savedX >> 4), (short)(savedY >> 4),
                        world.Registers.SelectedActor == actor ? (sbyte)0 : (sbyte)1);
                }
            StartSceneCycles();
        }

        /// <summary>
        /// Each entry is the service slot, first colour index, count and speed; slot 3 covers
        /// 0xF0..0xF8.
        /// </summary>
        private static readonly (int Slot, byte First, byte Count, ushort Speed)[] SceneCycles =
            { (0, 1, 5, 2), (1, 6, 5, 2), (2, 11, 5, 1), (3, 0xf0, 9, 2) };

        private void StartSceneCycles()
        {
            foreach (var (slot, first, count, speed) in SceneCycles) CycleService!.Start(slot, first, count, speed);
        }

        /// <summary>nfall_memory: per-region cleanup, then the queued script loop (subcode 2).</summary>
        public void RunMaster(int region)
        {
            GameWorld world = World;
            // The context is set even when no script is attached.
            world.Registers.RegionContext = (short)region;
            if (Script is null) return;

            // Region-local bindings dispatch before their successors are loaded.
            TriggerTable table = world.Triggers;
            // Tile and box triggers are emptied completely. The action lists below keep their
            // persistent entries.
            foreach (TriggerList list in new[] { TriggerList.MoveTile, TriggerList.DoorTile, TriggerList.MoveBox, TriggerList.DoorBox })
                table.Empty(list);
            foreach (TriggerList list in new[] { TriggerList.Use, TriggerList.Attack, TriggerList.Look,
                                          TriggerList.DoorAction, TriggerList.Talk })
                table.FlushNonPersistent(list);
            table.FlushNonPersistentTwoKey(TriggerList.UseWith);
            Script(region, 0, 2);
        }
    }

    // ============================================================ transfer

    /// <summary>
    /// The party's stay in the region banks: the party archive, plus one chunk per
    /// visited region, restored whole or carrying the current party across a load.
    /// </summary>
    public sealed class TransferArchive
    {
        private readonly Dictionary<(string Tag, int Region, int Id), byte[]> _chunks = new();

        public const string Actor = "ACTR";
        public const string Graph = "GRPH";

        /// <summary>The party's placement and inventory restored on entering each region.</summary>
        public const string Waiting = "RGTP";

        /// <summary>
        /// Only graph and waiting chunks are keyed by region; any other tag is stored under region
        /// 0, so one actor chunk per id serves every region. The bytes are copied, so later edits
        /// by the caller do not reach the stored chunk.
        /// </summary>
        public void Put(string tag, int region, int id, byte[] bytes) =>
            _chunks[(tag, tag == Graph || tag == Waiting ? region : 0, id)] = bytes.ToArray();

        /// <summary>
        /// Returns a copy, so changing the result leaves the stored chunk unchanged; null when
        /// absent.
        /// </summary>
        public byte[]? Get(string tag, int region, int id) =>
            _chunks.GetValueOrDefault((tag, tag == Graph || tag == Waiting ? region : 0, id))?.ToArray();

        public void Clear() => _chunks.Clear();

        /// <summary>Removes one chunk.</summary>
        public void Delete(string tag, int region, int id) => _chunks.Remove((tag, tag == Graph || tag == Waiting ? region : 0, id));

        // ----------------- the on-disk archive and its 8.3 file names

        /// <summary>
        /// The tag value of a chunk: 3 for the actor chunk, otherwise 'R' 'G' followed by the
        /// region in two upper-case hex digits, little-endian.
        /// </summary>
        public static uint TagValue(string tag, int region) =>
            tag == Actor ? 3u : (uint)(0x4752 | (HexDigit(region >> 4 & 0xF) << 16) | (HexDigit(region & 0xF) << 24));
        private static int HexDigit(int value) => value < 10 ? '0' + value : 'A' + value - 10;

        /// <summary>
        /// Every actor and graph chunk with its tag value, region-free for the actor chunk.
        /// Waiting chunks are not saved.
        /// </summary>
        public IEnumerable<(uint Tag, int Id, byte[] Bytes)> Saved() =>
            _chunks.Where(c => c.Key.Tag is Actor or Graph).Select(c => (TagValue(c.Key.Tag, c.Key.Region), c.Key.Id, c.Value));

        /// <summary>
        /// Takes back one saved chunk by its tag value: the actor tag, or a graph tag whose
        /// region digits are valid hex. Any other tag is declined.
        /// </summary>
        public bool Restore(uint tag, int id, byte[] bytes)
        {
            if (tag == 3) { Put(Actor, 0, id, bytes); return true; }
            // Bytes 0..1 must be "RG" and bytes 2..3 upper-case hex digits; 0x41324752 yields 2
            // and 10, so region 42. Lower-case digits are declined. An existing chunk under the
            // same key is overwritten.
            if ((tag & 0xFFFF) == 0x4752 && Hex(tag >> 16 & 0xFF) is int region1 && Hex(tag >> 24) is int region2)
            { Put(Graph, region1 << 4 | region2, id, bytes); return true; }
            return false;
        }
        private static int? Hex(uint c) => c switch { >= '0' and <= '9' => (int)c - '0', >= 'A' and <= 'F' => (int)c - 'A' + 10, _ => null };
    }
}
