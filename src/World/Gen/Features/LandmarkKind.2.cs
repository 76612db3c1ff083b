namespace Zalteno.Core.World.Gen.Features;

/// <summary>The kind of inhabited place to establish.</summary>
public enum LandmarkKind
{
    /// <summary>A larger inhabited site (e.g., a village).</summary>
    Settlement,
    /// <summary>A smaller outskirts site (e.g., a farmstead).</summary>
    Outpost,
    /// <summary>An intentional open space.</summary>
    Clearing,
}
