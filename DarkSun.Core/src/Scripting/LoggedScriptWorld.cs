/*
 * Stands in as the script world before a loaded game is wired under it. Time passing, a sound, a
 * song and a fight are each written as one line to the log delegate. Every call that would need
 * actors, the party, objects or the status table throws ScriptUnsupportedException rather than
 * inventing an answer. Sound and music also go on to optional outputs after logging. Members not
 * declared here, such as Shop or OpenDialog, keep the interface's own default bodies.
 */
using DarkSun.Core.World;

namespace DarkSun.Core.Scripting;

/// <summary>
/// The world the script has before anything is wired under it: it keeps what was said so
/// far (time passing, a sound, a song) and turns away everything it cannot yet do.
/// </summary>
public sealed class LoggedScriptWorld : IScriptWorld
{
    /// <summary>
    /// The only sink for PassTime and Fight. Sound and Music write here before anything else.
    /// </summary>
    private readonly Action<string> _log;

    public LoggedScriptWorld(Action<string> log)
    {
        // Stored as given. Each logging member invokes it directly, so a null delegate would make
        // those members throw.
        _log = log;
    }

    /// <summary>
    /// The request kind goes into the message so the failure names what the script asked for. No
    /// kind gets an answer.
    /// </summary>
    public int Request(int kind, int target, int a, int b) =>
        throw new ScriptUnsupportedException($"Request {kind} is not ported yet.");

    public int GetRange(int source, int selector) =>
        throw new ScriptUnsupportedException("GetRange needs the actors of a loaded game.");

    public void BindEventTile(int selector) =>
        throw new ScriptUnsupportedException("BindEventTile needs the actors of a loaded game.");

    public int NextPartyMember(int previous) =>
        throw new ScriptUnsupportedException("NextPartyMember needs the party of a loaded game.");

    public void RegisterTrigger(TriggerList list, TriggerRegistration trigger) =>
        throw new ScriptUnsupportedException("Triggers need the world of a loaded game.");

    public void ClearVisibility(int selector) =>
        throw new ScriptUnsupportedException("ClearVisibility needs the actors of a loaded game.");

    public void WriteOrderScript(OrderScriptPacket packet, OrderScriptMode mode, int extra, byte flags) =>
        throw new ScriptUnsupportedException("Order scripts need the actors of a loaded game.");

    public int Clone(int template, int count, int tileX, int tileY, int placementClass,
        int search) =>
        throw new ScriptUnsupportedException("Clone needs the actors of a loaded game.");

    /// <summary>
    /// Only logs and advances no clock. For example, PassTime(30) leaves just the line "time
    /// passes: 30".
    /// </summary>
    public void PassTime(int amount) => _log($"time passes: {amount}");

    public void IssueOrder(int selector, int kind, int first, int second) =>
        throw new ScriptUnsupportedException("Orders need the actors of a loaded game.");

    public int ReadOrderKind(int slot) =>
        throw new ScriptUnsupportedException("ReadOrderKind needs the actors of a loaded game.");

    /// <summary>
    /// Throws instead of returning null, because null would tell the caller the destination was
    /// closed.
    /// </summary>
    public int? Teleport(int selector, int region, int tileX, int tileY, int search) =>
        throw new ScriptUnsupportedException("Teleport needs the actors of a loaded game.");

    public int TeleportParty(int region, int tileX, int tileY) =>
        throw new ScriptUnsupportedException("Teleport needs the actors of a loaded game.");

    /// <summary>The engine's own Sound service, wired by a scripted game: what a script
    /// strikes reaches the speaker as well as the log.</summary>
    public Action<int>? SoundOut { get; set; }

    /// <summary>The engine's Music service, wired likewise; without it a song is only
    /// logged.</summary>
    public Action<int>? MusicOut { get; set; }

    public void Sound(int sound)
    {
        // Logged before the output is invoked, so the sound is recorded even when SoundOut is
        // unset or fails.
        _log($"sound {sound}");
        SoundOut?.Invoke(sound);
    }

    public void Music(int music)
    {
        _log($"music {music}");
        // Without MusicOut the null-conditional call does nothing, and the song stays only in the
        // log.
        MusicOut?.Invoke(music);
    }

    public void Fight() => _log("fight");

    public int LineOfSight(int source, int selector, int radius) =>
        throw new ScriptUnsupportedException("LineOfSight needs the actors of a loaded game.");

    public int RecordedStatus(int id) =>
        throw new ScriptUnsupportedException("StoryStatus needs the game's status table.");

    public void AwardExperience(int actor, int amount) =>
        throw new ScriptUnsupportedException("Award needs the characters of a loaded game.");

    public int Give(int count, int item, int receiver, int giver) =>
        throw new ScriptUnsupportedException("Give needs the objects of a loaded game.");

    public int NextThing(int container, int previous) =>
        throw new ScriptUnsupportedException("NextHeldItem needs the objects of a loaded game.");
}
