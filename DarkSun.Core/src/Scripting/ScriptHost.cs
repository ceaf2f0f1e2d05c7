namespace DarkSun.Core.Scripting;

/// <summary>
/// What a running script is given: names, objects, the text window, the world and the dice.
/// The text window always reaches the script wrapped in a <see cref="DialogText"/>.
/// </summary>
public sealed record ScriptHost(IScriptNames Names, IScriptObjects Objects, IScriptText Text,
    IScriptWorld World, Func<int> Rand)
{
    /// <summary>
    /// A text that is already a DialogText is kept as is, so passing one host's Text to another
    /// does not nest the wrappers.
    /// </summary>
    public IScriptText Text { get; init; } = Text is DialogText ? Text : new DialogText(Text, World);
}
