/*
 * Evaluates a byte-coded script expression strictly left to right with no operator precedence,
 * keeping one running value per parenthesis frame. Evaluate reads tokens from the instruction
 * stream and turns each operand token into an int. It folds that int into the current frame
 * through Apply, using the operator stored for that frame; operator tokens only record which
 * operation the next operand will use. After each operand it peeks one byte to decide whether the
 * expression goes on, and it also reports the last variable, string buffer or complex cell it saw.
 * IScriptObjects lists the object and text services an evaluation may draw on.
 */
using DarkSun.Core.Objects;

namespace DarkSun.Core.Scripting;

/// <summary>
/// Evaluates script expressions: operand tokens, the operator words above 208, and parentheses nested up to
/// eight frames.
/// </summary>
public static class ExpressionEvaluator
{
    /// <summary>
    /// Frame 0 is the outermost expression, so at most seven parentheses can be open at once.
    /// </summary>
    private const int Frames = 8;

    /// <summary>The value and the variable it evaluated to, which some callers must be able to write back to.</summary>
    public static (int Value, ScriptCell Cell) Evaluate(IInstructionStream code, IScriptEvaluation machine)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(machine);
        // operation[f] holds the operator pending in frame f, with 0 meaning none; for 0, Apply
        // returns the operand, so the first operand of a frame simply becomes its value.
        var operation = new int[Frames];
        var value = new int[Frames];
        var frame = 0;
        // Stays the accumulator unless a variable, inline string or complex operand supplies a
        // cell; each later one replaces it, so the result names the last cell read, not
        // necessarily the one that produced the value.
        var cell = ScriptCell.Accumulator;
        while (true)
        {
            var descend = false;
            var operating = false;
            var operand = 0;
            var lead = code.ReadByte();
            if (lead < 128)
            {
                // Bytes below 128 start a two-byte big-endian literal, e.g. 0x01 0x2C gives 300.
                operand = (lead << 8) + code.ReadByte();
            }
            else
            {
                var prefix = 0;
                // Leads 192 to 207 are the tokens 128 to 143 shifted up by 64; the 64 goes to
                // VariableResolver as part of the kind, so 193 resolves kind 65 while 129 resolves
                // kind 1.
                if (lead is >= 192 and < 208)
                {
                    lead -= 64;
                    prefix = 64;
                }

                switch ((ExpressionToken)lead)
                {
                    // Records the operator for the next operand without applying anything; descend
                    // skips the end-of-expression peek because an operand must follow.
                    case >= ExpressionToken.Add and <= ExpressionToken.BitClear:
                        operation[frame] = lead;
                        descend = true;
                        operating = true;
                        break;

                    case ExpressionToken.LongLiteral:
                        // The high word is sign-extended and the low word added, e.g. 0x0001 then
                        // 0x0002 gives 65538.
                        operand = (unchecked((short)code.ReadWordBe()) << 16) + code.ReadWordBe();
                        break;

                    case ExpressionToken.OpcodeResult:
                        machine.RunForResult(code.ReadByte());
                        operand = machine.Accumulator;
                        break;

                    case ExpressionToken.ByteLiteral:
                        // Sign-extended, so 0xFF yields -1.
                        operand = (sbyte)code.ReadByte();
                        break;

                    case ExpressionToken.WordLiteral:
                        operand = unchecked((short)code.ReadWordBe());
                        break;

                    case ExpressionToken.NegatedWord:
                        operand = -unchecked((short)code.ReadWordBe());
                        break;

                    case ExpressionToken.VariableKind13 or ExpressionToken.VariableKind14:
                    case var _ when lead is >= 129 and <= 138:
                        (operand, var placed) = VariableResolver.Resolve(
                            code, prefix + (lead & 0x7F), machine.Variables, machine.Names);
                        cell = placed ?? cell;
                        break;

                    case ExpressionToken.InlineString:
                        // The machine reads the text; the expression itself sees 0, and the string
                        // buffer becomes its cell.
                        machine.ReadString();
                        operand = 0;
                        cell = new ScriptCell(CellKind.StringBuffer, 0);
                        break;

                    case ExpressionToken.Complex:
                        (operand, var addressed) = machine.ReadComplex();
                        cell = addressed ?? cell;
                        break;

                    case ExpressionToken.Accumulator:
                        operand = machine.Accumulator;
                        break;

                    case ExpressionToken.OpenParen:
                        // Opening a frame still applies that frame's operation to operand 0 below;
                        // when that operation is cleared, this sets the new frame's value to 0
                        // before its contents are read.
                        if (++frame >= Frames)
                        {
                            throw new ScriptFatalException("Script expression nests more than eight frames.");
                        }

                        descend = true;
                        break;

                    case ExpressionToken.CloseParen:
                        // The inner frame's value becomes an operand of the enclosing frame,
                        // combined there by the operator that was pending before the parenthesis.
                        operand = value[frame];
                        if (--frame < 0)
                        {
                            throw new ScriptFatalException("Script expression closes a frame it did not open.");
                        }

                        break;

                    default:
                        throw new ScriptFatalException($"Unknown script operand 0x{lead:X2}.");
                }
            }

            if (!operating)
            {
                // Example: 2 + 3 * 4 gives 5 after the 3 and then 20 after the 4, since there is
                // no precedence.
                value[frame] = Apply(operation[frame], value[frame], operand);
                operation[frame] = 0;
            }

            if (descend)
            {
                continue;
            }

            var after = code.Peek(0);
            // A following operator, or a closing parenthesis inside a frame, continues the expression.
            if (after is >= 209 and <= 223 || (frame > 0 && after == 225))
            {
                continue;
            }

            return (value[0], cell);
        }
    }

    private static int Apply(int op, int value, int operand)
    {
        // C# division truncates toward zero, e.g. -7 / 2 gives -3; int.MinValue / -1 would throw
        // OverflowException, whereas the negation path wraps and returns int.MinValue. Logical and
        // comparison operators yield 1 or 0, and BitClear removes the operand's bits from the
        // value.
        return (ExpressionToken)op switch
        {
            ExpressionToken.Add => value + operand,
            ExpressionToken.Subtract => value - operand,
            ExpressionToken.Multiply => value * operand,
            // Division by -1 negates.
            ExpressionToken.Divide => operand == 0 ? throw new ScriptFatalException("Script divides by zero.")
                : operand == -1 ? -value : value / operand,
            ExpressionToken.And => value != 0 && operand != 0 ? 1 : 0,
            ExpressionToken.Or => value != 0 || operand != 0 ? 1 : 0,
            ExpressionToken.Equal => value == operand ? 1 : 0,
            ExpressionToken.NotEqual => value != operand ? 1 : 0,
            ExpressionToken.Greater => value > operand ? 1 : 0,
            ExpressionToken.Less => value < operand ? 1 : 0,
            ExpressionToken.GreaterOrEqual => value >= operand ? 1 : 0,
            ExpressionToken.LessOrEqual => value <= operand ? 1 : 0,
            ExpressionToken.BitAnd => value & operand,
            ExpressionToken.BitOr => value | operand,
            ExpressionToken.BitClear => value & ~operand,
            _ => operand,
        };
    }
}

/// <summary>Object and text support the expression may need.</summary>
public interface IScriptObjects
{
    /// <summary>
    /// Implementations supply these eight members; FieldAddressSet defaults to true and
    /// InlineMemory defaults to throwing ScriptUnsupportedException.
    /// </summary>
    int Find(int id);
    int Read(int obj, ReadOnlySpan<byte> fields);
    void Write(int obj, ReadOnlySpan<byte> fields, int value);
    byte FieldType(int field);
    int Search(ObjectSearchQuery query);
    byte[] NameString(int obj);
    int NextWithExternalId(int start, int id);
    byte[] InlineText(int address);

    /// <summary>False when the object system has no address for object fields.</summary>
    bool FieldAddressSet => true;

    /// <summary>Writable memory behind an inline object address, for by-reference text arguments.</summary>
    Memory<byte> InlineMemory(int address) => throw new ScriptUnsupportedException(
        "This object system has no inline field memory.");
}
