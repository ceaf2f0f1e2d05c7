using DarkSun.Core.World;

namespace DarkSun.Core.Scripting;

/// <summary>
/// The boot gate: once a script has taken the world the game asks for this once and
/// runs the master script under it; every later read is the cached word. A master script
/// that ends outside the script is retried on the next call, because the world it runs
/// against can still become ready.
/// </summary>
public sealed class ScriptBoot(ScriptMachine machine)
{
    public const int Open = 2;

    public const int Closed = -1;

    public const int MasterScript = 99;

    public int Gate { get; private set; }

    public TriggerTable? Triggers { get; private set; }

    public int ArenaSize { get; private set; }

    public int Initialize(int triggerCapacity, int arenaSize)
    {
        // Only Open is positive, so a gate at 0 or Closed always rebuilds and reruns the master
        // script.
        if (Gate > 0)
        {
            return Gate;
        }

        // The gate is Closed while the tables are built, so a throw here leaves it shut and the
        // next call retries.
        Gate = Closed;
        // The cast to ushort truncates: a capacity of 70000 becomes 4464, and ArenaSize truncates
        // the same way.
        Triggers = new TriggerTable((ushort)triggerCapacity);
        // The globals are zeroed before the master script runs, so every boot starts from cleared
        // flags, words, longs and strings.
        ClearGlobals(machine.Variables);
        ArenaSize = (ushort)arenaSize;
        // The gate is opened before the run, because the master script is launched with Open as
        // its target.
        Gate = Open;
        machine.Run(MasterScript, 0, Open);
        // Only an InScript of exactly 1 keeps the gate open. Anything else drops the triggers, so
        // the next call boots again.
        if (machine.InScript != 1)
        {
            Gate = Closed;
            Triggers = null;
        }

        return Gate;
    }

    /// <summary>What <see cref="Session"/> answered the first time it ran the boot;
    /// 0 until the first session question.</summary>
    public short SessionResult { get; private set; }

    /// <summary>QBasic's <c>GetGDSBoot</c> (DS Prog:5849): <see cref="Initialize"/> under
    /// its fixed sizes — 200 triggers, a 10000-byte arena — asked once and remembered.</summary>
    public short Session()
    {
        // Initialize answers only 2 or -1, never 0, so the first answer sticks. Unlike Initialize,
        // a Closed session is never retried.
        if (SessionResult == 0)
        {
            SessionResult = (short)Initialize(200, 10000);
        }

        return SessionResult;
    }

    private static void ClearGlobals(ScriptVariables variables)
    {
        Array.Clear(variables.GlobalFlags);
        Array.Clear(variables.GlobalWords);
        Array.Clear(variables.GlobalLongs);
        Array.Clear(variables.GlobalStrings);
    }
}
