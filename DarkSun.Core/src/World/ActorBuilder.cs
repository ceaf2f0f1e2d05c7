using System.Buffers.Binary;
using DarkSun.Core.Objects;

namespace DarkSun.Core.World;

/// <summary>
/// Builds the actor of a template: takes a handle (a free actor handle when none is
/// given), instantiates the template's records into it unless an object already stands
/// there, and writes the actor record from the template's definition, the visible
/// record it belongs to, its animation and its bitmap.
/// </summary>
public sealed class ActorBuilder(ObjectStore objects, ActorTable actors, VisibleObjects visible, CatalogFreeLists freeLists,
    OrderSlotResolver resolver, IResourceSource resources, RdffInstantiator instantiator, ActorAnimationBinding binding,
    ActorAnimations animations, AnimationCache cache, RecordPools pools, IReclaimer reclaimer)
{
    private const int Failed = -1;
    private const int NoHandle = 9999;
    // The definition: flags, anchor and height in bytes 0 to 3, the bitmap word at 12.
    private const int DefinitionBitmap = 12, DefinitionSize = 14;

    /// <summary>
    /// The handle of the built actor, or -1. A template without records of its own builds a
    /// purely visual actor with no object.
    /// </summary>
    public int Build(int template, int visibleIndex, int handle, int placementClass, int flags)
    {
        bool taken = handle < 0;
        if (taken)
        {
            handle = freeLists.Pop(CatalogList.Actors);
            // One drop of the visible objects of this class and below, then one more try.
            if (handle == NoHandle)
            {
                reclaimer.DropVisible(placementClass, 0, 0);
                handle = freeLists.Pop(CatalogList.Actors);
            }
            if (handle == NoHandle) return Failed;
        }
        if ((uint)handle >= ActorTable.Capacity) return Failed;
        if (objects.Entry(handle).Kind == ObjectKind.None
            && instantiator.Instantiate(handle, template, (byte)placementClass) == RdffInstantiator.Failed)
        {
            if (taken) resolver.Release(handle);
            return Failed;
        }

        actors.Fill(handle, 255);
        Span<byte> record = actors.RecordBytes(handle);
        byte[] definition = resources.Read(ResourceKind.Definition, template);
        bool defined = definition is { Length: >= DefinitionSize };
        record[ActorRecordLayout.Flags] = defined ? (byte)(definition[0] & (ActorFlags.Alternate | ActorFlags.Hidden)) : (byte)0;
        actors.SetAnchor(handle, defined ? (sbyte)definition[1] : (sbyte)0, defined ? (sbyte)definition[2] : (sbyte)0);
        BinaryPrimitives.WriteUInt16LittleEndian(record[ActorRecordLayout.BitmapId..], (ushort)TemplateBitmap(template));
        actors.SetTemplate(handle, (short)template);
        actors.SetBitmapSlot(handle, -1);
        actors.SetBitmapFrame(handle, 0);
        actors.SetAnimationState(handle, 0);
        actors.SetAnimationTick(handle, animations.Clock);
        actors.SetCommand(handle, 0);
        actors.SetVisibleIndex(handle, (short)visibleIndex);
        // A record already listed gives the position and takes the actor as its owner.
        if ((uint)visibleIndex < (uint)visible.Count)
        {
            VisibleRecord placed = visible.Get(visibleIndex);
            actors.SetCachedPosition(handle, placed.X, placed.Y);
            record[ActorRecordLayout.Height] = (byte)placed.Z;
            ActorCreation.RecalculateSpriteOrigin(record);
            visible.SetOwner(visibleIndex, (short)handle);
        }
        else
        {
            record[ActorRecordLayout.Height] = defined ? definition[3] : (byte)0;
        }
        binding.Bind(handle, template);
        return handle;
    }

    /// <summary>The bitmap the template's definition names, 0 for none.</summary>
    public int TemplateBitmap(int template)
        => resources.Read(ResourceKind.Definition, template) is { Length: >= DefinitionSize } definition
            ? BinaryPrimitives.ReadUInt16LittleEndian(definition.AsSpan(DefinitionBitmap))
            : 0;
}
