using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen.Features;

/// <summary>
/// A pond: a depression with level water, sitting on the land. Its one hard rule is that the WATER is
/// level even though the GROUND is not — so the surface is the given rim height less a small lip, and the
/// bed is sloped beneath it, deepest at the middle.
/// </summary>
public sealed class PondFeature : TerrainFeature
{
    // Inside this radius the bed sits exactly on the floor; from here it curves up to the rim over the
    // remaining quarter. Kept fairly high so most of the pond is at full depth, with only a short taper.
    private const float RimFraction = 0.72f;

    // The level surface sits this far below the rim height it was given.
    private const float LipDrop = 0.7f;

    private readonly float _x;
    private readonly float _z;
    private readonly float _radius;
    private readonly float _depth;
    private readonly float _surfaceY;
    private readonly PondShape _shape;

    public PondFeature(float x, float z, float radius, float depth, float rimHeight, PondShape shape)
    {
        _x = x;
        _z = z;
        _radius = radius;
        _shape = shape;
        _depth = depth;
        _surfaceY = rimHeight - LipDrop;
    }

    /// <summary>Longest reach of the outline from the centre.</summary>
    private float Reach => _radius * _shape.MaxReach;

    public override (float X0, float Z0, float X1, float Z1) Bounds
    {
        get
        {
            // The true size depends on the direction — a neck or a point can stick out well past the
            // radius — so budget for the longest reach the shape can give.
            var reach = _radius * _shape.MaxReach;
            return (_x - reach, _z - reach, _x + reach, _z + reach);
        }
    }

    public override bool IsCarving => true;

    public override bool Evaluate(float x, float z, float baseHeight, out float surface, out float influence)
    {
        var dx = x - _x;
        var dz = z - _z;
        var distance = MathF.Sqrt(dx * dx + dz * dz);
        // Cheap rejection before working out the outline in this direction. Reach never exceeds
        // MaxReach, because each wave adds at most its amplitude and the 0.55 floor is below 1.
        if (distance >= _radius * _shape.MaxReach)
        {
            surface = 0f;
            influence = 0f;
            return false;
        }

        // t is 0 at the centre and 1 on the wavy shore in this direction, so the profile follows
        // the outline rather than the base circle.
        var t = distance / (_radius * _shape.ReachToward(dx, dz));
        if (t >= 1f)
        {
            surface = 0f;
            influence = 0f;
            return false;
        }

        // The bed is deepest at the centre and meets the surface at the shore. With rim 5 and
        // depth 2, the surface is 4.3 and the centre bed 2.3. At t = 0.5, r is 0.75, so the bed is
        // at 2.8.
        var r = 1f - t * t;
        surface = _surfaceY - _depth * r;
        // Influence is full out to t = 0.72 and eases to none at the shore, so the carve blends
        // into the ground instead of ending on a step.
        influence = 1f - TerrainNoise.SmoothStep(RimFraction, 1f, t);
        return true;
    }

    public override float WaterDistance(float x, float z)
    {
        var dx = x - _x;
        var dz = z - _z;
        // Zero anywhere inside the outline. Beyond it, this is the gap to the shore measured along
        // the same direction.
        return MathF.Max(0f, MathF.Sqrt(dx * dx + dz * dz) - _radius * _shape.ReachToward(dx, dz));
    }

    public override float WaterBed(float x, float z)
    {
        var dx = x - _x;
        var dz = z - _z;
        // At the centre ReachToward gives 1, so t is 0 there. The result is full bed out to t =
        // 0.82 and none from the shore outward.
        var t = MathF.Sqrt(dx * dx + dz * dz) / (_radius * _shape.ReachToward(dx, dz));
        return 1f - TerrainNoise.SmoothStep(0.82f, 1f, t);
    }

    public override void CollectWater(List<WaterPatch> into)
    {
        // The seed comes from the centre's coordinates. z passes through uint so that a negative
        // hash is not sign-extended over x's bits.
        var key = ((long)_x.GetHashCode() << 20) ^ (uint)_z.GetHashCode();

        // The patch is a zero-length segment at the centre, with a radius just inside the carve, and
        // carries the irregular outline.
        into.Add(new WaterPatch(_x, _z, _x, _z, Radius: Reach * 0.94f,
            SurfaceA: _surfaceY, SurfaceB: _surfaceY, Depth: _depth + LipDrop,
            Run: key, Index: 0, Shape: _shape));
    }

    /// <summary>The surface is level across the whole pond; this is the height it holds.</summary>
    public float SurfaceY => _surfaceY;

    /// <summary>The radius of the pond's base circle.</summary>
    public float Radius => _radius;

    /// <summary>How the pond's edge wavers about its circle. The renderer draws the rim with the same
    /// function, so the sheet of water meets the bank along the line that is actually water.</summary>
    public PondShape Shape => _shape;
}

/// <summary>
/// A pond's outline as a sum of sine waves in the angle: a handful of orders of modulation, each with its
/// own amount and rotation, added to the plain circle.
///
/// Amplitudes fall with order (0.3, 0.16, 0.1, 0.07, 0.04) and are scaled per pond, so several features
/// can show together and add.
/// </summary>
public sealed class PondShape
{
    /// <summary>The orders, and how hard each one pulls. Listed once so the shape and its bound agree.</summary>
    private static readonly int[] Orders = { 2, 3, 4, 5, 7 };
    private static readonly float[] Strengths = { 0.30f, 0.16f, 0.10f, 0.07f, 0.04f };

    private readonly float[] _amplitude;
    private readonly float[] _phaseX;
    private readonly float[] _phaseZ;

    public PondShape(int seed, int cellX, int cellZ, int slot)
    {
        _amplitude = new float[Orders.Length];
        _phaseX = new float[Orders.Length];
        _phaseZ = new float[Orders.Length];

        float spread = 0f;
        for (var k = 0; k < Orders.Length; k++)
        {
            // Hash slots from 200 upward: sixteen per pond slot, three per order.
            var slot2 = 200 + slot * 16 + k * 3;

            // The strength varies per pond within a fixed range, so two ponds with the same combination
            // put their corners in different places.
            var amp = WorldSeed.ToRange(WorldSeed.Hash(seed, cellX, cellZ, slot2), 0.25f, 1f) * Strengths[k];
            _amplitude[k] = amp;
            // spread ends up between a quarter and all of the summed strengths (0.1675 to 0.67),
            // so MaxReach lies between about 1.17 and 1.67.
            spread += amp;

            // A unit vector at a random angle, the wave's rotation — precomputed, so the evaluator never
            // takes a single atan2.
            var rx = WorldSeed.ToRange(WorldSeed.Hash(seed, cellX, cellZ, slot2 + 1), -1f, 1f);
            var rz = WorldSeed.ToRange(WorldSeed.Hash(seed, cellX, cellZ, slot2 + 2), -1f, 1f);
            var length = MathF.Sqrt(rx * rx + rz * rz);
            // A random pair near the origin gives no usable direction, so the wave falls back to
            // rotation zero.
            if (length > 0.001f)
            {
                rx /= length;
                rz /= length;
            }
            else
            {
                rx = 1f;
                rz = 0f;
            }

            _phaseX[k] = rx;
            _phaseZ[k] = rz;
        }

        // The plain circle's unit reach plus every wave at its strongest.
        MaxReach = 1f + spread;
    }

    /// <summary>
    /// Longest reach the outline can give, for bounds: every wave at full strength at once.
    /// </summary>
    public float MaxReach { get; }

    /// <summary>The outline radius along a unit direction, from the center (1 is the plain circle).</summary>
    public float Reach(float dirX, float dirZ)
    {
        // The direction is treated as (cos θ, sin θ). Multiplying by it again as a complex number
        // turns order k into k+1 with no trig call. A direction that is not unit length would
        // scale every step.
        var cos = dirX;
        var sin = dirZ;
        var k = 1;
        var r = 1f;
        for (var i = 0; i < Orders.Length; i++)
        {
            // k carries over between orders, so order 7 is reached from 5 in two steps.
            while (k < Orders[i])
            {
                var next = cos * dirX - sin * dirZ;
                sin = cos * dirZ + sin * dirX;
                cos = next;
                k++;
            }

            // The dot with the unit phase is cos(kθ − φ), which stays between −1 and 1, so each
            // order moves the radius by at most its amplitude.
            r += _amplitude[i] * (cos * _phaseX[i] + sin * _phaseZ[i]);
        }

        // Floor it, so deep notches never pull the outline in to the centre or turn it inside out.
        // Better a small lumpy pond than a hole.
        return MathF.Max(r, MinReach);
    }

    /// <summary>
    /// This is below 1, so the floor never pushes Reach above MaxReach.
    /// </summary>
    private const float MinReach = 0.55f;

    /// <summary>The outline in a specific direction, from its center — what the sampler interpolates.</summary>
    public float ReachToward(float dx, float dz)
    {
        var length = MathF.Sqrt(dx * dx + dz * dz);
        // At the centre there is no direction; the plain circle stands in so nothing divides by
        // zero.
        return length < 0.001f ? 1f : Reach(dx / length, dz / length);
    }

    /// <summary>The same thing, as a fraction of the pond's radius, for the renderer.</summary>
    public float Fraction(float dx, float dz) => ReachToward(dx, dz) / MaxReach;

    /// <summary>
    /// The i-th of the 16 directions an outline is pinned at, as the renderer interpolates it.
    /// </summary>
    public static (float X, float Z) RingDirection(int index) => Ring16[index & 15];

    /// <summary>
    /// Unit vectors every 22.5 degrees, starting at +X and turning toward +Z.
    /// </summary>
    private static (float X, float Z)[] BuildRing16()
    {
        return new (float X, float Z)[]
        {
            (1f, 0f),
            (0.9238795f, 0.38268343f),
            (0.70710677f, 0.70710677f),
            (0.38268343f, 0.9238795f),
            (0f, 1f),
            (-0.38268343f, 0.9238795f),
            (-0.70710677f, 0.70710677f),
            (-0.9238795f, 0.38268343f),
            (-1f, 0f),
            (-0.9238795f, -0.38268343f),
            (-0.70710677f, -0.70710677f),
            (-0.38268343f, -0.9238795f),
            (0f, -1f),
            (0.38268343f, -0.9238795f),
            (0.70710677f, -0.70710677f),
            (0.9238795f, -0.38268343f),
        };
    }

    private static readonly (float X, float Z)[] Ring16 = BuildRing16();
}
