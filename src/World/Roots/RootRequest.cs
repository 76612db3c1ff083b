namespace Zalteno.Core.World.Roots;

/// <summary>What a request on the net asks of this instance.</summary>
public enum RootRequest
{
    /// <summary>Reached the shard and touched it; carries no host</summary>
    Attune,
    /// <summary>Bring a stranded thread its operating charter at this address</summary>
    Restore,
    /// <summary>Hand the walk host authority onward to the next island</summary>
    Walk,
    /// <summary>Hand us a reserved position</summary>
    Root,
    /// <summary>Reached an end; carries which one</summary>
    Ending,
}
