using System;

namespace DarkSun.Core.Cinematics;

/// <summary>
/// A dilation edge table.
/// </summary>
/// <remarks>
/// A left and a right edge per row, both starting at -1, with one slot past the
/// last row. Rows outside the table read -1 and ignore writes.
/// </remarks>
public sealed class EdgeTable
{
    public const int Rows = 200;

    private readonly short[] _left;
    private readonly short[] _right;

    public EdgeTable()
        : this(Rows)
    {
    }

    /// <summary>
    /// A table of the given number of rows, plus the slot past the last.
    /// </summary>
    public EdgeTable(int rows)
    {
        // rows + 1 slots: the default table holds rows 0 to 200.
        _left = new short[rows + 1];
        _right = new short[rows + 1];
        Array.Fill(_left, (short)-1);
        Array.Fill(_right, (short)-1);
    }

    /// <summary>
    /// The unsigned cast makes negative rows fail the bound check as well.
    /// </summary>
    public short Left(int row) => (uint)row < _left.Length ? _left[row] : (short)-1;

    public short Right(int row) => (uint)row < _right.Length ? _right[row] : (short)-1;

    public void SetLeft(int row, short value)
    {
        if ((uint)row < _left.Length)
        {
            _left[row] = value;
        }
    }

    public void Set(int row, short left, short right)
    {
        // Only the left bound is checked; both arrays always share one length.
        if ((uint)row < _left.Length)
        {
            _left[row] = left;
            _right[row] = right;
        }
    }

    public void SetRight(int row, short value)
    {
        if ((uint)row < _right.Length)
        {
            _right[row] = value;
        }
    }

    /// <summary>
    /// Copies rows 0 to rows-1 only, so the slot past the last is not copied. Rows past the other
    /// table read -1, and rows past this one are dropped.
    /// </summary>
    public void CopyFrom(EdgeTable other, int rows = Rows)
    {
        for (int row = 0; row < rows; row++)
        {
            Set(row, other.Left(row), other.Right(row));
        }
    }
}
