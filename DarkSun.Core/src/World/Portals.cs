using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The portal rule behind a door or gate icon being set to a state: it
/// updates the state bits in the item record, mirrors them to the paired
/// icon, and on a change of the open bit marks or clears the footprint in
/// the region grid and starts the open or closed animation; icons outside
/// the two ranges are left alone.
/// </summary>
public sealed class Portals
{
    private ObjectStore _objects;
    private ActorTable _actors;
    private ActorAnimations _animations;
    private IRequestHost _host;

    public Portals(ObjectStore objects, ActorTable actors, ActorAnimations animations, IRequestHost host)
    {
        _objects = objects;
        _actors = actors;
        _animations = animations;
        _host = host;
        // SetState does nothing while this is false.
        SceneActive = true;
    }

    public bool SceneActive {get; set;}

    // The item record holds the state in the low two bits of byte fifteen,
    // the locked mask above it, and the footprint's size in byte fourteen.

    private const int FirstPairedHandle = 5;
    private const int FootprintSizeOffset = 14;
    private const int StateOffset = 15;
    private const byte StateMask = 0x03;
    private const byte LockedMask = 0x0C;
    private const byte OpenBit = 0x01;
    private const byte OpenWithPairBit = 0x02;
    private const byte FootprintFlags = 0xC0;

    private const short NoAnimation = -32768;

    private const int SizeAcrossLimit = 10;
    private const int ClosedAnimation = 2;
    private const int OpenAnimation = 3;

    private const int FirstDoorIcon = 1130;
    private const int LastDoorIcon = 1180;
    private const int FirstGateIcon = 2051;
    private const int LastGateIcon = 2200;

    public void SetState(RegionGrid map, int actor, byte state, short force)
    {
        if (!SceneActive)
            return;

        int icon = _actors.Template(actor);
        // The unsigned cast also rejects negative templates.
        if ((ushort)_host.ResolveItemTemplate(actor) >= 9999
            || _actors.Animation(actor) == NoAnimation || !IsPortalIcon(icon))
            return;

        // The actor is materialized even when the lock check below then refuses the change.
        _animations.Materialize(actor);

        // The pair sits on the neighbouring odd or even icon.
        int pair = FindPair(icon % 2 == 0 ? icon - 1 : icon + 1);
        // FindPair returns 320 when no handle from 5 upward carries the pair icon.
        if (pair < 320)
            _animations.Materialize(pair);

        var record = ItemRecord(actor);
        byte flags = record[StateOffset];

        // A locked portal only yields to force.
        if ((flags & LockedMask) != 0 && force == 0)
            return;

        // Bit 1 of state sets both state bits, and 0 clears them. Any other state sets only the
        // open bit and keeps bit 1 as it was. The locked bits are never touched.
        byte opened = (state & OpenWithPairBit) != 0 ? (byte)(flags | StateMask)
            : state == 0 ? (byte)(flags & 0xFC)
            : (byte)(flags | OpenBit);
        record[StateOffset] = opened;
        // The pair gets the whole byte, including the actor's locked bits.
        if (pair < 320)
            ItemRecord(pair)[StateOffset] = record[StateOffset];

        // This compares the open bit as written with the byte as it was before the write, so
        // animation and footprint follow only a change.
        if (((opened ^ flags) & OpenBit) == 0)
            return;

        // Either open bit requests animation 3, otherwise 2.
        int requested = (state & (OpenBit | OpenWithPairBit)) != 0 ? OpenAnimation : ClosedAnimation;
        // The footprint follows the open bit as written.
        Footprint(map, actor, opened);
        _animations.SetCommand(actor, (byte)_host.AnimationSelector(_actors.Animation(actor), requested));
        if (pair < 320)
        {
            _animations.SetCommand(pair, (byte)_host.AnimationSelector(_actors.Animation(pair), requested));
            Footprint(map, pair, opened);
        }
    }

    public void Footprint(RegionGrid map, int actor, byte state)
    {
        if (_objects.Entry(actor).Kind != ObjectKind.Item)
            return;

        var (x, y) = _actors.CachedPosition(actor);
        int tileX = x >> 4;
        int tileY = y >> 4;
        // A size below 10 extends across that many extra tiles. From 10 on, the footprint is
        // vertical with depth size minus 10, so 12 gives one column of three rows.
        int size = (sbyte)ItemRecord(actor)[FootprintSizeOffset];
        int across = 0, deep = 0;
        bool vertical = (ushort)size >= SizeAcrossLimit;
        if (vertical)
            deep = size - SizeAcrossLimit;
        else
            across = size;

        // Both loops include their end, so size 0 covers one tile.
        for (int ax = 0; (ushort)ax <= (ushort)across; ax++)
        {
            for (int de = 0; (ushort)de <= (ushort)deep; de++)
            {
                if ((state & OpenBit) != 0)
                    RegionGrid.SetFlag(map, tileX + ax, tileY + de, FootprintFlags);
                else
                    RegionGrid.ClearFlag(map, tileX + ax, tileY + de, FootprintFlags);
            }
        }

        // After closing, the anchor tile is marked again unless the tile left of it, or above it
        // when vertical, is free and the footprint is a single tile long.
        if ((state & OpenBit) == 0
            && (RegionGrid.GetFlag40(map, vertical ? tileX : tileX - 1,
                vertical ? tileY - 1 : tileY) == 0 || (vertical ? deep : across) != 0))
            RegionGrid.SetFlag(map, tileX, tileY, FootprintFlags);
    }

    /// <summary>
    /// Both ranges include their ends.
    /// </summary>
    public static bool IsPortalIcon(int icon) => icon >= FirstGateIcon && icon <= LastGateIcon
        || icon >= FirstDoorIcon && icon <= LastDoorIcon;

    private int FindPair(int icon)
    {
        int handle = FirstPairedHandle;
        while (handle < 320 && _actors.Template(handle) != icon)
            handle++;
        return handle;
    }

    private Span<byte> ItemRecord(int actor)
    {
        byte[] items = _objects.Pool(ObjectKind.Item) ?? throw new ScriptFatalException("The item pool is not loaded.");
        int offset = _objects.Entry(actor).Index * _objects.Layout.Stride(ObjectKind.Item);
        // The unsigned cast also makes a negative offset fail.
        if ((uint)offset + _objects.Layout.Stride(ObjectKind.Item) > items.Length)
            throw new ScriptFatalException($"Handle {actor}'s item record lies outside the item pool.");
        return items.AsSpan(offset, _objects.Layout.Stride(ObjectKind.Item));
    }
}
