using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Furniture;

/// <summary>
/// A chair's solid body, with the pose for sitting in it and the places to stand on getting up.
/// </summary>
public sealed partial class FurnitureChair : FurnitureBody
{
    // Height of the seat's top above the floor.
    public const float SeatTop = 0.47f;

    // Offset from the seated pose's origin to the hips.
    public static readonly Vector3 PelvisOffset = new(0, 0.53f, 0.32f);
    private const float HipsAboveSeat = 0.07f;
    private const float HipsTowardBack = 0.04f;

    // How far from the chair a standing place is tried, and the radius of the body tested there.
    private const float StandOff = 0.62f;
    private const float BodyRadius = 0.30f;

    /// <summary>The stable id for a chair piece; see <see cref="FurnitureBed.IdOf"/>.</summary>
    public long ChairId { get; init; }

    public static long IdOf(int buildingId, FurniturePlacement piece) =>
        SettlementFurnishing.Pack(buildingId, piece.Index, 0);

    /// <summary>The seated pose. Hips sit just above the seat and a little toward its back.</summary>
    public static Transform3D SitPose(FurniturePlacement piece)
    {
        // The drawn back is at -forward, so the pose's +z points at the backrest.
        Vector3 back = -new Vector3(piece.ForwardX, 0, piece.ForwardZ).Normalized();
        Vector3 right = Vector3.Up.Cross(back);
        Basis basis = new(right, Vector3.Up, back);
        Vector3 hips = new Vector3(piece.X, piece.Y + SeatTop + HipsAboveSeat, piece.Z) + back * HipsTowardBack;
        // For a chair at the origin facing (0,0,1): the hips are at (0, 0.54, -0.04), basis *
        // offset is (0, 0.53, -0.32), and the origin lands at (0, 0.01, 0.28).
        return new Transform3D(basis, hips - basis * PelvisOffset);
    }

    /// <summary>Places to stand on getting up, in the order they are tried.</summary>
    public static IEnumerable<Vector3> StandCandidates(FurniturePlacement piece)
    {
        Vector3 front = new Vector3(piece.ForwardX, 0, piece.ForwardZ).Normalized();
        Vector3 right = new(front.Z, 0, -front.X);
        Vector3 centre = new Vector3(piece.X, piece.Y + 0.05f, piece.Z);
        // Tried in order: backrest side, left, right, then front, each 0.62 m from the centre.
        yield return centre - front * StandOff;
        yield return centre - right * StandOff;
        yield return centre + right * StandOff;
        yield return centre + front * StandOff;
    }

    /// <summary>The first stand place with room for a body. Without one, the first candidate.</summary>
    public static Vector3 StandAt(FurniturePlacement piece, PhysicsDirectSpaceState3D? space, Rid exclude)
    {
        Vector3? fallback = null;
        foreach (Vector3 candidate in StandCandidates(piece))
        {
            fallback ??= candidate;
            // With no physics space, the first candidate is taken without testing.
            if (space is null || HasRoom(space, candidate, exclude))
            {
                return candidate;
            }
        }
        return fallback ?? new Vector3(piece.X, piece.Y + 0.05f, piece.Z);
    }

    /// <summary>
    /// The 1.6 m capsule is centred 0.95 up and spans 0.15 to 1.75 above the feet. Mask 65 covers
    /// layers 1 and 7, so other furniture blocks a place. One hit is enough to reject it.
    /// </summary>
    private static bool HasRoom(PhysicsDirectSpaceState3D space, Vector3 feet, Rid exclude) =>
        space.IntersectShape(new PhysicsShapeQueryParameters3D
        {
            Shape = new CapsuleShape3D { Radius = BodyRadius, Height = 1.6f },
            Transform = new Transform3D(Basis.Identity, feet + new Vector3(0, 0.95f, 0)),
            CollisionMask = 65u,
            Exclude = [exclude],
        }, 1).Count == 0;
}
