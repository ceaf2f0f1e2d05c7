/*
 * Edits text held in one byte array as a gap buffer. Bytes before the gap sit in Data[0..First),
 * bytes after it sit in Data[Last+1..Capacity), and the gap runs from First to Last inclusive.
 * Command dispatches numbered operations that insert, delete, move the gap and set flags, while
 * CopyOut and Load move text through a GapTransfer. The constructor leaves First and Last at zero,
 * so inserts do nothing until command 8 or 6 sets up the gap.
 */
namespace DarkSun.Core.Text;

/// <summary>
/// A gap buffer over the bytes of a text store, driven by numbered commands.
/// </summary>
public sealed class GapBuffer
{
    public byte[] Data { get; private set; }

    /// <summary>Buffer length in logical bytes.</summary>
    public ushort Capacity { get; set; }

    /// <summary>First gap position.</summary>
    public short First { get; set; }

    /// <summary>Last gap position, already one before the following written byte.</summary>
    public short Last { get; set; }

    public short Word10 { get; set; }

    public short Word12 { get; set; }

    /// <summary>Command flags; bit 1 and bit 2 are set and cleared by commands.</summary>
    public ushort Flags { get; set; }

    public GapBuffer(byte[] data)
    {
        Data = data;
        // Array lengths above 65535 wrap.
        Capacity = unchecked((ushort)data.Length);
    }

    /// <summary>Opcodes 5 and 6 require a transfer.</summary>
    public int Command(int operation, int value = 0, GapTransfer? transfer = null)
    {
        // Only the low 16 bits select the command; unlisted numbers do nothing, and every command
        // returns 0.
        var op = unchecked((ushort)operation);
        switch (op)
        {
            case 4:
                Data = [];
                Capacity = 0;
                // Assigns rather than ORs, so bit 2 is cleared as well.
                Flags = 2;
                Reset();
                break;
            case 8:
                Reset();
                break;
            case 9:
                Flags |= 4;
                break;
            case 10:
                Flags &= unchecked((ushort)~4);
                break;
            case 1:
                Flags |= 2;
                break;
            case 2:
                Flags &= unchecked((ushort)~2);
                break;
            case 0:
                // Inserts only while First and Last differ; the byte at Last always stays in the
                // gap, so at most Capacity - 1 text bytes fit.
                if ((ushort)(Last - First) != 0)
                {
                    Data[First] = unchecked((byte)value);
                    First++;
                }
                break;
            case 11:
                MoveGap(-1);
                break;
            case 12:
                MoveGap(1);
                break;
            case 13:
                // Widening the gap forward deletes the byte just after it; command 14 deletes the
                // byte just before it in the same way.
                if ((ushort)(Last + 1) < Capacity) Last++;
                break;
            case 14:
                if ((short)(First - 1) >= 0) First--;
                break;
            case 5:
                CopyOut(transfer ?? throw new ArgumentNullException(nameof(transfer)));
                break;
            case 6:
                Load(transfer ?? throw new ArgumentNullException(nameof(transfer)));
                break;
            case 15:
                // Moves the gap so it starts at text position value, e.g. with First 5 and value
                // 2, three bytes move across to the left.
                MoveGap(unchecked((short)(value - First)));
                break;
        }
        return 0;
    }

    private void Reset()
    {
        First = 0;
        Word10 = 0;
        Word12 = 0;
        // An empty buffer's gap spans the whole array.
        Last = unchecked((short)(Capacity - 1));
    }

    private void CopyOut(GapTransfer transfer)
    {
        ushort next = 0;
        ushort logical = 0;
        short bufferPointer;
        short i = 0;
        short limit = First;
        do
        {
            bufferPointer = i;
            for (; bufferPointer < limit; ++bufferPointer)
            {
                // logical counts text positions with the gap skipped, so Start and Length select a
                // range of text, e.g. text abcdef with Start 2 and Length 3 copies cde.
                if (transfer.Start <= logical && next < transfer.Length)
                {
                    transfer.Data[next++] = Data[bufferPointer];
                }
                ++logical;
            }

            // The second pass covers the text after the gap.
            i = unchecked((short)(Last + 1));
            limit = unchecked((short)Capacity);
        }
        while (Capacity > unchecked((ushort)bufferPointer));

        // A NUL follows the copied bytes, so transfer.Data needs room for Length + 1 bytes when
        // the range is full.
        transfer.Data[next] = 0;
    }

    private void Load(GapTransfer transfer)
    {
        Array.Copy(transfer.Data, Data, Math.Min(transfer.Length, Capacity));
        First = unchecked((short)transfer.Length);
        Last = unchecked((short)(Capacity - 1));
        // Example: Capacity 10 with abc loaded gives First 3 and Last 9; moving back leaves First
        // 0, Last 6 and abc in Data[7..9], with the gap at the text start.
        MoveGap(unchecked((short)-Capacity));
    }

    public void MoveGap(int amount)
    {
        var target = unchecked((short)amount);
        while (target != 0)
        {
            // step is +1 or -1; each iteration carries one byte across the gap.
            var magnitude = (short)(target < 0 ? -target : target);
            var step = (short)(target / magnitude);
            var boundary = First;
            var gapLast = Last;
            var from = step > 0 ? gapLast + 1 : boundary - 1;
            // At either end of the text the move stops, and the rest of the amount is dropped.
            if (boundary + step < 0 || unchecked((ushort)(gapLast + step)) >= Capacity)
            {
                return;
            }

            target -= step;
            // Moving right carries the byte after the gap to its start; moving left carries the
            // byte before it to its end.
            if (step > 0) Data[boundary] = Data[from];
            else Data[gapLast] = Data[from];
            First = unchecked((short)(boundary + step));
            Last = unchecked((short)(gapLast + step));
        }
    }
}
