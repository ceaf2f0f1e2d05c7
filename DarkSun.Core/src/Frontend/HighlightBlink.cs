/*
 * Drives a blink cycle for an edit box highlight from repeated Tick calls. Mode 1 lasts OnDuration
 * ticks and mode 2 lasts OffDuration ticks. At each switch a fourteen-byte message is queued: kind
 * 4, length 14, the value 204, and the new state (0 when entering mode 2, 1 when entering mode 1),
 * with the remaining bytes zero.
 */
using System;
using System.Buffers.Binary;

namespace DarkSun.Core.Frontend;

public sealed class HighlightBlink
{
    public const short MessageKind = 4;
    public const short MessageLength = 14;
    public const short MessageSecond = 204;

    private readonly GuiEboxHighlight _highlight;
    private readonly InputQueue _queue;

    public HighlightBlink(
        GuiEboxHighlight highlight,
        InputQueue queue)
    {
        _highlight = highlight ?? throw new ArgumentNullException(nameof(highlight));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
    }

    public short OnDuration { get; set; }
    public short OffDuration { get; set; }
    public ushort Counter { get; set; }
    public short Paused { get; set; }

    public int Tick()
    {
        if (_highlight.Mode == 0 || Paused != 0)
            return 0;

        // The count goes up before the comparison, so an OnDuration of 3 switches on the third
        // counted tick.
        Counter++;
        short state = 0;
        // A nonzero mode other than 1 or 2 matches neither case and posts a state-0 message on
        // every tick.
        switch (_highlight.Mode)
        {
            case 1:
                if (Counter < (ushort)OnDuration)
                    return 0;
                Counter = 0;
                _highlight.Mode = 2;
                state = 0;
                break;
            case 2:
                if (Counter < (ushort)OffDuration)
                    return 0;
                Counter = 0;
                _highlight.Mode = 1;
                state = 1;
                break;
        }

        byte[] message = new byte[MessageLength];
        BinaryPrimitives.WriteInt16LittleEndian(message, MessageKind);
        BinaryPrimitives.WriteInt16LittleEndian(message.AsSpan(2), MessageLength);
        BinaryPrimitives.WriteInt16LittleEndian(message.AsSpan(4), MessageSecond);
        BinaryPrimitives.WriteInt16LittleEndian(message.AsSpan(6), state);
        _queue.Append(message);
        return 0;
    }
}
