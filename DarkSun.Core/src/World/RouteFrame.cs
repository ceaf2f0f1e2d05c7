using System;

using DarkSun.Core.Scripting;

namespace DarkSun.Core.World;

/// <summary>
/// The words the path service's frame is laid out by: twenty two-word snapshot entries, thirty nine-word plan nodes,
/// then the route and the output at eighty three-word stops apiece, laid end to end.
/// </summary>
public sealed class RouteFrame
{
    /// <summary>
    /// Words 0 to 39 hold snapshots and 40 to 309 the plan (30 nodes of 9). Words 310 to 549 hold
    /// the route and 550 to 789 the output, for 790 in all.
    /// </summary>
    public short[] Words { get; } = new short[Length];

    public ref short Plan(int node, int word) => ref Word(PlanAt + (node * 9) + word);

    public ref short Route(int node, int word) => ref Word(RouteAt + (node * 3) + word);

    public ref short Output(int node, int word) => ref Word(OutputAt + (node * 3) + word);

    public ref short Snapshot(int entry, int word) => ref Word((entry * 2) + word);

    /// <summary>
    /// Only the frame as a whole is bounds-checked. A node index past its table reads into the next
    /// table without error.
    /// </summary>
    private static int Index(int word)
    {
        return (uint)word < Length
            ? word
            : throw new ScriptFatalException($"The path service's frame has no word {word}.");
    }

    public const int NodeWords = 3, PlanWords = NodeWords * 3, SnapshotCapacity = 20, PlanCapacity = 30;
    public const int RouteCapacity = 80;
    public const int SnapshotAt = 0;
    public const int PlanAt = SnapshotCapacity * 2;
    public const int RouteAt = PlanAt + (PlanCapacity * PlanWords);

    public const int OutputAt = RouteAt + (RouteCapacity * NodeWords);
    public const int Length = OutputAt + (RouteCapacity * NodeWords);

    private ref short Word(int word) => ref Words[Index(word)];
}
