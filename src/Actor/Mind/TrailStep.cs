namespace Zalteno.Core.Actor.Mind;

/// <summary>What one <see cref="TrailFollower.Advance"/> changed.</summary>
public enum TrailStep
{
    /// <summary>No trail was held and none was found.</summary>
    None,
    /// <summary>A trail was taken up.</summary>
    PickedUp,
    /// <summary>A fresher foot of the held trail was found.</summary>
    Onward,
    /// <summary>The held trail ran out.</summary>
    Lost,
}
