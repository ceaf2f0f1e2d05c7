namespace DarkSun.Core.Scripting;

/// <summary>
/// Accounting for nested script execution.
/// </summary>
/// <param name="Chunk">The entered chunk.</param>
/// <param name="Entry">The entry offset within the chunk.</param>
/// <param name="Type">The chunk stream's type.</param>
/// <param name="OuterChunk">The chunk being left, when one is active.</param>
/// <param name="OuterContextDepth">The context depth of the chunk being left.</param>
/// <param name="OuterSlot">The slot of the chunk being left.</param>
/// <param name="OuterIp">The instruction pointer of the chunk being left.</param>
public sealed record NestedRun(
    int Chunk,
    int Entry,
    int Type,
    int OuterChunk,
    int OuterContextDepth,
    int OuterSlot,
    int OuterIp);
