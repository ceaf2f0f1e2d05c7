using DarkSun.Core.World;

namespace DarkSun.Core.Scripting;

/// <summary>
/// Everything outside the script that only a loaded game can supply: the party, the actors
/// standing around it, and the engine globals a script reads and writes.
/// </summary>
public interface IScriptWorld
{
    int Request(int kind, int target, int a, int b);

    int GetRange(int source, int selector);

    void BindEventTile(int selector);

    int NextPartyMember(int previous);

    void RegisterTrigger(TriggerList list, TriggerRegistration trigger);

    void ClearVisibility(int selector);

    void WriteOrderScript(OrderScriptPacket packet, OrderScriptMode mode, int extra, byte flags);

    int Clone(int template, int count, int tileX, int tileY, int placementClass, int search);

    void PassTime(int amount);

    void IssueOrder(int selector, int kind, int first, int second);

    int ReadOrderKind(int slot);

    /// <returns>The sector word the party was moved to, which Control (93) tests for bit 0x8000,
    /// or null when the destination was not open — QBasic's <c>status = -1</c> (DS Prog:3622).</returns>
    int? Teleport(int selector, int region, int tileX, int tileY, int search);

    /// <summary>
    /// Unlike Teleport, this answers a plain int, with no null to mark a destination that was not
    /// open.
    /// </summary>
    int TeleportParty(int region, int tileX, int tileY);

    void Sound(int sound);

    void Music(int music);

    void Fight();

    int LineOfSight(int source, int selector, int radius);

    int RecordedStatus(int id);

    void AwardExperience(int actor, int amount);

    /// <summary>
    /// Receiver comes before giver here, the reverse of Take; keep each order when mapping the
    /// script's operands.
    /// </summary>
    int Give(int count, int item, int receiver, int giver);

    int NextThing(int container, int previous);

    /// <summary>Hand the inventory screen to the player, once. A world that does not wire it
    /// turns the request away.</summary>
    public void Shop(int selector)
    {
        // A default interface member is reached only through an IScriptWorld reference.
        // LoggedScriptWorld does not override this or the defaults below, so through it they
        // always throw.
        throw new ScriptUnsupportedException("The Shop service is not wired in this world.");
    }

    public int SkillRoll(int actor, int difficulty, int skill)
    {
        throw new ScriptUnsupportedException("RollSkill needs the characters of a loaded game.");
    }

    public int StatRoll(int actor, int difficulty, int ability)
    {
        throw new ScriptUnsupportedException("RollAbility needs the characters of a loaded game.");
    }

    public int Drop(int count, int item, int selector)
    {
        throw new ScriptUnsupportedException("Drop needs the objects of a loaded game.");
    }

    public void ChangeMoney(int amount)
    {
        throw new ScriptUnsupportedException("AdjustMoney needs the party of a loaded game.");
    }

    public void Damage(int selector, int damage)
    {
        throw new ScriptUnsupportedException("Damage needs the objects of a loaded game.");
    }

    public void PercentDamage(int selector, int percent)
    {
        throw new ScriptUnsupportedException("DamagePercent needs the objects of a loaded game.");
    }

    public int Take(int count, int item, int giver, int receiver)
    {
        throw new ScriptUnsupportedException("Take needs the characters of a loaded game.");
    }

    /// <summary>Open a loaded game's own screen for a dialog kind — an item, readable or not, with
    /// its picture, or a container's contents, or a character's sheet — and wait until the player
    /// has dealt with it. A bare world shows nothing.</summary>
    public void OpenDialog(DialogKind kind)
    {
    }

    /// <summary>
    /// Empty like OpenDialog, so a bare world lets a dialog open and close with no effect rather
    /// than failing the script.
    /// </summary>
    public void CloseDialog(DialogKind kind)
    {
    }

    /// <summary>Record a script opcode just dispatched. A diagnostic outside the
    /// game's own observable state, so — like <see cref="CloseDialog"/>'s screen-teardown word
    /// — it defaults to doing nothing: only a loaded game's host traces, because a bare world
    /// has no script to be inside of.</summary>
    public void TraceOpcode(byte opcode)
    {
    }
}
