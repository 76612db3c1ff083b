using System.Runtime.CompilerServices;
using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>
/// An authored water body such as a river or pond. Its surface sits at the top of the
/// shapes it carries, raised by <see cref="SurfaceOffset"/>.
/// </summary>
[GlobalClass]
public partial class WaterVolume : Area3D
{
    [Export] public float SurfaceOffset { get; set; }

    public virtual float SurfaceY { get; protected set; }
    public Vector3 Flow { get; set; }

    public override void _Ready() => SurfaceY = MeasureSurface() + SurfaceOffset;

    public virtual float SurfaceAt(Vector3 globalPoint) => SurfaceY;

    /// <summary>
    /// Positive below the surface, negative above it.
    /// </summary>
    public virtual float DepthAt(Vector3 globalPoint) => SurfaceAt(globalPoint) - globalPoint.Y;

    /// <summary>
    /// The highest point of any shape the authored Area carries. No shape means no
    /// height anyone asked for, so fall back to where the Area already sits.
    /// </summary>
    private float MeasureSurface()
    {
        // Starting below any real height means the first corner always wins, and a value still at
        // negative infinity afterwards proves no shape was seen.
        var top = float.NegativeInfinity;
        foreach (Node child in GetChildren())
        {
            if (child is not CollisionShape3D collider || collider.Shape is null) continue;

            // A shape keeps its own size and the node scales it, so its Y extent is
            // where that region's top really is.
            var box = collider.Shape.GetDebugMesh().GetAabb();
            // All eight corners go through the node's transform, because a rotated or scaled box
            // can put any of them highest.
            for (var i = 0; i < 8; ++i)
            {
                var corner = collider.GlobalTransform * box.GetEndpoint(i);
                top = Mathf.Max(top, corner.Y);
            }
        }
        // With no shape, the surface is the Area's own height; SurfaceOffset still applies on top
        // in _Ready.
        return float.IsNegativeInfinity(top) ? GlobalPosition.Y : top;
    }
}
