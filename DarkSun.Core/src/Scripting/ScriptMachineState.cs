/*
 * Holds a script machine's mutable registers as a plain class with no behaviour: fixed-length
 * arrays for the instruction-pointer ring, if-truth, compare, context and parameter stacks, plus
 * scalar depths and flags. The arrays are init-only, so their contents change but the references
 * stay. ScriptControl repeats the ring and most scalars, but none of the other arrays, nor
 * ResultCell or ZeroFollowsString.
 */
using System.Collections.Generic;

namespace DarkSun.Core.Scripting;

#pragma warning disable CA1819 // Internal interpreter state is mutable by design.

/// <summary>
/// A script machine's registers: what one moment of it is ‚Äî its stacks
/// and the slot it is reading.
/// </summary>
internal sealed class ScriptMachineState
{
    /// <summary>
    /// Fifty entries, the same count as SavedIfDepths and SavedCompareDepths.
    /// </summary>
    public int[] IpRing { get; init; } = new int[50];
    public int Slot { get; set; }
    public int IfDepth { get; set; }
    public int CompareDepth { get; set; }
    public int ContextDepth { get; set; }
    public byte[] IfTruth { get; init; } = new byte[32];
    public int[] SavedIfDepths { get; init; } = new int[50];
    public bool[] CaseMatched { get; init; } = new bool[8];
    public int[] CompareValues { get; init; } = new int[8];
    public int[] SavedCompareDepths { get; init; } = new int[50];
    public int[] ContextChunks { get; init; } = new int[16];
    public ScriptCell ResultCell { get; set; }
    public int[] ContextTypes { get; init; } = new int[16];
    public int[] Parameters { get; init; } = new int[8];
    public ScriptCell[] ParameterCells { get; init; } = new ScriptCell[8];
    /// <summary>
    /// Starts empty; each entry pairs an int array with a ScriptCell array.
    /// </summary>
    public List<(int[] Parameters, ScriptCell[] Cells)> ParameterFrames { get; init; } = [];
    public bool Stopped { get; set; }
    public int InScript { get; set; }
    public bool Traced { get; set; }
    public byte LastOpcode { get; set; }
    public bool ZeroFollowsString { get; set; }
    public bool LockDoor { get; set; }
    public int ActiveChunk { get; set; }
    public int ActiveType { get; set; }
}

#pragma warning restore CA1819
