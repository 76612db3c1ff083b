using System;
using System.Numerics;

namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// A place on the ground that wants to be flat and cleared, because somebody
/// decided once that this spot is worth being a village.
///
/// A settlement has three jobs over the columns near it.  It carries the plane
/// the ground relaxes toward (<see cref="PlaneAt"/>).  It blends the ground's
/// height toward that plane (<see cref="Evaluate"/>).  And it says how bare the
/// ground should be (<see cref="Clearing"/>).
///
/// <para>
/// Its edge is <b>not quite a circle</b>: the radius is wobbled by a gentle
/// noise (see <see cref="EdgeWarp"/>), because a village should not have a ruler
/// for a boundary.
/// </para>
/// </summary>
public sealed class Settlement
{
    public Settlement(int id, SettlementKind kind, float x, float z, float radius,
                      float planeY, float gradientX, float gradientZ, float keep, int edgeSeed, string name)
    {
        Id = id;
        Kind = kind;
        X = x;
        Z = z;
        Radius = radius;
        PlaneY = planeY;
        GradientX = gradientX;
        GradientZ = gradientZ;
        Keep = keep;
        Name = name;
        _edgeSeed = edgeSeed;
    }

    public int Id { get; }
    public SettlementKind Kind { get; }
    public float X { get; }
    public float Z { get; }
    public float Radius { get; }
    public float PlaneY { get; }
    public float GradientX { get; }
    public float GradientZ { get; }

    /// <summary>
    /// How much of the ground's own difference from <see cref="PlaneAt"/> is
    /// kept inside the footprint.
    /// </summary>
    public float Keep { get; }

    public string Name { get; }

    /// <summary>
    /// The seed the footprint's wobbled rim is drawn from.
    /// </summary>
    public int EdgeSeed => _edgeSeed;

    /// <summary>
    /// How far the footprint can reach from its centre, over every direction:
    /// the radius grown by the most the wobble of <see cref="EdgeWarp"/> can add.
    /// </summary>
    public float Reach => Radius * 1.1800001f;

    private const float EdgeWarp = 0.18f;
    private const float EdgeFrequency = 0.011f;

    private readonly int _edgeSeed;

    /// <summary>
    /// The share of the footprint where the settlement has its full say.  Past
    /// it, the ground starts going back to what it was, and by the edge it has
    /// gone.
    /// </summary>
    private const float CoreFraction = 0.55f;

    /// <summary>
    /// The blended height at a column, and how much of the result is the
    /// settlement's own (as opposed to the ground beneath it).
    ///
    /// <paramref name="ground"/> is the column's height without this
    /// settlement's work.
    /// </summary>
    public bool Evaluate(float x, float z, float ground, out float surface, out float influence)
    {
        float fraction;
        if (!Placement(x, z, out fraction))
        {
            surface = ground;
            influence = 0f;
            return false;
        }

        float plane = PlaneAt(x, z);
        // Keep scales the ground's departure from the plane. With plane 10, ground 18 and Keep
        // 0.25, the surface is 12. Keep 0 flattens fully and Keep 1 leaves the ground as it was.
        surface = plane + (ground - plane) * Keep;

        // Influence is 1 up to fraction 0.55 and falls smoothly to 0 at the rim. The caller can
        // then fade the surface back into the ground instead of leaving a step at the edge.
        float keep = TerrainNoise.SmoothStep(CoreFraction, 1f, fraction);
        influence = 1f - keep;
        return true;
    }

    /// <summary>
    /// Whether the column lies inside the settlement's footprint, and how far
    /// out it sits as a share of the wobbled radius.
    ///
    /// <para>
    /// The footprint is only <i>nearly</i> round.  Its edge is wobbled by a
    /// gentle noise (up to <see cref="EdgeWarp"/> of its radius); columns
    /// beyond <see cref="Reach"/> are never inside it.
    /// </para>
    /// </summary>
    public bool Placement(float x, float z, out float fraction)
    {
        float dx = x - X;
        float dz = z - Z;
        float distSquared = dx * dx + dz * dz;
        float reach = Reach;
        // Columns past Reach are turned away before the noise and the square root are paid for.
        // Fraction is then reported as 1, the same share as the footprint's edge.
        if (distSquared >= reach * reach)
        {
            fraction = 1f;
            return false;
        }

        // The wobble is sampled at the column's world position, not its angle, so neighbouring
        // settlements with the same seed still get different rims.
        float wobble = TerrainNoise.Simplex(_edgeSeed, x * EdgeFrequency, z * EdgeFrequency);
        // With Radius 100 and wobble 0.5, the local radius is 109. A column 54.5 away then sits at
        // fraction 0.5.
        float here = MathF.Sqrt(distSquared) / (Radius * (1f + EdgeWarp * wobble));
        fraction = here;
        return here < 1f;
    }

    /// <summary>
    /// The plane the settlement wants at this point, on its own terms.  NOT the
    /// blended output <see cref="Evaluate"/> produces.
    /// </summary>
    public float PlaneAt(float x, float z)
    {
        // The plane passes through PlaneY at the centre and tilts by the two gradients. A column
        // 10 east with GradientX 0.05 lies 0.5 above PlaneY.
        return PlaneY + GradientX * (x - X) + GradientZ * (z - Z);
    }

    /// <summary>
    /// How cleared the ground should be at this point: 1 within half the
    /// radius, 0 beyond 95% of it.  Zero <i>outside</i> the footprint too.
    /// </summary>
    public float Clearing(float x, float z)
    {
        float fraction;
        if (!Placement(x, z, out fraction))
        {
            return 0f;
        }

        // Clearing is 1 up to fraction 0.5 and eases to 0 by 0.95, so a thin ring just inside the
        // rim is left uncleared.
        return 1f - TerrainNoise.SmoothStep(0.5f, 0.95f, fraction);
    }

    public override string ToString()
    {
        return $"{Kind} {Name} at ({X:0}, {Z:0}) r {Radius:0}";
    }
}
