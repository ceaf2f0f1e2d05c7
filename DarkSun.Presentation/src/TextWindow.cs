using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DarkSun.Content.Graphics;
using DarkSun.Core.Scripting;
using DarkSun.Core.Text;

namespace DarkSun.Presentation;

/// <summary>
/// Input/presentation boundary for host-owned script-text state. The engine
/// decides when events occur; the host chooses windows, dialogs, consoles, etc.
/// </summary>
public interface ITextWindowInput
{
    /// <summary>Shows the text and waits until the player dismisses it.</summary>
    void WaitForDismiss(TextWindow window);

    /// <summary>Shows the menu; return the host's chosen item.</summary>
    int ChooseItem(TextWindow window);

    /// <summary>Shows the active text and reads a typed line.</summary>
    /// <exception cref="ScriptUnsupportedException">Non-interactive hosts must not invent text.</exception>
    byte[] ReadLine(TextWindow window)
        => throw new ScriptUnsupportedException("This host cannot ask the player to type a line.");

    /// <summary>The menu title changed.</summary>
    void TitleChanged(TextWindow window)
    {
    }

    /// <summary>The picture changed.</summary>
    void PictureChanged(TextWindow window)
    {
    }

    /// <summary>The windows were closed.</summary>
    void Closed(TextWindow window)
    {
    }
}

/// <summary>
/// Retained state of the script text window and its menu. The text buffer
/// holds at most 1023 bytes; the window keeps no GUI identifiers.
/// </summary>
public sealed class TextWindow : IScriptText
{
    /// <summary>
    /// One byte of BufferSize is always kept back, so the text holds at most 1023 bytes.
    /// </summary>
    public const int BufferSize = 1024, MaxItems = 10, TitleLength = 50,
        VisibleItems = 5, VisibleLines = 5;
    private const int MenuTopMask = 0xff;
    private const string DebugPrefix = "DEBUG";
    private static readonly byte[] End = "END"u8.ToArray();
    private static readonly byte[] Close = "CLOSE"u8.ToArray();
    private static readonly byte[] NewLineText = "\n"u8.ToArray();
    private static readonly byte[] ContinueTitle =
        Encoding.Latin1.GetBytes(OriginalText.Get(OriginalMessage.PressContinue)).ToArray();
    private static readonly byte[] ContinueItem = "Continue"u8.ToArray();
    private static readonly byte[] YesNoTitle =
        Encoding.Latin1.GetBytes(OriginalText.Get(OriginalMessage.AnswerYesNo)).ToArray();
    private static readonly byte[] Yes = "Yes"u8.ToArray();
    private static readonly byte[] No = "No"u8.ToArray();
    private readonly ITextWindowInput _input;
    private readonly List<byte> _buffer = new();
    private readonly List<byte[]> _items = new();
    private bool _nextLineIsTitle;

    public TextWindow(ITextWindowInput input)
        => _input = input ?? throw new ArgumentNullException(nameof(input));

    public byte[] Shown { get; private set; } = Array.Empty<byte>();
    public int TopLine { get; private set; }
    public bool TextVisible { get; private set; }
    public bool MenuVisible { get; private set; }
    public int Picture { get; private set; }

    /// <summary>Raw buffered text bytes.</summary>
    public IReadOnlyList<byte> Buffer => _buffer;
    public bool EndShowsText => _buffer.Count > 0;
    public byte[] Title { get; private set; } = Array.Empty<byte>();
    public IReadOnlyList<byte[]> Items => _items;
    public int MenuTop { get; private set; }
    public int MenuPage { get; private set; }

    public bool IsYesNo => Encoding.Latin1.GetString(Title)
        .Equals(OriginalText.Get(OriginalMessage.AnswerYesNo), StringComparison.OrdinalIgnoreCase);

    /// <summary>CLOSE closes all, END shows the text, otherwise the text is appended.</summary>
    public void Print(ReadOnlySpan<byte> text, int mode)
    {
        // Only exact matches act as commands, and commands are never appended.
        if (text.SequenceEqual(Close)) { CloseAll(); return; }
        if (text.SequenceEqual(End))
        {
            // The host waits, and the buffer is cleared, only when there is text that is not debug
            // text. Otherwise the buffer is kept.
            if (Display())
            {
                _input.WaitForDismiss(this);
                _buffer.Clear();
            }
            return;
        }
        Append(text);
    }

    /// <summary>Appends an integer in decimal.</summary>
    public void PrintValue(int value, int mode)
        => Append(Encoding.Latin1.GetBytes(value.ToString(CultureInfo.InvariantCulture)));

    public void NewLine() => Append(NewLineText);

    /// <summary>Shows a continue menu.</summary>
    public void Continue()
    {
        AddLine(ContinueTitle);
        AddLine(ContinueItem);
        ShowMenu();
    }

    /// <summary>Shows a yes/no menu; returns 1 for yes, otherwise 0.</summary>
    public int YesNo()
    {
        AddLine(YesNoTitle);
        AddLine(Yes);
        AddLine(No);
        // Items are numbered from one. Yes is 1, and every other answer, including No, gives 0.
        return ShowMenu() == 1 ? 1 : 0;
    }

    public void ShowPicture(int picture)
    {
        Picture = picture;
        _input.PictureChanged(this);
    }

    public void ClearPicture()
    {
        Picture = 0;
        _input.PictureChanged(this);
    }

    /// <summary>Adds a menu line; the first line after a menu is shown sets the title.</summary>
    public void MenuLine(int line, ReadOnlySpan<byte> text) => AddLine(text);

    public int MenuChoice() => ShowMenu();

    /// <summary>
    /// The host shows the active text and reads a line; the windows are
    /// closed afterwards.
    /// </summary>
    public byte[] ReadLine()
    {
        // The windows close even when the host throws, for example a host that cannot read typed
        // input.
        try { return _input.ReadLine(this); }
        finally { CloseWindows(); _input.Closed(this); }
    }

    /// <summary>Sets the title or adds an item; at most ten items, long items are cut to 49 bytes.</summary>
    public void AddLine(ReadOnlySpan<byte> text)
    {
        // Once ten items are held, every further line is dropped, a title included.
        if (_items.Count >= MaxItems) return;
        if (_nextLineIsTitle)
        {
            _nextLineIsTitle = false;
            byte[] title = text[..Math.Min(text.Length, TitleLength)].ToArray();
            // The host is told only when the title really changes.
            if (!title.AsSpan().SequenceEqual(Title)) { Title = title; _input.TitleChanged(this); }
            return;
        }
        // An item longer than 50 bytes is cut to 49, while an item of exactly 50 bytes stays
        // whole.
        _items.Add(text.Length > TitleLength ? text[..49].ToArray() : text.ToArray());
    }

    /// <summary>Shows the text and the menu, then clears both and returns the choice.</summary>
    public int ShowMenu()
    {
        // Because this is set first, the first line added after the menu becomes the next menu's
        // title.
        _nextLineIsTitle = true;
        ShowText();
        MenuVisible = true;
        MenuTop = 0;
        int answer = _input.ChooseItem(this);
        // The title survives; the text and items do not.
        _buffer.Clear();
        _items.Clear();
        return answer;
    }

    /// <summary>Maps a visible slot to a one-based item number, or 0.</summary>
    public int Choose(int slot) => slot is < 0 or >= VisibleItems || MenuTop + slot >= _items.Count ? 0 : MenuTop + slot + 1;

    /// <summary>Pages the menu back for a negative direction, otherwise forward.</summary>
    public void PageMenu(int direction)
    {
        if (direction < 0) MenuPage = Math.Max(0, MenuPage - 5);
        else
        {
            MenuPage += 5;
            // Paging forward stops at the last five items. With 12 items, page 5 would become 10,
            // which is clamped to 7.
            if (_items.Count - 5 < MenuPage) MenuPage = Math.Max(0, _items.Count - 5);
        }
        MenuTop = MenuPage & MenuTopMask;
    }

    // Only an in-range top line is committed.
    public void Scroll(int lines, int lineCount)
    {
        int next = TopLine + lines;
        if (next >= 0 && next < lineCount) TopLine = next;
    }

    public bool CanScrollUp => TopLine > 0;
    public bool CanScrollDown(int lineCount) => lineCount - 1 > TopLine + VisibleLines - 1;
    public bool CanPageUp => MenuTop > 0;
    public bool CanPageDown => _items.Count - VisibleItems > MenuTop;

    private void Append(ReadOnlySpan<byte> text)
    {
        // A full buffer remains unchanged.
        int available = Math.Max(0, BufferSize - 1 - _buffer.Count);
        _buffer.AddRange(text[..Math.Min(text.Length, available)].ToArray());
    }

    private bool Display()
    {
        // END hides the menu only when it has no items.
        if (_items.Count == 0 && MenuVisible) MenuVisible = false;
        return ShowText();
    }

    private bool ShowText()
    {
        // Text starting with the debug prefix is not shown.
        if (_buffer.Count >= DebugPrefix.Length
            && Encoding.Latin1.GetString(_buffer.Take(DebugPrefix.Length).ToArray())
                .Equals(DebugPrefix, StringComparison.OrdinalIgnoreCase))
            return false;
        // A window that is already visible is refreshed even when empty, and every show resets the
        // top line.
        if (TextVisible || _buffer.Count > 0)
        {
            TextVisible = true;
            Shown = _buffer.ToArray();
            TopLine = 0;
        }
        return _buffer.Count > 0;
    }

    private void CloseAll()
    {
        CloseWindows();
        _items.Clear();
        Picture = 0;
        _input.Closed(this);
    }

    private void CloseWindows()
    {
        TextVisible = false;
        MenuVisible = false;
        Shown = Array.Empty<byte>();
        _buffer.Clear();
        // After closing, the next added line becomes a title.
        _nextLineIsTitle = true;
    }
}
