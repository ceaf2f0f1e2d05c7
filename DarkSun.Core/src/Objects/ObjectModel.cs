/*
 * Byte enums for link operations and object kinds; the script selectors Party and Any take the top
 * two positive 16-bit values.
 */
namespace DarkSun.Core.Objects;

public enum RdffOperation : byte
{
    Root = 1,
    Child = 2,
    Reference = 3,
    Chain = 4,
}

public enum ObjectKind : byte
{
    None = 0,
    Item = 1,
    Combatant = 2,
    Name = 3,
    Character = 4,
    ItemTemplate = 5,
}

public static class ScriptSelector
{
    public const int Party = 0x7ffe;
    public const int Any = 0x7fff;
}
