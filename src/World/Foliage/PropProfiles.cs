using System;

namespace Zalteno.Core.World.Foliage;

using Zalteno.Core.World.Gen;

/// <summary>What a biome is allowed to grow, per unit of terrain materiality.</summary>
public readonly record struct PropProfile(
    float BushDensity,
    float FlowerDensity,
    (float R, float G, float B) FoliageTint);

/// <summary>
/// Per-biome prop vocabulary — the counterpart to <see cref="BiomeBlend"/> for everything that happens above the
/// ground. Trees are absent here: only bushes and flowers are described.
///
/// Volcanic leaves both at zero: cinder ground, no geometry. A biome declares its prop profile in one place,
/// indexed by its biome identity.
/// </summary>
public static class PropProfiles
{
    //             bush   flower   foliage tint (multiplier)
    private static readonly PropProfile[] Table =
    {
        new(0.000f, 0.000f, (1.00f, 1.00f, 1.00f)),   // Ocean
        new(0.000f, 0.000f, (1.00f, 1.00f, 1.00f)),   // Beach
        new(0.000f, 0.000f, (1.00f, 1.00f, 1.00f)),   // Volcanic — no dirt to root in
        new(0.000f, 0.000f, (1.00f, 1.00f, 1.00f)),   // Lake
        new(0.004f, 0.010f, (0.72f, 0.72f, 0.60f)),   // Desert — the odd parched shrub, few blooms
        new(0.030f, 0.015f, (0.62f, 0.70f, 0.55f)),   // Steppe — scattered dry clumps
        new(0.045f, 0.040f, (0.60f, 0.72f, 0.52f)),   // Savanna
        new(0.055f, 0.080f, (0.55f, 0.74f, 0.50f)),   // TropicalForest — rich in bloom, low spreading cover
        new(0.028f, 0.030f, (0.58f, 0.66f, 0.48f)),   // ChaparralWoodland
        new(0.022f, 0.220f, (0.78f, 0.86f, 0.62f)),   // TemperateRainforest — deep undergrowth, high flower weight
        new(0.014f, 0.110f, (0.80f, 0.82f, 0.58f)),   // TemperateForest
        new(0.018f, 0.130f, (0.80f, 0.80f, 0.55f)),   // BorealForest
        new(0.026f, 0.045f, (0.85f, 0.78f, 0.52f)),   // AlpineTundra — low ground cover, no canopy to keep out
        new(0.004f, 0.006f, (0.82f, 0.74f, 0.52f)),   // Salt — facies visually nothing, but the landform is Desert so a stray bush ruins the read
        new(0.000f, 0.000f, (1.00f, 1.00f, 1.00f)),   // Volcanic subaqueous — no vegetation at all
    };

    /// <summary>Profile for one biome, by <b>nominal</b> identity (transitional blending goes through
    /// <see cref="Blend"/> below).</summary>
    public static PropProfile For(BiomeTable.Biome biome) => Table[(int)biome];

    /// <summary>
    /// Blend of the per-source profiles, modulated by height (below the threshold vegetation is dropped
    /// outright) and slope (steep rock carries nothing). Returns the suppressed bush and flower densities and
    /// the blended foliage tint.
    /// </summary>
    public static (float Bush, float Flower, (float R, float G, float B) Tint) Blend(
        ReadOnlySpan<float> weights, float height, float slopeDegrees)
    {
        float bush = 0f, flower = 0f, r = 0f, g = 0f, b = 0f, totalWeight = 0f;
        // Rows are read by biome ordinal, so weights needs at least Table.Length entries in the
        // same order. A shorter span throws, and extra entries are ignored.
        for (int i = 0; i < Table.Length; i++)
        {
            float w = weights[i];
            // Zero or negative weights contribute nothing, not even to the tint normaliser.
            if (w <= 0f)
                continue;

            PropProfile p = Table[i];
            // Densities are not divided by the weight sum, so weights summing below 1 thin the
            // vegetation in proportion.
            bush += p.BushDensity * w;
            flower += p.FlowerDensity * w;

            if (p.BushDensity > 0f || p.FlowerDensity > 0f)
            {
                r += p.FoliageTint.R * w;
                g += p.FoliageTint.G * w;
                b += p.FoliageTint.B * w;
                totalWeight += w;
            }
        }

        // Guards the reciprocal below against a near-zero sum.
        if (totalWeight > 0.0001f)
        {
            // Tint accumulated over vegetating sources only, then renormalised, so sources without vegetation
            // don't pull the tint toward identity.
            float tintNorm = 1f / totalWeight;
            r *= tintNorm;
            g *= tintNorm;
            b *= tintNorm;
        }
        else
        {
            r = g = b = 1f;  // no vegetating source → identity tint, consistent with the multiplier semantics
        }

        // Full density up to 24°, none from 34°. At 29° t is 0.5 and the factor is 0.5.
        float smoothSlope = 1f - Smooth01(24f, 34f, slopeDegrees);
        // This is a hard cutoff rather than a ramp. A height of exactly 0.6 still vegetates, and
        // anything lower gets nothing.
        float smoothHeight = height >= 0.6f ? 1f : 0f;
        float suppression = smoothSlope * smoothHeight;
        return (bush * suppression, flower * suppression, (r, g, b));
    }

    private static float Smooth01(float lo, float hi, float x)
    {
        // Clamping holds x outside [lo, hi] at 0 or 1. hi must exceed lo or the division is by
        // zero.
        float t = Math.Clamp((x - lo) / (hi - lo), 0f, 1f);
        // Smoothstep 3t² − 2t³ has zero slope at both ends, so density eases in and out.
        return t * t * (3f - 2f * t);
    }
}
