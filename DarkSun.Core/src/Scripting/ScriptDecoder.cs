/*
 * Decodes a chunk of event script bytes into a list of instructions, each with its offset, length,
 * opcode, branch targets, an optional arithmetic pair and any texts. Decode resets the chunk's
 * read head and calls DecodeOne until the head reaches the chunk's length. DecodeOne reads an
 * opcode, looks up its operand layout and lets Operands walk expressions, strings, destinations
 * and the three inline layouts. These readers advance the shared head and may recurse into
 * Operands for nested instructions, all writing into one Found per instruction. A byte the grammar
 * rejects raises ScriptFatalException.
 */
using System.Text;

namespace DarkSun.Core.Scripting;

/// <summary>
/// Walks one event chunk instruction set using the ROM's opcode layout table.
/// </summary>
public sealed class ScriptDecoder
{
    // Operand layout characters: D .. destination, E .. expression,
    // S .. string.
    private static readonly string[] Layouts =
    [
        "", "EE", "E", "E", "E", "E", "E", "E", "E", "E", "EE", "EE", "E", "",
        "", "E", "EEE", "EE", "E", "E", "EE", "", "ED", "E", "E", "", "EE",
        "EEEE", "EEEE", "E", "E", "E", "EE", "EE", "EEEE", "S", "E",
        "EEEEEE", "", "EE", "EES", "E", "", "", "S", "EE", "E", "EEE", "E",
        "", "EE", "search", "E", "", "E", "EE", "", "EEEE", "EE", "E",
        "EEE", "E", "E", "E", "record", "E", "E", "E", "E", "E", "E", "",
        "menu", "EE", "", "EEE", "", "", "", "EE", "EE", "", "E", "", "E",
        "", "", "", "EEE", "EEE", "EE", "EE", "EEEE", "E", "EEEEE", "E",
        "", "", "E", "E", "E", "EEE", "EEE", "", "EEEEE", "EEEEE", "EEEEEEE",
        "EEEEEEE", "EEE", "EEE", "EEE", "EEE", "EEEE", "", "", "", "", "",
        "EE", "EE", "EE", "EE", "EE", "EE", "EE", "EE", "EE", "EE", "EE"
    ];
    /// <summary>
    /// Layout strings that replace the per-character walk with a dedicated reader; in the table
    /// they sit at opcodes 51, 64 and 72.
    /// </summary>
    private const string Search = "search";
    private const string Record = "record";
    private const string Menu = "menu";
    /// <summary>
    /// Opcode byte that ends a menu's entry list; MenuOperands consumes it.
    /// </summary>
    private const byte MenuEnd = 74;
    /// <summary>
    /// Byte that may precede a search field clause and, when it follows one, starts another.
    /// </summary>
    private const byte SearchNext = 83;

    // The engine's formula stack holds eight frames; exceeding it is a fault.
    private const int Frames = 8;

    /// <summary>
    /// Text recorded for an object-name string operand, which carries no bytes of its own.
    /// </summary>
    public const string NameText = "{name}";

    public ScriptDecoder(ReadOnlySpan<byte> fieldTypes)
    {
        // Copied, so later changes to the caller's buffer do not affect field type lookups during
        // search decoding.
        _fieldTypes = fieldTypes.ToArray();
    }

    private readonly byte[] _fieldTypes;

    /// <summary>
    /// Decodes every instruction of a chunk.
    /// </summary>
    public IReadOnlyList<ScriptInstruction> Decode(ScriptCode code)
    {
        ArgumentNullException.ThrowIfNull(code);
        List<ScriptInstruction> instructions = [];
        // Decoding always starts from the chunk's beginning, whatever the head held before.
        code.Ip = 0;
        while (code.Ip < code.Length)
        {
            ScriptInstruction instruction = DecodeOne(code);
            // Overrun is only detected after the whole instruction is read; one that ends exactly
            // at Length is kept and ends the loop.
            if (code.Ip > code.Length)
            {
                throw new ScriptFatalException($"Instruction at {instruction.Offset} runs past the chunk's end.");
            }

            instructions.Add(instruction);
        }

        return instructions;
    }

    /// <summary>
    /// Decodes the single instruction at the chunk's read head, advancing the
    /// head past it.
    /// </summary>
    public ScriptInstruction DecodeOne(ScriptCode code)
    {
        ArgumentNullException.ThrowIfNull(code);
        int offset = code.Ip;
        byte opcode = code.ReadByte();
        // One Found is shared by every nested walk for this instruction, so texts and targets from
        // inline sub-instructions land on the outer instruction.
        Found found = new();
        List<int?> operands = Operands(code, opcode, found);

        // For these opcodes the first expression operand (the second for 39) is a branch target;
        // it is kept only when that expression had a single part, since Expression returns null
        // otherwise.
        switch (opcode)
        {
            case 18:
            case 19:
            case 41:
            case 62:
            case 63:
            case 99:
            case 100:
                Normalize(found.Targets, operands[0]);
                break;
            case 39:
                Normalize(found.Targets, operands[1]);
                break;
        }

        (int Delta, int Operand)? arithmetic = opcode == 20 && operands[0] is { } declared && operands[1] is { } value
            ? (unchecked((short)value), declared)
            : null;
        // Opcode 20 gets an arithmetic pair when both operands are single-part: the second becomes
        // a signed 16-bit delta (65535 gives -1) and the first is kept as the operand. Length is
        // how far the head moved from offset.
        return new(offset, code.Ip - offset, opcode, found.Targets, arithmetic, found.Texts);
    }

    /// <summary>
    /// Reinterprets the value as unsigned 16-bit, so a word literal read as -16 is stored as 65520;
    /// null adds nothing.
    /// </summary>
    private static void Normalize(List<int> targets, int? value)
    {
        if (value.HasValue)
        {
            targets.Add(unchecked((ushort)value.Value));
        }
    }

    /// <summary>
    /// Walks one instruction's operands per its layout, descending into
    /// expressions and inline sub-instructions (<c>search</c>, <c>record</c>,
    /// <c>menu</c>) in encounter order.
    /// </summary>
    private List<int?> Operands(ScriptCode code, byte opcode, Found found)
    {
        List<int?> values = [];
        // Opcodes past the table's end get the empty layout and read no operand bytes.
        string layout = opcode < Layouts.Length ? Layouts[opcode] : "";
        // The three special layouts consume their bytes directly and return an empty list, so no
        // positional operand comes back for them.
        switch (layout)
        {
            case Search:
                SearchOperands(code, found);
                return values;
            case Record:
                // When the next two bytes are 0x80 then 0x00, nothing is consumed here, so those
                // bytes are read as the start of the next instruction.
                if (code.Peek(0) * 256 + code.Peek(1) == 32768)
                {
                    return values;
                }

                ComplexReference(code);
                Expression(code, found);
                return values;
            case Menu:
                MenuOperands(code, found);
                return values;
        }

        foreach (char kind in layout)
        {
            switch (kind)
            {
                case 'E':
                    values.Add(Expression(code, found));
                    break;
                case 'S':
                    String(code, found);
                    break;
                // Any other layout character, such as the D of opcode 22, is read as a
                // destination.
                default:
                    Destination(code);
                    break;
            }
        }

        return values;
    }

    /// <summary>
    /// The ROM's operand grammar. Tokens below 208 may carry a result-location
    /// bit (0x40); tokens below 128 are packed two-byte literals.
    /// </summary>
    private int? Expression(ScriptCode code, Found found)
    {
        // depth counts currently open frames; parts counts tokens read for this expression.
        int depth = 0;
        int parts = 0;
        int? result = null;
        while (true)
        {
            parts++;
            bool terminated = false;
            int first = code.ReadByte();
            // A first byte below 128 and the byte after it form a value from 0 to 32767, e.g. 0x12
            // 0x34 gives 4660.
            if (first < 128)
            {
                // Packed literal word.
                result = first * 256 + code.ReadByte();
            }
            else
            {
                // Below 208, bit 64 marks a result location: the token is reduced by 64 (0xC1
                // becomes 129) and variable tokens then skip one extra byte.
                bool resultLocation = first < 208 && (first & 64) != 0;
                if (resultLocation)
                {
                    first -= 64;
                }

                switch (first)
                {
                    // Tokens 209 to 223 always require another part to follow.
                    case >= 209 and <= 223:
                        terminated = true;
                        break;
                    case (int)ExpressionToken.OpenParen:
                        // The open token also requires another part; the eighth nested open
                        // throws, so at most seven frames are open at once.
                        if (++depth >= Frames)
                        {
                            throw new ScriptFatalException("Script expression nests more than eight frames.");
                        }
                        terminated = true;
                        break;
                    case (int)ExpressionToken.CloseParen:
                        if (--depth < 0)
                        {
                            throw new ScriptFatalException("Script expression closes a frame it did not open.");
                        }
                        break;
                    case >= 129 and <= 138:
                    case (int)ExpressionToken.VariableKind13:
                    case (int)ExpressionToken.VariableKind14:
                        // Variable tokens carry one index byte, or two when the result-location
                        // bit was set.
                        code.Ip += resultLocation ? 2 : 1;
                        break;
                    case (int)ExpressionToken.OpcodeResult:
                        // A nested instruction: its opcode byte follows, its operands are walked
                        // into the same Found and their values are dropped.
                        Operands(code, code.ReadByte(), found);
                        break;
                    case (int)ExpressionToken.LongLiteral:
                        // High word as signed 16-bit shifted up, plus the low word unsigned; high
                        // 0xFFFF and low 1 give -65535.
                        result = unchecked((short)((IInstructionStream)code).ReadWordBe() << 16) + ((IInstructionStream)code).ReadWordBe();
                        break;
                    case (int)ExpressionToken.ByteLiteral:
                        result = unchecked((sbyte)code.ReadByte());
                        break;
                    case (int)ExpressionToken.WordLiteral:
                        result = unchecked((short)((IInstructionStream)code).ReadWordBe());
                        break;
                    case (int)ExpressionToken.NegatedWord:
                        code.Ip += 2;
                        break;
                    case (int)ExpressionToken.InlineString:
                        String(code, found);
                        break;
                    case (int)ExpressionToken.Complex:
                        ComplexReference(code);
                        break;
                    case (int)ExpressionToken.Accumulator:
                        break;
                    default:
                        // The reported offset is that of the rejected token byte.
                        throw new ScriptFatalException($"Unknown script operand 0x{first:X2} at {code.Ip - 1}.");
                }
            }

            // After a token that requires more, the next part is read without looking ahead.
            if (terminated)
            {
                continue;
            }

            // Otherwise peek: a following 209–223 token, or byte 225 while a frame is open,
            // extends the expression; any other byte ends it and stays unread.
            int next = code.Peek(0);
            if ((next is >= 209 and <= 223)
                || (depth > 0 && next == 225))
            {
                continue;
            }

            break;
        }

        // Only a one-part expression yields a value; a literal, a 209–223 token and another
        // literal make three parts and return null, and a lone variable returns null too.
        return parts == 1 ? result : null;
    }

    private static void String(ScriptCode code, Found found)
    {
        // Text is read into a 300-byte buffer and cut at the first zero byte, each byte mapped to
        // one Latin-1 character.
        Span<byte> scratch = stackalloc byte[300];
        // An unrecognized kind byte is left unread and adds no text.
        switch ((StringOperandKind)code.Peek(0))
        {
            case StringOperandKind.ObjectName:
                code.Ip++;
                found.Texts.Add(NameText);
                break;
            case StringOperandKind.Bytes:
                code.Ip++;
                ScriptText.ReadBytes(code, scratch);
                found.Texts.Add(Encoding.Latin1.GetString(scratch[..scratch.IndexOf((byte)0)]));
                break;
            case StringOperandKind.Packed:
                code.Ip++;
                ScriptText.Unpack(code, scratch);
                found.Texts.Add(Encoding.Latin1.GetString(scratch[..scratch.IndexOf((byte)0)]));
                break;
        }
    }

    private static void Destination(ScriptCode code)
    {
        // Only the low seven bits count, then bit 64 marks a result location. E.g. 0x52 gives 82,
        // minus 64 is 18, so a complex reference follows; 0x05 just skips one more byte.
        int first = code.ReadByte() & 127;
        bool resultLocation = (first & 64) != 0;
        if (resultLocation)
        {
            first -= 64;
        }

        if (first >= 16)
        {
            ComplexReference(code);
            return;
        }

        code.Ip += resultLocation ? 2 : 1;
    }

    /// <summary>
    /// The complex-destination reference: a 16-bit ordinal, followed by a
    /// length byte and that many bytes unless the ordinal has its top bit set
    /// and is not one of the listed ordinals.
    /// </summary>
    private static void ComplexReference(ScriptCode code)
    {
        // E.g. 0x8001 ends after the two ordinal bytes; 0x8025 (37 when masked) and 0x0005 are
        // followed by a length byte, and a length of 3 means four more bytes in all.
        int ordinal = ((IInstructionStream)code).ReadWordBe();
        bool direct = ordinal >= 0x8000;
        if (direct)
        {
            int masked = ordinal & 0x7FFF;
            direct = masked is not (37 or 38 or 39 or 40 or 43 or 44);
        }

        if (direct)
        {
            return;
        }

        byte index = code.ReadByte();
        code.Ip += index;
    }

    /// <summary>
    /// Reads an expression, skips two bytes, then field clauses of a field byte and a test byte,
    /// each optionally preceded by byte 83; a clause's expression is read only when the test is a
    /// value test and the field's type reads one.
    /// </summary>
    private void SearchOperands(ScriptCode code, Found found)
    {
        Expression(code, found);
        code.Ip += 2;
        do
        {
            // A separator byte introduces another field.
            if (code.Peek(0) == SearchNext)
            {
                code.Ip++;
            }

            byte field = code.ReadByte();
            if (ScriptSearchSyntax.IsValueTest(code.ReadByte()) && ScriptSearchSyntax.ReadsExpression(FieldType(field)))
            {
                Expression(code, found);
            }
        } while (code.Peek(0) == SearchNext);
    }

    /// <summary>
    /// Throws instead of indexing past the table for a field number it does not cover.
    /// </summary>
    private byte FieldType(int field)
    {
        if (field >= _fieldTypes.Length)
        {
            throw new ScriptFatalException($"Object field {field} is outside the field type table.");
        }

        return _fieldTypes[field];
    }

    /// <summary>
    /// Reads a prefixed expression, then entries until byte 74, which it consumes; each entry is
    /// three expressions between optional prefixes, and the middle one is recorded as a branch
    /// target when single-part.
    /// </summary>
    private void MenuOperands(ScriptCode code, Found found)
    {
        TracePrefix(code, found);
        Expression(code, found);
        // The end check runs before each entry, so a 74 right after the first expression yields no
        // entries.
        while (code.Peek(0) != MenuEnd)
        {
            TracePrefix(code, found);
            Expression(code, found);
            Normalize(found.Targets, Expression(code, found));
            Expression(code, found);
            TracePrefix(code, found);
        }

        code.Ip++;
    }

    /// <summary>
    /// Consumes any leading instructions with opcode 35, 40, 46 or 75.
    /// </summary>
    private void TracePrefix(ScriptCode code, Found found)
    {
        // Each prefix is decoded as a full nested instruction into the same Found, so its texts
        // join the menu instruction's.
        while (code.Peek(0) is 35 or 40 or 46 or 75)
        {
            Operands(code, code.ReadByte(), found);
        }
    }

    /// <summary>
    /// Targets and texts collected while decoding one instruction, in
    /// encounter order.
    /// </summary>
    private sealed class Found
    {
        /// <summary>
        /// Branch targets, each stored as an unsigned 16-bit value.
        /// </summary>
        public List<int> Targets { get; } = [];
        public List<string> Texts { get; } = [];
    }
}
