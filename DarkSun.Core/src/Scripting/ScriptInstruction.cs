namespace DarkSun.Core.Scripting;

/// <summary>
/// A secondary instruction decoded once: its length, its typed operands, and the
/// source-visible word that belongs with it (variable text for pointer-name encodings,
/// the format strings for a line packet). Decoding does not run the record; the engine
/// stores this and executes the stored form.
/// </summary>
public sealed record ScriptInstruction(int Offset, int Length, byte Opcode,
    IReadOnlyList<int> Targets, (int Record, int Chunk)? GlobalCall,
    IReadOnlyList<string> Texts);
