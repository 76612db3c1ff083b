using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>
/// A river stretch: a surface sloping linearly from A to B. A point takes the
/// height at its projection onto the horizontal line from A to B, clamped to
/// the ends.
/// </summary>
[GlobalClass]
public partial class RiverVolume : WaterVolume
{
    public Vector3 A { get; set; }
    public Vector3 B { get; set; }

    public override float SurfaceAt(Vector3 globalPoint)
    {
        var dx = B.X - A.X;
        var dz = B.Z - A.Z;
        var lengthSq = dx * dx + dz * dz;
        // A and B share the same horizontal position, so there is no direction to project along
        // and the height of A is used.
        if (lengthSq <= 0.0001f) return A.Y + SurfaceOffset;
        // The fraction along A to B, where 0 is at A and 1 is at B. For A=(0,0,0), B=(10,2,0) and
        // a point at X=5, u=0.5 and the height is 1.
        var u = ((globalPoint.X - A.X) * dx + (globalPoint.Z - A.Z) * dz) / lengthSq;
        return Mathf.Lerp(A.Y, B.Y, Mathf.Clamp(u, 0f, 1f)) + SurfaceOffset;
    }
}
