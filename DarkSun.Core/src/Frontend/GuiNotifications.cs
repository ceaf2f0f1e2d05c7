/*
 * Wraps a control notification in an event-5 message for a handler. This happens only for the APFM
 * tag, a control with user data, and a status whose overlap with mask is positive as a signed
 * 16-bit value.
 */
namespace DarkSun.Core.Frontend;

public static class GuiNotifications
{
    public const int NotifyEvent = 5;
    public const int DataWords = 7;

    public static bool Send(string tag, GuiControlRecord? control, uint extra, ushort mask,
        ReadOnlySpan<ushort> data, Action<GuiMessage>? handler)
    {
        if (tag != "APFM" || control is null || control.UserData == 0)
            return false;
        if ((short)(control.Status & mask) <= 0)
            return false;
        if (data.Length > DataWords)
            throw new ArgumentException($"A notification copies {DataWords} words of data.", nameof(data));
        if (handler is null)
            return false;

        // Word 1 holds the control id, word 2 the mask, words 3-9 the zero-padded data, and words
        // 10 and 11 the low and high halves of extra.
        var words = new ushort[GuiMessage.Words];
        words[0] = NotifyEvent;
        words[1] = (ushort)control.Id;
        words[2] = mask;
        data.CopyTo(words.AsSpan(3));
        words[10] = (ushort)extra;
        words[11] = (ushort)(extra >> 16);
        handler(new GuiMessage(words));
        return true;
    }
}
