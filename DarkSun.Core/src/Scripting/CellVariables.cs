/*
 * Enums for script storage: cell kinds, cell widths in bytes, dialog kinds and variable kinds.
 */
namespace DarkSun.Core.Scripting;

public enum CellKind : byte
{
    Accumulator = 0,
    GlobalFlagByte = 1,
    LocalFlagByte = 2,
    GlobalWord = 3,
    LocalWord = 4,
    GlobalLong = 5,
    LocalLong = 6,
    Name = 7,
    GlobalString = 8,
    LocalString = 9,
    StringBuffer = 10,
    ObjectText = 11,
}

public enum CellWidth
{
    Byte = 1,
    Word = 2,
    Long = 4,
}

public enum DialogKind { Text, Menu, String, Close }

/// <summary>
/// These numbers differ from CellKind's: GlobalWord is 7 here but 3 there, so casting one enum to
/// the other would not keep the meaning.
/// </summary>
public enum VariableKind : byte
{
    LocalString = 1,
    LocalWord = 2,
    LocalLong = 5,
    GlobalString = 6,
    GlobalWord = 7,
    Name = 9,
    GlobalLong = 10,
    GlobalFlag = 13,
    LocalFlag = 14,
}
