namespace DarkSun.Core.Frontend;

using System;
using System.Collections.Generic;

/// <summary>
/// The save file store behind the dialogue: which <c>.SAV</c> slot files exist and the frames in them.
/// </summary>
public interface ISaveMenuFiles
{
    /// <summary>Every <c>STD?.SAV</c> slot file that exists, ordered by slot number.</summary>
    IEnumerable<string> FindSlotFiles();

    /// <summary>The picture caption of a save: the caption frame with the null and high bits cleared.</summary>
    byte[]? ReadCaption(string path);

    /// <summary>Write a save: the true description and the picture caption, the rest of the file copied.</summary>
    bool Write(string path, string caption);

    /// <summary>Validate a save loaded from another directory into the current one; failure is silent.</summary>
    bool Read(string path);

    /// <summary>The path prefix: empty for the current directory, a drive at the root, else a directory.</summary>
    string PathPrefix => "";

    /// <summary>The saved preference bytes (the value area), or null when none is stored.</summary>
    byte[]? ReadPreferences() => null;

    /// <summary>Write the preference bytes above the header, creating or rewriting the file.</summary>
    void WritePreferences(ReadOnlySpan<byte> frame) { }
}
