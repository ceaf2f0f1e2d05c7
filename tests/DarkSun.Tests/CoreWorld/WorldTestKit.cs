using DarkSun.Core.Objects;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;

namespace DarkSun.Tests.CoreWorld;

/// <summary>An empty world: no layout fields, an empty catalogue of 521 handles, no pools.</summary>
internal static class WorldTestKit
{
    public static GameWorld NewWorld()
    {
        var layout = new ObjectLayout(new short[ObjectLayout.Kinds * ObjectLayout.FieldCount], new byte[ObjectLayout.FieldCount], new int[ObjectLayout.Kinds]);
        var objects = new ObjectStore(layout, new byte[(ObjectStore.ReferenceHandle + 1) * 3], new byte[ObjectLayout.Kinds][]);
        var actors = new ActorTable(new byte[ActorTable.Capacity * ActorTable.RecordSize]);
        return new GameWorld(objects, actors, new WorldRegisters(), new TriggerTable(GameWorld.TriggerCapacity), new LoggedScriptWorld(_ => { }))
        {
            Effects = new ActorEffects(new EffectTable(), UnportedEffectServices.Instance),
        };
    }
}
