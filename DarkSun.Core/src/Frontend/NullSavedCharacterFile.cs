namespace DarkSun.Core.Frontend;

/// <summary>
/// The empty character store: nothing to read and nothing written. Every read returns nothing and every
/// write is dropped.
/// </summary>
public sealed class NullSavedCharacterFile : ISavedCharacterFile
{
    /// <summary>
    /// Stateless; one shared instance serves every caller.
    /// </summary>
    public static NullSavedCharacterFile Instance { get; } = new();
    public void Open() { }
    public void Close() { }
    /// <summary>
    /// Reads report nothing stored: no id, and Load and Select return false. Writes and deletes are
    /// dropped.
    /// </summary>
    public short? ReadId(int resource) => null;
    public bool Load(int slot, int resource) => false;
    public bool Select() => false;
    public void DeleteChunk(int resource) { }
    public void WriteId(int resource, short value) { }
}
