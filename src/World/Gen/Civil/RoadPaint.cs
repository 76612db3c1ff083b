using System;

namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// How a road paints one point of the ground: the signed distance across the nearest road's
/// centre line, that road's paved half-width, and the distance along it. <see cref="Along"/> is
/// negative on gravel and zero or more on tarmac. A half-width of 0 means no road here.
/// </summary>
public readonly record struct RoadPaint(float SignedLateral, float HalfWidth, float Along)
{
    /// <summary>No road at this point.</summary>
    public static readonly RoadPaint None = new(0f, 0f, 0f);

    /// <summary>The distance from the centre line, the same on either side.</summary>
    public float Lateral => MathF.Abs(SignedLateral);
}
