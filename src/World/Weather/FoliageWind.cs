namespace Zalteno.Core.World.Weather;

using System;
using Godot;

/// <summary>
/// Pure math for foliage sway, with no Godot-scene dependencies and no calls to
/// the global RNG.
/// </summary>
public static class FoliageWind
{
    private static uint Mix(uint h)
    {
        h ^= h >> 16;
        h *= 0x7feb352dU;
        h ^= h >> 15;
        h *= 0x846ca68bU;
        h ^= h >> 16;
        return h;
    }

    /// <summary>
    /// Keeps the top 24 bits of the mixed hash and divides by 2^24, so the result is in [0, 1) and
    /// never reaches 1.
    /// </summary>
    private static float Hash(int x, int y)
        => (Mix((uint)(x * 668265261) ^ Mix((uint)(y + 374761393))) >> 8) / 16777216f;

    /// <summary>Value noise in [0, 1), bilinear interpolation of corner hashes.</summary>
    public static float Noise(float px, float py)
    {
        // Floor before the int cast so negative coordinates round down: -0.5 gives cell -1 with fx
        // 0.5, where a plain cast would give cell 0.
        var floorX = MathF.Floor(px);
        var floorY = MathF.Floor(py);
        var fx = px - floorX;
        var fy = py - floorY;
        var ix = (int)floorX;
        var iy = (int)floorY;
        // The 3t²-2t³ fade has zero slope at the cell edges, so the noise shows no creases along
        // the grid; fx 0.25 becomes 0.15625.
        fx = fx * fx * (3f - (2f * fx));
        fy = fy * fy * (3f - (2f * fy));
        var v00 = Hash(ix, iy);
        var v10 = Hash(ix + 1, iy);
        var v01 = Hash(ix, iy + 1);
        var v11 = Hash(ix + 1, iy + 1);
        var bottom = v00 + ((v10 - v00) * fx);
        var top = v01 + ((v11 - v01) * fx);
        return bottom + ((top - bottom) * fy);
    }

    /// <summary>
    /// A point projected onto the flow frame: along-flow depth, then across-flow
    /// distance squashed toward the flow. The projection is linear and commutes
    /// with any constant offset, so the anchors can stay world-space Vector2s.
    /// </summary>
    private static Vector2 Frame(Vector2 p, Vector2 d)
        => new(
            p.Dot(d),
            p.Dot(new Vector2(-d.Y, d.X)) * 0.45f);

    /// <summary>
    /// One parallax layer of the gust noise; the travel is scaled by k, so
    /// deeper layers flow slower.
    /// </summary>
    private static Vector2 Layer(Vector2 xz, Vector2 d, Vector2 anchor, float travel, float k)
        => Frame(xz, d) - anchor - new Vector2(travel * k, 0f);

    /// <summary>
    /// Moves one anchor so it stays valid when the flow turns from the angle
    /// <paramref name="from"/> to the angle <paramref name="to"/> (radians) around
    /// its pivot, a point in XZ. Doubles, so the accumulator stays exact.
    /// </summary>
    public static (double X, double Z) Rebase(
        (double X, double Z) anchor, double pivotX, double pivotZ,
        double from, double to)
    {
        var (fromFX, fromFZ) = FrameD(pivotX, pivotZ, from);
        var (toFX, toFZ) = FrameD(pivotX, pivotZ, to);
        // Shifts the anchor by how far the pivot moves in frame space, so the pivot samples the
        // same noise before and after the turn.
        return (anchor.X + (toFX - fromFX), anchor.Z + (toFZ - fromFZ));
    }

    /// <summary>
    /// Projection at an arbitrary angle, in doubles, with the same 0.45 squash
    /// as Frame.
    /// </summary>
    private static (double X, double Z) FrameD(double x, double z, double angle)
    {
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        // Equals Frame when d is (cos, sin), so Rebase and GustAt agree on the frame.
        return (x * cos + z * sin, (x * -sin + z * cos) * 0.45);
    }

    /// <summary>
    /// Gust strength in [0, 1] at a world point: two domain-warped noise layers
    /// sliding along the flow frame.
    /// </summary>
    public static float GustAt(float x, float z, Vector2 direction, Vector2 anchor, float travel)
    {
        // A near-zero direction falls back to +X instead of normalizing a vector of almost no
        // length.
        var d = direction.Length() > 0.001f ? direction.Normalized() : new Vector2(1f, 0f);
        var xz = new Vector2(x, z);
        var warpDir = Layer(xz, d, anchor, travel, 0.55f) * 0.009f;
        // Centred on zero, each warp component is in [-0.5, 0.5); the offset keeps the second
        // component from repeating the first.
        var warp = new Vector2(Noise(warpDir.X, warpDir.Y), Noise(warpDir.X + 17.3f, warpDir.Y + 41.9f)) - new Vector2(0.5f, 0.5f);
        var baseNoise = Layer(xz, d, anchor, travel, 1.0f) + (warp * 38f);
        var b1 = Noise(baseNoise.X * 0.018f, baseNoise.Y * 0.018f);
        var p2 = Layer(xz, d, anchor, travel, 1.3f);
        var f2 = Noise((p2.X * 0.07f) + 31.7f + (warp.X * 1.5f), (p2.Y * 0.07f) + 11.3f + (warp.Y * 1.5f));
        // The 0.7/0.3 blend stays in [0, 1); blends below 0.3 give no gust, those above 0.8 give
        // full strength, and 0.55 gives 0.5.
        return SmoothStep(0.3f, 0.8f, (b1 * 0.7f) + (f2 * 0.3f));
    }

    private static float SmoothStep(float from, float to, float x)
    {
        var t = Math.Clamp((x - from) / (to - from), 0f, 1f);
        return t * t * (3f - (2f * t));
    }
}
