using System;
using Godot;

namespace Zalteno.Core.World.Landmarks;

/// <summary>
/// One civil airfield. All of the field's geometry — the runway, the apron, the
/// buildings — is laid out in a local frame centred on <see cref="Centre"/> and turned
/// by <see cref="Yaw"/>, with local +Z along the runway.
/// </summary>
public readonly record struct AirfieldSite(
    int Index,
    string Code,
    string Name,
    Vector3 Centre,
    float Yaw,
    float RunwayLength,
    float RunwayWidth,
    int ApronSide)
{
    public float HalfLength => RunwayLength * 0.5f;

    public float HalfWidth => RunwayWidth * 0.5f;

    /// <summary>
    /// World position of a local point lifted by <paramref name="elevationOffset"/>.
    /// One convention for every piece — see the type comment.
    /// </summary>
    public Vector3 ToWorld(float localX, float localZ, float elevationOffset = 0f)
    {
        // Local +X maps to RunwayRight and local +Z to RunwayForward. With Yaw π/2, local (0, 10)
        // lands 10 m along world +X.
        float s = MathF.Sin(Yaw), c = MathF.Cos(Yaw);
        return new Vector3(
            Centre.X + localX * c + localZ * s,
            Centre.Y + elevationOffset,
            Centre.Z - localX * s + localZ * c);
    }

    /// <summary>World XZ to local frame — the inverse of <see cref="ToWorld"/>'s horizontal part.</summary>
    public (float lx, float lz) ToLocal(float worldX, float worldZ)
    {
        float dx = (float)(worldX - Centre.X), dz = (float)(worldZ - Centre.Z);
        float s = MathF.Sin(Yaw), c = MathF.Cos(Yaw);
        // This is the transpose of ToWorld's rotation, so ToLocal of a ToWorld point gives back
        // the local x and z.
        return (dx * c - dz * s, dx * s + dz * c);
    }

    /// <summary>The runway's own heading — needed by aircraft to land and take off on it.</summary>
    public Vector3 RunwayForward => new Vector3(MathF.Sin(Yaw), 0f, MathF.Cos(Yaw));

    public Vector3 RunwayRight => new Vector3(MathF.Cos(Yaw), 0f, -MathF.Sin(Yaw));

    /// <summary>
    /// The runway's heading as a single angle in [0, 360) degrees.
    /// </summary>
    public float HeadingDegrees()
    {
        // This comes to 180° minus Yaw in degrees: Yaw 0 gives 180, and Yaw π/2 gives 90.
        float d = MathF.Atan2(MathF.Sin(Yaw), -MathF.Cos(Yaw)) * 57.295776f;
        if (d < 0f) d += 360f;
        return d;
    }

    /// <summary>
    /// The pair a runway is *painted* with — two numbers, low one first. The other
    /// end of the same strip is the heading number plus 18, wrapped into 01..36.
    /// </summary>
    public (string low, string high) RunwayNumbers()
    {
        // MathF.Round rounds halves to even, so 45° gives 04 and 55° gives 06. 355° rounds to 36,
        // which the modulo turns to 0 and the next line turns back to 36.
        int n = (int)MathF.Round(HeadingDegrees() / 10f) % 36;
        if (n <= 0) n = 36;                  // 01..36 — 00 is not a runway
        int recip = (n + 17) % 36 + 1;       // the other end of the same strip
        return n <= recip ? ($"{n:00}", $"{recip:00}") : ($"{recip:00}", $"{n:00}");
    }

    /// <summary>"05/23" — what the control tower and any chart would call this strip.</summary>
    public string RunwayLabel()
    {
        var (low, high) = RunwayNumbers();
        return low + "/" + high;
    }

    /// <summary>
    /// A point on the runway's centre line, 18 m in from the chosen end.
    /// </summary>
    public Vector3 Threshold(bool highEnd) =>
        ToWorld(0f, highEnd ? HalfLength - 18f : -(HalfLength - 18f));

    /// <summary>
    /// The apron's centre, off the runway on <see cref="ApronSide"/>.
    /// </summary>
    public Vector3 ApronCentre => ToWorld(ApronSide * 58f, -40f);

    /// <summary>
    /// Where the admin hangar stands — <b>beside the apron, not on the strip</b>.
    /// </summary>
    public Vector3 HangarOrigin => ToWorld(ApronSide * 70f, -40f);

    /// <summary>
    /// Only the sign of ApronSide matters here, and zero turns the same way as negative. The jets
    /// in JetSpot face the opposite quarter turn.
    /// </summary>
    public float HangarYaw => Yaw + (ApronSide > 0 ? -MathF.PI / 2f : MathF.PI / 2f);

    /// <summary>
    /// The control tower — set <b>off the apron</b> on its own concrete.
    /// </summary>
    public Vector3 TowerOrigin => ToWorld(ApronSide * 54f, -89f);

    /// <summary>
    /// The windsock — on the far side of the runway from the apron, 11 m off its edge.
    /// </summary>
    public Vector3 WindsockOrigin => ToWorld(-ApronSide * (HalfWidth + 11f), -40f);

    /// <summary>
    /// Where the apron's perimeter gate sits.
    /// </summary>
    public Vector3 AccessGate => ToWorld(ApronSide * 58f, -2f);

    /// <summary>
    /// Does a road have to stop short of this airfield at this point? True inside the
    /// runway with its end zones, the admin approach, the hardstand and the tower's
    /// pad, each grown by <paramref name="extra"/>.
    /// </summary>
    public bool BarsRoad(float worldX, float worldZ, float extra = 0f)
    {
        // The dominant case is a road through the MIDDLE of nowhere — between two
        // towns, or over open dunes. Nothing bars it then, and it must cost no more
        // than the distance alone: the strip's tilt goes through sin AND cos, so the
        // trig comes after this, not before.
        float nx = (float)(worldX - Centre.X), nz = (float)(worldZ - Centre.Z);
        float far = 580f + extra;                                      // the box's max reach, with room to spare
        // This compares squared distances and needs no sin or cos, so the common far-away case
        // costs only a few multiplies.
        if (nx * nx + nz * nz > far * far) return false;
        var (lx, lz) = ToLocal(worldX, worldZ);

        // The runway with its end zones.
        float half = 16f + extra;
        if (MathF.Abs(lx) < HalfWidth + half && MathF.Abs(lz) < HalfLength + 96f + half) return true;

        // The admin approach between runway and apron, then the hardstand.
        if (BoxSdf(lx, lz, ApronSide * (HalfWidth + 31f) * 0.5f, -40f,
                   (31f - HalfWidth) * 0.5f + half, 9f + half) < 0f)
            return true;
        // The hardstand is grown by extra as a rounded offset and gets no fixed 16 m margin,
        // unlike the runway, the approach and the tower pad.
        if (BoxSdf(lx, lz, ApronSide * 58f, -40f, 27f, 38f) < extra)
            return true;

        // The control tower's pad.
        float tx = lx - ApronSide * 54f, tz = lz - (-89f), s = 16f + extra;
        // The tower pad is a circle of radius 16 + extra.
        return tx * tx + tz * tz < s * s;
    }

    /// <summary>
    /// The parked jets' spots: nose toward the runway, one lane each so they never
    /// overlap.
    /// </summary>
    public (Vector3 pos, float yaw) JetSpot(int slot)
    {
        // Slot 0 takes the outer spot, in line with the hardstand centre. Every other slot gets
        // an inner spot 52 m out: slot 1 is 20 m further toward +Z, and each later slot is 40 m
        // further toward −Z than the one before.
        float lx = slot == 0 ? ApronSide * 68f : ApronSide * 52f;
        float lz = slot == 0 ? -40f : -20f - 40f * (slot - 1);
        float yaw = Yaw + (ApronSide > 0 ? MathF.PI / 2f : -MathF.PI / 2f);
        return (ToWorld(lx, lz), yaw);
    }

    /// <summary>
    /// Signed distance to an axis-aligned box with half-extents hx and hz. For a box at the origin
    /// with half-extents 10 and 5, point (13, 9) gives 5 and point (2, 0) gives −5.
    /// </summary>
    private static float BoxSdf(float x, float z, float cx, float cz, float hx, float hz)
    {
        float dx = MathF.Abs(x - cx) - hx, dz = MathF.Abs(z - cz) - hz;
        float ox = MathF.Max(dx, 0f), oz = MathF.Max(dz, 0f);
        // Euclidean distance outside the box, the deepest axis inside it.
        return MathF.Sqrt(ox * ox + oz * oz) + MathF.Min(MathF.Max(dx, dz), 0f);
    }

    /// <summary>
    /// Signed distance to the airfield's tarmac — ≤ 0 on it, positive past it.
    /// </summary>
    public float TarmacDistance(float worldX, float worldZ)
    {
        var (lx, lz) = ToLocal(worldX, worldZ);
        return TarmacDistanceLocal(lx, lz);
    }

    /// <summary>
    /// Signed distance to the tarmac or the clearway strip along the runway,
    /// whichever is nearer.
    /// </summary>
    public float ClearwayDistance(float worldX, float worldZ)
    {
        var (lx, lz) = ToLocal(worldX, worldZ);
        float tarmac = TarmacDistanceLocal(lx, lz);
        // The clearway reaches 12 m either side of the centre line and runs 96 m past each end,
        // the same end zones that BarsRoad bars. The next two lines are BoxSdf written inline.
        float approach = MathF.Abs(lx) - 12f, far = MathF.Abs(lz) - (HalfLength + 96f);
        float ox = MathF.Max(approach, 0f), oz = MathF.Max(far, 0f);
        float clearway = MathF.Sqrt(ox * ox + oz * oz) + MathF.Min(MathF.Max(approach, far), 0f);
        return MathF.Min(tarmac, clearway);
    }

    /// <summary>
    /// Signed distance to the tarmac in local metres: the runway, the hardstand and
    /// the admin approach between them.
    /// </summary>
    public float TarmacDistanceLocal(float lx, float lz)
    {
        float d = BoxSdf(lx, lz, 0f, 0f, HalfWidth, HalfLength);                    // the runway
        float hx = ApronSide * 58f;
        float h = BoxSdf(lx, lz, hx, -40f, 27f, 38f);                               // the hardstand
        float fromX = HalfWidth, toX = 31f;
        // The approach runs from the runway edge out to 31 m, which is exactly the hardstand's
        // inner edge (58 − 27). The extra 2 m on x makes it overlap both, so the union has no
        // seam. With HalfWidth 15 it covers 13..33 m.
        float wx = ApronSide * ((fromX + toX) * 0.5f), whx = (toX - fromX) * 0.5f + 2f;
        float w = BoxSdf(lx, lz, wx, -40f, whx, 9f);                                // the admin approach

        // The minimum of the three distances is the distance to their union.
        return MathF.Min(d, MathF.Min(h, w));
    }
}
