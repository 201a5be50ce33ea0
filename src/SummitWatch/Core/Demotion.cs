namespace SummitWatch.Core;

/// <summary>
/// Tells a host moving aside apart from a host leaving: the same host going
/// from a role to none is a demotion.
/// </summary>
public static class Demotion
{
    public static bool IsDemotion(Role before, Role after, bool sameHost)
    {
        // All three parts are needed: None to None is no demotion, and a different host going to
        // None is a departure.
        return sameHost && before != Role.None && after == Role.None;
    }
}
