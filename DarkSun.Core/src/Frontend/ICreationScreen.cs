/*
 * Drawing hooks that the character creation flow calls. Only ControlState and Changed must be
 * implemented; every other member defaults to doing nothing, and ReadName defaults to returning
 * null.
 */
namespace DarkSun.Core.Frontend;

public interface ICreationScreen
{
    void ControlState(int control, int state);
    void Changed();
    void WindowOpening(int slot, bool isNew) { }
    void DrawDie(int die) { }
    void OpeningPictures() { }
    void PicturesChanged() { }
    void WriteName(string name) { }
    string? ReadName() => null;
    void SheetFrame() { }
    void DrawClassMark(int cls, int y) { }
    void SheetPart(CreationSheetPart part) { }
    void SubWindow(CreationSubWindow which, bool open) { }
    void Present() { }
    void WindowClosing() { }
}

// Surface-less default: state assignments are accepted.
public sealed class NullCreationScreen : ICreationScreen
{
    /// <summary>
    /// One shared instance serves every caller, since the class holds no state.
    /// </summary>
    public static NullCreationScreen Instance { get; } = new();
    public void ControlState(int control, int state) { }
    public void Changed() { }
}
