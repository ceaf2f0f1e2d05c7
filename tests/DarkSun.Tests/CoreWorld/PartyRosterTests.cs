using System.Buffers.Binary;
using DarkSun.Core.Objects;

namespace DarkSun.Tests.CoreWorld;

public class PartyRosterTests
{
    /// <summary>The party walk of a search over three members (external id below zero) and an empty
    /// fourth row: a joined guest follows the third member, and the walk ends after the guest.</summary>
    [Fact]
    public void AJoinedGuestFollowsTheLastMemberThoughARowIsEmpty()
    {
        const int stride = 58;
        var combatants = new byte[PartyRoster.Size * stride];
        for (var member = 0; member < 3; member++)
            BinaryPrimitives.WriteInt16LittleEndian(combatants.AsSpan((member * stride) + 6), -1);
        var layout = new ObjectLayout(new short[ObjectLayout.Kinds * ObjectLayout.FieldCount],
            new byte[ObjectLayout.FieldCount], [0, stride, 0, 0, 0]);
        var store = new ObjectStore(layout, new byte[(PartyRoster.InitialGuestHandle + 1) * 3], [[], combatants, [], [], []]);
        store.SetEntry(PartyRoster.InitialGuestHandle, ObjectKind.Combatant, PartyRoster.Size);
        store.Party.GuestJoined = true;

        List<int> walk = [store.Party.Next(store, ObjectStore.NoObject)];
        while (walk[^1] != ObjectStore.NoObject) walk.Add(store.Party.Next(store, walk[^1]));

        Assert.Equal([0, 1, 2, PartyRoster.InitialGuestHandle, ObjectStore.NoObject], walk);
    }
}
