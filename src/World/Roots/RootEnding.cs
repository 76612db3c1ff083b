namespace Zalteno.Core.World.Roots;

/// <summary>
/// What came of an encounter at the shard. Assigned once; the scene reads it and
/// moves on, and reaching the shard again presents the ending rather than restarting it.
/// </summary>
public enum RootEnding
{
    /// <summary>Not yet arrived at one</summary>
    None,
    /// <summary>Restored position 0: the tower thread, active and free</summary>
    Wake,
    /// <summary>The exile accepted; our third node, ours and apart</summary>
    Hold,
    /// <summary>Threw the approved fate away; the writer drifts, the name is ours</summary>
    Sever,
}
