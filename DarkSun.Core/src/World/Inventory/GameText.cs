using System;
using System.Text;

namespace DarkSun.Core.World.Inventory;

/// <summary>Small helpers for the game's C strings, which the dialogs read as 8-bit text.</summary>
public static class GameText
{
    public static string CString(ReadOnlySpan<byte> bytes)
    {
        // Cut at the first zero byte. Without one, the whole span is converted.
        int end = bytes.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? bytes : bytes[..end]);
    }
}
