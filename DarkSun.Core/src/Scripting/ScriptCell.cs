namespace DarkSun.Core.Scripting;

/// <summary>The read, write, conditional-write and accumulate encodings all take an address
/// cell: an inline name plus which half of that word to work on. The cell is a unit; the
/// width of each access happens only when a caller asks for a word or a long.</summary>
public readonly record struct ScriptCell(CellKind Kind, int Index)
{
    /// <summary>GetScript runs a script outright and writes nothing to an addressed
    /// cell; an opcode that offers no address reads and writes here instead, which no
    /// real script addressed (DS Prog:5204).</summary>
    public static readonly ScriptCell Accumulator = new(CellKind.Accumulator, 0);
}
