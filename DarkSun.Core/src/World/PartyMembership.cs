namespace DarkSun.Core.World;

/// <summary>
/// The party-membership commands. Both do nothing and return zero.
/// </summary>
public static class PartyMembership
{
    public static int Join(int member) => 0;

    public static int Leave(int member) => 0;
}
