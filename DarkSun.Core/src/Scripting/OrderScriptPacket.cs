namespace DarkSun.Core.Scripting;

/// <summary>The values an order delivers to a script: its entry point, the chunk it lives in,
/// a selector, and whether it came from the master.</summary>
public readonly record struct OrderScriptPacket(ushort Entry, short Chunk, short Selector, bool FromMaster);
