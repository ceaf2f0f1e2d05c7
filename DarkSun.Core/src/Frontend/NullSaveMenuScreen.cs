namespace DarkSun.Core.Frontend;

/// <summary>The headless screen: no visuals, but the edit box keeps its text so the flow runs.</summary>
public sealed class NullSaveMenuScreen : ISaveMenuScreen
{
    /// <summary>
    /// Starts empty. SetEditText and GetEditText round-trip this field, so a flow reads back
    /// exactly the text it set.
    /// </summary>
    private string _edit = "";
    public void Opened(bool load) { }
    public void Closed() { }
    public void ControlState(int control, int state) { }
    public void SlotText(int slot, string caption) { }
    public void SetEditText(string text) => _edit = text;
    public string GetEditText() => _edit;
    public void FocusEdit() { }
    public void Refresh() { }
}
