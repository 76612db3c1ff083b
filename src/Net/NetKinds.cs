/*
 * Declares password results, play mode and session role; the 0 members None, PvE and Host are the
 * defaults.
 */
namespace Zalteno.Core.Net;

public enum PasswordProblem
{
    None   = 0,
    Needed = 1,
    Wrong  = 2,
}

public enum PlayMode
{
    PvE = 0,
    PvP = 1,
}

public enum SessionRole
{
    Host = 0,
    Join = 1,
}
