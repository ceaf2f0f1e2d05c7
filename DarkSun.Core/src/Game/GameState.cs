namespace DarkSun.Core.Game;

using System.Collections.Generic;
using DarkSun.Core.Scripting;

/// <summary>Snapshot of the game: region, party, item pool and script variables.</summary>
public sealed record GameState(
    int Region,
    IReadOnlyList<PartyMember> Party,
    IReadOnlyList<PoolItem> Items,
    ScriptVariables Variables)
{
    /// <summary>
    /// Neither limit is checked by this record, so Party and Items can hold any count.
    /// </summary>
    public const int PartySize = 4;       // active party size
    public const int ItemPoolSize = 400;  // item-pool capacity
}
