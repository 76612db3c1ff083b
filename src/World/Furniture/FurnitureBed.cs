using Godot;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Furniture;

/// <summary>
/// A bed's solid body, with the poses for lying in it and getting up from it.
/// </summary>
public sealed partial class FurnitureBed : FurnitureBody
{
    /// <summary>
    /// Matches the drawn mattress top, 0.42 + 0.16/2.
    /// </summary>
    private const float MattressTop = 0.5f;
    private const float HipsTowardHead = 0.1f;
    private const float GetUpClearance = 0.45f;

    public long BedId { get; init; }

    /// <summary>The stable id for a bed piece, packed from its building and index.</summary>
    public static long IdOf(int buildingId, FurniturePlacement piece) =>
        SettlementFurnishing.Pack(buildingId, piece.Index, 0);

    /// <summary>
    /// Where a lying body's hips sit: on the mattress top, a little toward the headboard.
    /// </summary>
    public static Transform3D LiePose(FurniturePlacement piece)
    {
        Vector3 forward = new(piece.ForwardX, 0, piece.ForwardZ);
        Vector3 right = new(piece.ForwardZ, 0, -piece.ForwardX);
        Vector3 target = new(piece.X, piece.Y + MattressTop, piece.Z);
        // The head is at -forward, so subtracting forward moves the hips toward the headboard.
        return new Transform3D(new Basis(right, Vector3.Up, forward), target - forward * HipsTowardHead);
    }

    /// <summary>Where to stand on getting up: clear of the bed's foot end.</summary>
    public static Vector3 StandAt(FurniturePlacement piece)
    {
        float length = SettlementFurnishing.SizeOf(FurnitureKind.Bed).D;
        Vector3 forward = new(piece.ForwardX, 0, piece.ForwardZ);
        // The foot end is +forward. The stand point is half the bed's length plus 0.45 m from the
        // centre along it.
        return new Vector3(piece.X, piece.Y + 0.05f, piece.Z) + forward * (length / 2f + GetUpClearance);
    }
}
