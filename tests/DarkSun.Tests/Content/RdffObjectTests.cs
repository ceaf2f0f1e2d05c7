using DarkSun.Content.Records;

namespace DarkSun.Tests.Content;

public class RdffObjectTests
{
    /// <summary>A chain whose typed combatant follows a combatant record that was already empty
    /// writes back as it was read: the typed data goes to its own record.</summary>
    [Fact]
    public void AnEmptyRecordBeforeTheTypedOneStaysEmpty()
    {
        var combatant = new byte[CombatantRecord.Size];
        combatant[0] = 12;
        "Tyr"u8.CopyTo(combatant.AsSpan(40));
        var chunk = RdffChain.Encode([
            new RdffRecord(1, 0, RdffRecord.CombatantType, 0, 0, []),
            new RdffRecord(1, 0, RdffRecord.CombatantType, 1, 0, combatant),
            new RdffRecord(RdffRecord.EndAction, 0, 0, 0, 0, [])]);

        var read = RdffObject.Read(3, chunk);

        Assert.Equal("Tyr", read.Combatant!.Combatant.Name);
        Assert.Equal(chunk, read.ToChunk());
    }
}
