namespace DarkSun.Core.Scripting;

/// <summary>
/// A script machine rendered as one value.
/// </summary>
public sealed record ScriptControl(
    int[] IpRing,
    int Slot,
    int IfDepth,
    int CompareDepth,
    int ContextDepth,
    int ParameterDepth,
    bool Stopped,
    int InScript,
    bool Traced,
    byte LastOpcode,
    bool LockDoor,
    int ActiveChunk,
    int ActiveType,
    bool StorageDirty);
