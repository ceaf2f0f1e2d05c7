namespace DarkSun.Core.Scripting;

/// <summary>One registered region, kept as a script entry point rather than a delegate.</summary>
public readonly record struct TriggerRegistration(
    ushort Entry, short Chunk, short Key, short SecondKey,
    byte Width, byte Height, byte Priority, bool Persistent);
