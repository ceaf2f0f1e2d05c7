using System;
using System.Text;

namespace DarkSun.Presentation;

/// <summary>
/// Hands a formatter's controls their arguments one at a time, in order.
/// An argument of the wrong kind, or one past the end of the list,
/// throws rather than being guessed at.
/// </summary>
public sealed class FormatArguments
{
    private readonly object[] _values;
    private int _next;

    public FormatArguments(params object[] values)
    {
        _values = values;
    }

    /// <summary>Reads the next argument as a 16-bit word.</summary>
    public ushort Word()
    {
        // Short and sbyte sign-extend, so -1 becomes 0xFFFF. An int throws even when its value is
        // small.
        return Next() switch
        {
            short s => (ushort)s,
            ushort u => u,
            byte b => b,
            sbyte sb => (ushort)sb,
            char c => c,
            var value => throw Mismatch("a word", value),
        };
    }

    /// <summary>Reads the next argument as a full 32-bit value.</summary>
    public uint Long()
    {
        // An int of -1 becomes 0xFFFFFFFF. Shorts are not accepted here.
        return Next() switch
        {
            int i => (uint)i,
            uint u => u,
            var value => throw Mismatch("a long", value),
        };
    }

    /// <summary>
    /// Reads the next argument as text, given either as bytes or as a
    /// string.
    /// </summary>
    public byte[] Text()
    {
        return Next() switch
        {
            byte[] bytes => bytes,
            string text => Encoding.Latin1.GetBytes(text),
            var value => throw Mismatch("a text", value),
        };
    }

    private object Next()
    {
        if (_next >= _values.Length)
        {
            throw new InvalidOperationException(
                "The format controls read more arguments than were given.");
        }

        // The argument is consumed before its kind is checked. A mismatch still advances past it.
        return _values[_next++];
    }

    private static InvalidOperationException Mismatch(string wanted, object? found)
    {
        return new InvalidOperationException(
            $"A format control wanted {wanted} but the argument is {found?.GetType().Name ?? "null"}.");
    }
}
