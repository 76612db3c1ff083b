using System;
using Godot;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Furniture;

/// <summary>
/// A bed a settler can lie in: a furniture body that also carries a BedId.
/// </summary>
public sealed partial class FurnitureBed : FurnitureBody
{
    /// <summary>The height of the mattress above the piece's origin.</summary>
    private const float MattressTop = 0.5f;

    /// <summary>How far the hips sit behind the piece's centre, against its forward axis.</summary>
    private const float HipsTowardHead = 0.1f;

    /// <summary>Clear distance between the stand point and the foot of the bed's solid box.</summary>
    private const float GetUpClearance = 0.45f;

    /// <summary>
    /// Equals the pack of building, piece and compartment 0.
    /// </summary>
    public long BedId { get; init; }

    public static long IdOf(int buildingId, FurniturePlacement piece) =>
        SettlementFurnishing.Pack(buildingId, piece.Index, 0);

    /// <summary>The pose of a settler lying on the mattress.</summary>
    public static Transform3D LiePose(FurniturePlacement piece)
    {
        Vector3 forward = new(piece.ForwardX, 0, piece.ForwardZ);
        // Named up because the lying body's head-to-feet axis lies flat; it is the same right
        // vector Build uses, so pose and mesh line up.
        Vector3 up = new(piece.ForwardZ, 0, -piece.ForwardX);
        // Hips sit on the mattress top and 0.1 toward the headboard end, which is the
        // negative-forward side.
        Vector3 hips = new Vector3(piece.X, piece.Y + MattressTop, piece.Z) - forward * HipsTowardHead;
        return new Transform3D(new Basis(up, Vector3.Up, forward), hips);
    }

    /// <summary>
    /// Where a settler who slept here gets up: just past the foot of the piece's
    /// solid box in the forward direction.
    /// </summary>
    public static Vector3 StandAt(FurniturePlacement piece)
    {
        float length = SettlementFurnishing.SizeOf(FurnitureKind.Bed).Item3;
        Vector3 forward = new(piece.ForwardX, 0, piece.ForwardZ);
        // Lifted 0.05 above the piece's base so the stand point is not flush with the floor.
        Vector3 chunk = new(piece.X, piece.Y + 0.05f, piece.Z);
        // Half the bed length reaches the foot of the solid box, then the clearance; a bed 2 long
        // gives 1.45 from centre.
        return chunk + forward * (length * 0.5f + GetUpClearance);
    }
}
