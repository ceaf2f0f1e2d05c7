/*
 * Declares the script evaluator's surface, its library loader, a name-slot store, order-script
 * modes and the expression token set.
 */
namespace DarkSun.Core.Scripting;

public interface IScriptEvaluation
{
    int Accumulator { get; } ScriptVariables Variables { get; } IScriptNames Names { get; }
    void RunForResult(byte opcode); void ReadString();
    (int Value, ScriptCell? Cell) ReadComplex();
}

public interface IScriptLibrary
{
    byte[]? Load(int chunk, int type);
}

public interface IScriptNames
{
    int Read(int slot); void Write(int slot, int value);
}

public enum OrderScriptMode { Idle, Visibility }

/// <summary>
/// Tokens start at 128, so a byte below that is never a token. Variables fill 129 to 138, the
/// operators run from 209 to 223, and 224 is unused between BitClear and CloseParen.
/// </summary>
public enum ExpressionToken : byte
{
    Accumulator = 128,
    FirstVariable = 129,
    LastVariable = 138,
    LongLiteral = 139,
    OpcodeResult = 140,
    VariableKind13 = 141,
    VariableKind14 = 142,
    ByteLiteral = 143,
    WordLiteral = 144,
    NegatedWord = 145,
    InlineString = 146,
    Complex = 177,
    Add = 209,
    Subtract = 210,
    Multiply = 211,
    Divide = 212,
    And = 213,
    Or = 214,
    Equal = 215,
    NotEqual = 216,
    Greater = 217,
    Less = 218,
    GreaterOrEqual = 219,
    LessOrEqual = 220,
    BitAnd = 221,
    BitOr = 222,
    BitClear = 223,
    CloseParen = 225,
    OpenParen = 226,
}
