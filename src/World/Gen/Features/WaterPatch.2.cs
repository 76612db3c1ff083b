namespace Zalteno.Core.World.Gen.Features;

/// <summary>One volume of play water. A round pool occupies a single point (Ax == Bx, Az == Bz).</summary>
public readonly record struct WaterPatch(
    float Ax, float Az,
    float Bx, float Bz,
    float Radius,
    float SurfaceA, float SurfaceB,
    float Depth,
    long Run,
    int Index)
{
    /// <summary>
    /// Exact comparison: endpoints that differ at all make a stretch, not a pool.
    /// </summary>
    public bool IsRound => Ax == Bx && Az == Bz;
    public (float X, float Z) Centre => ((Ax + Bx) * 0.5f, (Az + Bz) * 0.5f);
    /// <summary>
    /// Surfaces 10 and 12 give 11.
    /// </summary>
    public float SurfaceY => (SurfaceA + SurfaceB) * 0.5f;
}
