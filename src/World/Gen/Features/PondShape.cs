namespace Zalteno.Core.World.Gen.Features;

/// <summary>
/// One pond's edge around its centre: the radius at each heading, as a smooth closed wobble assembled from a handful of harmonics of one
/// cell's hash.
///
/// This is the shape every reader shares, so a pond's index and the world agree about where its water ends. The harmonics come in two
/// kinds: small low-order ones (a few lobes) carry the genuine irregularity, and higher-order ones decay fast - because every harmonic of
/// order k repeats around the circle every 360/k degrees, and a high-order term with anything but a tiny amplitude reads as a fixed
/// polygon. The amplitudes sum to at most two thirds of the base, and a floor keeps the radius positive everywhere.
/// </summary>
public sealed class PondShape
{
    public PondShape(int seed, int cellX, int cellZ, int slot)
    {
        _amplitude = new float[Orders.Length];
        _phaseX = new float[Orders.Length];
        _phaseZ = new float[Orders.Length];

        var maxAmplitude = 0f;

        for (var k = 0; k < Orders.Length; k++)
        {
            // Each harmonic takes three streams and a slot takes sixteen, so five harmonics use 15
            // of a slot's streams and slots never overlap.
            var streamOfThis = 200 + slot * 16 + k * 3; // disjoint per slot
            // Random scale in [0.25, 1] of the order's strength; the strengths sum to 0.67, which
            // gives the two-thirds bound on the amplitudes.
            _amplitude[k] = WorldSeed.ToRange(WorldSeed.Hash(seed, cellX, cellZ, streamOfThis), 0.25f, 1f) * Strengths[k];
            maxAmplitude += _amplitude[k];

            var phaseX = WorldSeed.ToRange(WorldSeed.Hash(seed, cellX, cellZ, streamOfThis + 1), -1f, 1f);
            var phaseZ = WorldSeed.ToRange(WorldSeed.Hash(seed, cellX, cellZ, streamOfThis + 2), -1f, 1f);
            var phaseLength = MathF.Sqrt(phaseX * phaseX + phaseZ * phaseZ);
            // A phase vector near zero cannot be normalised, so it falls back to the unit x
            // direction; the negated test also catches NaN.
            if (!(phaseLength > 1e-3f)) { phaseX = 1f; phaseZ = 0f; phaseLength = 1f; }
            _phaseX[k] = phaseX / phaseLength;
            _phaseZ[k] = phaseZ / phaseLength;
        }

        // The harmonics can all add at once, so the base plus every amplitude bounds the reach.
        MaxReach = 1f + maxAmplitude;
    }

    /// <summary>The reach never shrinks below this, whatever the harmonics add up to.</summary>
    private const float MinReach = 0.55f;
    private readonly float[] _amplitude;
    private readonly float[] _phaseX, _phaseZ;

    /// <summary>The reach never exceeds this, at any heading: the base plus every amplitude, because the harmonics can all add at once.</summary>
    public float MaxReach { get; }

    /// <summary>The reach (radius) toward the unit heading (<paramref name="dirX"/>, <paramref name="dirZ"/>). Always positive and at most <see cref="MaxReach"/>.</summary>
    public float Reach(float dirX, float dirZ)
    {
        // cos(k·θ)/sin(k·θ) by rotation, then each harmonic placed at its own phase.
        var cosKTheta = dirX; var sinKTheta = dirZ;
        // Starts at power 1 because cos θ and sin θ are the heading itself; each rotation raises
        // the power by one.
        var power = 1;
        var sum = 1f;

        for (var k = 0; k < Orders.Length; k++)
        {
            var order = Orders[k];
            // Orders ascend, so the rotation only ever advances; from 5 to 7 it steps twice,
            // passing order 6 unused.
            while (power < order)
            {
                var next = cosKTheta * dirX - sinKTheta * dirZ;
                sinKTheta = cosKTheta * dirZ + sinKTheta * dirX;
                cosKTheta = next;
                power++;
            }

            // The unit phase vector turns each term into amplitude times cos(kθ − φ), so the term
            // swings between plus and minus its amplitude.
            sum += _amplitude[k] * (cosKTheta * _phaseX[k] + sinKTheta * _phaseZ[k]);
        }

        // With up to 0.67 subtracted the sum can drop to 0.33; the floor keeps the edge at least
        // 0.55 of the base.
        return MathF.Max(sum, MinReach);
    }

    /// <summary>The reach toward an arbitrary offset (normalised for the caller).</summary>
    public float ReachToward(float dx, float dz)
    {
        var length = MathF.Sqrt(dx * dx + dz * dz);
        // At the centre there is no heading, so the base radius 1 is returned.
        return length < 1e-3f ? 1f : Reach(dx / length, dz / length);
    }

    /// <summary>The reach in the direction of the offset as a fraction of <see cref="MaxReach"/>.</summary>
    public float Fraction(float dx, float dz) => ReachToward(dx, dz) / MaxReach;

    /// <summary>The unit directions the shape is probed along: sixteen headings, evenly spaced around the circle.</summary>
    public static (float x, float z) RingDirection(int index) => Ring16[index & 15];

    // Low orders carry the irregularity (2, 3, 4, 5 lobes); the highest one is a small accent.
    private static readonly int[] Orders = [2, 3, 4, 5, 7];
    /// <summary>
    /// Indexed alongside Orders; the two arrays must stay the same length.
    /// </summary>
    private static readonly float[] Strengths = [0.30f, 0.16f, 0.10f, 0.07f, 0.04f];

    // Sixteen headings, 22.5 degrees apart.
    private static readonly (float x, float z)[] Ring16 = BuildRing16();

    private static (float x, float z)[] BuildRing16()
    {
        // Hard-coded cos and sin of multiples of 22.5 degrees, so every reader probes exactly the
        // same headings.
        return
        [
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
        ];
    }
}
