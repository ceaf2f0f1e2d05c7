/*
 * Separate exception types let callers tell a fatal script read, an unsupported world service and
 * the limit case apart. Each carries only its message.
 */
namespace DarkSun.Core.Scripting;

public sealed class ScriptFatalException : Exception
{
    public ScriptFatalException(string message)
        : base(message)
    {
    }
}

public sealed class ScriptUnsupportedException : Exception
{
    public ScriptUnsupportedException(string message)
        : base(message)
    {
    }
}

public sealed class ScriptLimitException : Exception
{
    public ScriptLimitException(string message)
        : base(message)
    {
    }
}
