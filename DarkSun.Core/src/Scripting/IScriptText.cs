namespace DarkSun.Core.Scripting;

/// <summary>
/// The script's window on the player: what it prints, shows and asks. The opcodes govern
/// what the player can see, so none of it may be dropped silently.
/// </summary>
public interface IScriptText
{
    /// <summary>
    /// The text arrives as the script's raw bytes; nothing here picks an encoding, so each window
    /// decides how to render them.
    /// </summary>
    void Print(ReadOnlySpan<byte> text, int mode);

    void PrintValue(int value, int mode);

    void NewLine();

    void Continue();

    int YesNo();

    void ShowPicture(int picture);

    void ClearPicture();

    /// <summary>
    /// A span cannot be kept in a class field, so a window that keeps the menu line past this call
    /// must copy it first.
    /// </summary>
    void MenuLine(int line, ReadOnlySpan<byte> text);

    int MenuChoice();

    /// <summary>Whether the text told so far is shown to a player, so the end of the run
    /// waits until the player has clicked past it. False wherever the words were printed
    /// into the air or thrown away.</summary>
    bool EndShowsText => true;

    /// <summary>
    /// Ask the player to type a line and answer with what they typed, raw. A view that
    /// cannot ask — which is every view bar a player conversation — says so rather than
    /// handing back anything, because a caller needs the distinction between the line that
    /// was typed and the line that could not be reached.
    /// </summary>
    byte[] ReadLine() =>
        throw new ScriptUnsupportedException(
            "This text window cannot ask the player to type a line.");
}
