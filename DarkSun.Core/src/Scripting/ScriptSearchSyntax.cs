namespace DarkSun.Core.Scripting;

/// <summary>The syntax rules of the object search opcode as predicates, shared by
/// the interpreter and its test double.</summary>
internal static class ScriptSearchSyntax
{
    /// <summary>The first test whose search expression is a value test.</summary>
    public const byte FirstValueTest = 4;

    /// <summary>The last such test.</summary>
    public const byte LastValueTest = 6;

    /// <summary>Tests 4 through 6 are the “has field X with value Y” tests.</summary>
    public static bool IsValueTest(byte test) => test is >= FirstValueTest and <= LastValueTest;

    /// <summary>Field types 16, 18, 19 and 20 are reads, not indices; every other field type
    /// takes the unsigned-byte index form.</summary>
    public static bool ReadsExpression(byte fieldType) =>
        fieldType is 16 or 18 or 19 or 20;
}
