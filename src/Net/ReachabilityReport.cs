namespace Zalteno.Core.Net;

/// <summary>
/// The answer to "is my game server on the internet?".
/// </summary>
/// <param name="Reachable">Whether the server was found reachable from the internet.</param>
/// <param name="Address">The public address that answered.</param>
public sealed record ReachabilityReport(
    bool Reachable,
    string Address);
