namespace DarkSun.Core.Scripting;

/// <summary>
/// The script's view of the text window: printing "END" and "CLOSE", waiting for a key, yes/no questions,
/// menu choices and line input raise and lower the matching dialog frames around the inner text output.
/// </summary>
internal sealed class DialogText(IScriptText inner, IScriptWorld world) : IScriptText
{
    /// <summary>Printing "END" opens the text frame around it only when the inner text shows it.</summary>
    public void Print(ReadOnlySpan<byte> text, int mode)
    {
        // Only the exact bytes END count, so any other text, including longer text that starts
        // with them, prints without a frame.
        if (text.SequenceEqual(End))
        {
            // Read once, so the frame is closed exactly when it was opened.
            var shows = inner.EndShowsText;
            if (shows)
            {
                world.OpenDialog(DialogKind.Text);
            }

            inner.Print(text, mode);
            if (shows)
            {
                world.CloseDialog(DialogKind.Text);
            }
        }
        else
        {
            inner.Print(text, mode);
            // CLOSE is printed first and then closes the Close frame, which this class never
            // opens.
            if (text.SequenceEqual(Close))
            {
                world.CloseDialog(DialogKind.Close);
            }
        }
    }

    public void PrintValue(int value, int mode) => inner.PrintValue(value, mode);
    public void NewLine() => inner.NewLine();

    /// <summary>The menu frame stays up while waiting for a key.</summary>
    public void Continue()
    {
        world.OpenDialog(DialogKind.Menu);
        inner.Continue();
        world.CloseDialog(DialogKind.Menu);
    }

    public int YesNo()
    {
        world.OpenDialog(DialogKind.Menu);
        var answer = inner.YesNo();
        world.CloseDialog(DialogKind.Menu);
        return answer;
    }

    public void ShowPicture(int picture) => inner.ShowPicture(picture);
    public void ClearPicture() => inner.ClearPicture();
    public void MenuLine(int line, ReadOnlySpan<byte> text) => inner.MenuLine(line, text);

    public int MenuChoice()
    {
        world.OpenDialog(DialogKind.Menu);
        var answer = inner.MenuChoice();
        world.CloseDialog(DialogKind.Menu);
        return answer;
    }

    public byte[] ReadLine()
    {
        // Line input uses the String frame, while the other prompts use the Menu frame.
        world.OpenDialog(DialogKind.String);
        var text = inner.ReadLine();
        world.CloseDialog(DialogKind.String);
        return text;
    }

    private static readonly byte[] End = "END"u8.ToArray();
    private static readonly byte[] Close = "CLOSE"u8.ToArray();
}
