using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// Metres to whatever the sight line meets: a collider first, then the terrain below the
/// horizon. -1 when nothing answers along it.
/// </summary>
public static class LaserRange
{
    public const float MaxRange = 10000F;
    private const float RayRange = 400F;    // What the collider query reaches; past it the terrain is the only answer

    /// <summary>
    /// Ray must be unit length, since the terrain result counts in multiples of it and RayRange is
    /// metres only then. Target stays zero whenever -1 is returned.
    /// </summary>
    public static float Measure(PhysicsDirectSpaceState3D Space, Vector3 Eye, Vector3 Ray, Rid Exclude, out Vector3 Target)
    {
        Target = Vector3.Zero;

        // The collider query, excluding the given body.
        RayHit Hit = Rays.Cast(Space, Eye, Eye + (Ray * RayRange), 8424897u, Exclude, false);
        if (Hit.Collided)
        {
            Target = Hit.Position;
            return (float)Eye.DistanceTo(Hit.Position);
        }

        // Only a ray pointing below the horizon can meet the terrain.
        if (WorldRuntime.Current is not { } World || Ray.Y > 0.05F) return -1F;

        float Previous = 10F;
        float Far = RayRange;
        while (Far < MaxRange)
        {
            Vector3 At = Eye + (Ray * Far);
            if (At.Y <= World.HeightAt((float)At.X, (float)At.Z))
            {
                float Near = Far - Previous;
                // Ten halvings shrink the bracket 1024-fold, so a 60 m step resolves to about 6
                // cm.
                for (int Step = 0; Step < 10; Step++)    // Bisect the bracket
                {
                    float Middle = (Near + Far) * 0.5F;
                    Vector3 Mid = Eye + (Ray * Middle);
                    if (Mid.Y <= World.HeightAt((float)Mid.X, (float)Mid.Z)) Far = Middle;
                    else Near = Middle;
                }
                Target = Eye + (Ray * Far);
                // The below-ground end is returned, so the target lies on or just under the
                // surface.
                return Far;
            }

            // Fine steps against near ground, wider steps with range.
            Previous = Mathf.Min(Previous * 1.04F, 60F);
            Far += Previous;
        }
        return -1F;
    }
}
