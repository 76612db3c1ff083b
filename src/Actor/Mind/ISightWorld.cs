using Godot;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
/// What perception needs to know about a map: the terrain height function `h(x,z)` and whether a
/// target point can be reached.
/// </summary>
public interface ISightWorld
{
    /// <summary>
    /// This is terrain height at the horizontal coordinates x and z.
    /// </summary>
    float Height(float x, float z);

    /// <summary>
    /// Whether <paramref name="target"/> can be reached from <paramref name="from"/>. The default is
    /// unconstrained: everything is reachable.
    /// </summary>
    public bool CanReach(Vector3 from, Vector3 target) => true;
}
