namespace Zalteno.Core.Net;

/// <summary>What a gate judged about the password a peer offered. None admits, the rest fail closed.</summary>
public enum PasswordProblem
{
    /// <summary>
    /// None is 0, so a default value admits.
    /// </summary>
    None,
    Needed,
    Wrong,
}
