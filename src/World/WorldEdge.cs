using System;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.World;

/// <summary>
///     Officer 25 — the world edge. <see cref="WorldPreset.WorldRadius" /> has always been a radius;
///     nothing before this made you feel it. This is the shared storm-band math every system uses
///     to agree where open world ends and wall begins, so nothing is pushed straight through it.
/// </summary>
public static class WorldEdge
{
    /// <summary>The wall band, capped for small worlds — never wider than a quarter of the room.</summary>
    public const float StormBand = 1000f;

    public const float DistrictSlack = 200f;

    public const float StormWindSpeed = 38f;
    public const float StormCurrent = 6f;
    public const float StormPush = 25f;
    public const float StormTurn = 0.6f;

    /// <summary>
    /// Radius 2000 gives a 500 band, and radius 8000 hits the 1000 cap.
    /// </summary>
    public static float BandFor(WorldPreset preset) => MathF.Min(StormBand, preset.WorldRadius * 0.25f);

    /// <summary>
    ///     The Taproot chamber's own district floats outside the world disk. X and Z only — the
    ///     on-ground drift, tap, and currents each add their own height test, exactly as
    ///     <see cref="TaprootChamber.Inside" /> itself leaves the vertical to its caller.
    /// </summary>
    public static bool InChamberDistrict(WorldPreset preset, Vector3 at)
    {
        var x0 = TaprootChamber.DistrictX(preset);
        const float pad = 296f;
        return at.X >= x0 - pad && at.X <= x0 + 1920f + pad
                                && at.Z >= -pad && at.Z <= 5152f + pad;
    }

    /// <summary>The shared edge test. Anything with no horizontal position at all counts as gone.</summary>
    public static bool Beyond(WorldPreset preset, Vector3 at)
    {
        if (!at.IsFinite()) return true;
        double r = preset.WorldRadius;
        // Comparing squares skips a square root, and a point exactly on the rim counts as inside.
        if (at.X * at.X + at.Z * at.Z <= r * r) return false;
        return !InChamberDistrict(preset, at);
    }

    /// <summary>0 short of the wall band, 1 at and past the disk edge, smoothstep between; the Taproot district is 0 everywhere.</summary>
    public static float StormStrength(WorldPreset preset, Vector3 at)
    {
        // A non-finite position gets full storm, matching Beyond.
        if (!at.IsFinite()) return 1f;
        var dist = Math.Sqrt(at.X * at.X + at.Z * at.Z);
        float r = preset.WorldRadius, band = BandFor(preset);
        if (dist <= r - band || InChamberDistrict(preset, at)) return 0f;
        // Radius 4000 with band 1000 at distance 3500 gives t = 0.5, and smoothstep maps that to
        // 0.5.
        float t = Mathf.Clamp((float)((dist - (r - band)) / band), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>Horizontal metres of world left — how the room reports thinning air (Glass Hunter's bound).</summary>
    public static float RoomLeft(WorldPreset preset, Vector3 at) =>
        preset.WorldRadius - (float)Math.Sqrt(at.X * at.X + at.Z * at.Z);

    /// <summary>Unit horizontal pull back toward the coast; zero dead-centre rather than a NaN.</summary>
    public static Vector3 Inward(Vector3 at)
    {
        var dir = new Vector3(-at.X, 0f, -at.Z);
        // Near the centre the direction is undefined, so it returns zero instead of normalizing.
        return dir.LengthSquared() > 1e-6 ? dir.Normalized() : Vector3.Zero;
    }

    /// <summary>
    ///     Officer 18's wind, inward from the edge: the drifting ash, the underwater schools, and
    ///     riding both is what teaches "there is a wall" without a finger pointing at it.
    /// </summary>
    public static Vector2 StormWind(WorldPreset preset, Vector3 at, out float strength)
    {
        strength = StormStrength(preset, at);
        var dir = Inward(at);
        return new Vector2((float)dir.X, (float)dir.Z) * (StormWindSpeed * strength);
    }

    /// <summary>Swimmer current, same falloff as <see cref="StormWind" />.</summary>
    public static Vector3 Current(WorldPreset preset, Vector3 at)
    {
        var dir = Inward(at);
        return dir * (StormCurrent * StormStrength(preset, at));
    }

    /// <summary>
    ///     Inward acceleration for a horrible surface: turn and ease, find the wall at a bounded
    ///     speed. Horizontal only — a swimmer finds the surface by itself — and zero anywhere the
    ///     wall band does not reach, so calm surface physics stays bit-exact.
    /// </summary>
    public static Vector3 Push(WorldPreset preset, Vector3 at, Vector3 velocity, float dt)
    {
        var strength = StormStrength(preset, at);
        if (strength <= 0f) return Vector3.Zero;
        var dir = Inward(at);
        // Positive only when moving outward, since dir points inward.
        float along = -(float)velocity.Dot(dir);
        // RoomLeft goes negative past the disk edge, so flooring it at StormPush keeps the divisor
        // at 25 or more and the ease-out finite.
        float left = MathF.Max(RoomLeft(preset, at), StormPush);
        // Braking term v²/(2d), scaled by 1.5, so outward motion is eased to a stop within the
        // room left. With 20 m/s outward and 100 m left: 1.5 × 400 / 200 = 3.
        float easeOut = along > 0f ? 1.5f * along * along / (2f * left) : 0f;
        return dir * ((easeOut + StormPush * strength) * dt);
    }

    /// <summary>Radians of turn toward the coast for a heading on past the wall — the surface's own sea steering, zero off the edge.</summary>
    public static float TurnRate(WorldPreset preset, Vector3 at, Vector3 forward)
    {
        var strength = StormStrength(preset, at);
        var fwd = new Vector3(forward.X, 0f, forward.Z);
        // A purely vertical heading has no horizontal direction to turn.
        if (strength <= 0f || fwd.LengthSquared() < 1e-6) return 0f;
        fwd = fwd.Normalized();
        var dir = Inward(at);
        // Signed angle from the heading to the inward direction, clamped to ±1 radian. Heading
        // straight out (π) still turns at most 0.6 × strength radians.
        return Mathf.Clamp(MathF.Atan2((float)fwd.Cross(dir).Y, (float)fwd.Dot(dir)), -1f, 1f)
               * StormTurn * strength;
    }
}
