using System;
using System.Runtime.CompilerServices;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Ground cover: what the turf <i>carries</i>, and how thick. Distinct from <see cref="TreeProfile"/>,
/// which is one object; this is a <i>carpet</i> blanketing the land's growing band.
///
/// The table is BIOME-keyed: it holds one <see cref="GrassProfile"/> per biome, and
/// <see cref="Blend"/> weights them by the biome weights it is handed, so the sward fades into
/// bare ground rather than stopping on a contour.
///
/// Biomes that grow nothing hold <see cref="GrassProfile.Barren"/>, whose density is zero.
/// </summary>
public static class GrassProfiles
{
    /// <summary>Slope band, in degrees, over which the sward thins out rather than stopping dead.</summary>
    public const float SlopeFadeLo = 24f, SlopeFadeHi = 34f;

    /// <summary>Minimum height at which grass grows: grassland, not lakeshore.</summary>
    public const float ShoreClearance = 0.6f;

    /// <summary>
    /// How much brighter a blade is than the colour it is derived from, so the turf reads above
    /// the ground it stands on instead of blending into it. All three channels are scaled alike.
    /// </summary>
    public const float BladeLift = 1.12f;

    /// <summary>
    /// Density of a closed sward. <see cref="Cover"/> divides a biome's density by this value.
    /// </summary>
    private const float ClosedSward = 55f;

    private static readonly GrassProfile[] Table =
    [
        GrassProfile.Barren,          // Void
        GrassProfile.Barren,          // AbyssalTundra
        GrassProfile.Barren,          // Cliff
        GrassProfile.Barren,          // ToxicWasteland
        new GrassProfile(10f, 0.50f, 0.85f, (0.42f, 0.46f, 0.24f), 0.35f), // Rainforest
        new GrassProfile(22f, 0.60f, 1.05f, (0.28f, 0.42f, 0.16f), 0.30f), // CloudJungle
        new GrassProfile(34f, 0.65f, 1.15f, (0.24f, 0.44f, 0.13f), 0.55f), // Aspen
        new GrassProfile(48f, 0.85f, 1.50f, (0.20f, 0.46f, 0.12f), 0.20f), // BorealConifer
        new GrassProfile(58f, 0.95f, 1.75f, (0.26f, 0.40f, 0.14f), 0.60f), // AlpineFir
        new GrassProfile(82f, 0.80f, 1.30f, (0.26f, 0.52f, 0.13f), 0.15f), // Meadowland
        new GrassProfile(64f, 0.90f, 1.50f, (0.34f, 0.50f, 0.15f), 0.40f), // Chaparral
        new GrassProfile(70f, 0.80f, 1.40f, (0.36f, 0.48f, 0.16f), 0.15f), // Savanna
        new GrassProfile(44f, 1.1f, 1.9f, (0.46f, 0.46f, 0.17f), 0.25f), // WarmMeadow
        new GrassProfile(1.8f, 0.6f, 1.05f, (0.44f, 0.42f, 0.20f), 0.40f), // Grassland
        GrassProfile.Barren,
    ];

    /// <summary>
    /// Indexes by the enum's integer value, so Table rows must follow the enum order.
    /// </summary>
    public static GrassProfile For(BiomeTable.Biome biome) => Table[(int)biome];

    /// <summary>
    /// Blends the per-biome profiles by the given biome weights, then thins the density by slope
    /// and removes it below <see cref="ShoreClearance"/>.
    /// </summary>
    /// <returns>
    /// Weighted density, the averaged scale bounds, the averaged tint and the averaged hue pull.
    /// </returns>
    public static (float density, float scaleMin, float scaleMax,
                   (float R, float G, float B) tint, float huePull) Blend(
        ReadOnlySpan<float> weights, float height, float slopeDegrees)
    {
        float d = 0f, lo = 0f, hi = 0f, r = 0f, g = 0f, b = 0f, p = 0f, span = 0f;
        // Reads exactly 15 weights, one per Table row in the same order, so the span must hold at
        // least 15 entries.
        for (int i = 0; i < 15; i++)
        {
            float w = weights[i];
            if (w <= 0f) continue;
            GrassProfile pr = Table[i];
            // Density is summed over every biome, barren included, so barren weight thins the
            // sward: half Meadowland (82) and half Cliff gives 41.
            d += pr.Density * w;
            if (pr.Grows)
            {
                lo += pr.ScaleMin * w;
                hi += pr.ScaleMax * w;
                r += pr.Tint.R * w;
                g += pr.Tint.G * w;
                b += pr.Tint.B * w;
                p += pr.HuePull * w;
                span += w;
            }
        }

        // Scale, colour and hue pull are averaged over the growing biomes only, so barren's
        // placeholder values never enter the mix. Density is not: it wants to reach zero.
        if (span > 1e-4f)
        {
            // Divides by the growing weight only, so half Meadowland and half Cliff still yields
            // Meadowland's own tint and scale.
            float k = 1f / span;
            lo *= k; hi *= k;
            r *= k; g *= k; b *= k;
            p *= k;
        }
        else { lo = hi = 1f; r = g = b = 1f; }

        // The sward thins out on steep slopes and is absent below the shore clearance.
        float slope = 1f - Smooth01(SlopeFadeLo, SlopeFadeHi, slopeDegrees);
        // A hard cut rather than a fade; a height of exactly ShoreClearance still grows.
        float shore = height >= ShoreClearance ? 1f : 0f;
        // At 29 degrees the fade is halfway, so density halves; at 34 degrees or more it is zero.
        d *= slope * shore;

        return (d, lo, hi, (r, g, b), p);
    }

    /// <summary>
    /// Colour of a blade. The tint is rescaled to the ground's luminance and mixed with the
    /// ground colour by <paramref name="pull"/>: at 0 the blade takes the ground colour, at 1 the
    /// tint at the ground's luminance. The result is lifted by <see cref="BladeLift"/> and clamped.
    /// </summary>
    public static (float R, float G, float B) BladeColour(
        (float R, float G, float B) ground, (float R, float G, float B) tint, float pull)
    {
        // Value comes from the ground; hue from the tint, mixed with the ground.
        float val = Luminance(ground.R, ground.G, ground.B);
        // The floor keeps a black tint from dividing by zero.
        float tl = MathF.Max(Luminance(tint.R, tint.G, tint.B), 0.001f);
        // Ground luminance 0.3 against tint luminance 0.4 gives k = 0.75, so the tint keeps its
        // hue at the ground's brightness.
        float k = val / tl;                       // rescale tint to the ground's luminance
        // BladeLift can push a channel past 1, which the clamp below removes.
        float r = Lerp(ground.R, tint.R * k, pull) * BladeLift;
        float g = Lerp(ground.G, tint.G * k, pull) * BladeLift;
        float b = Lerp(ground.B, tint.B * k, pull) * BladeLift;
        return (Math.Clamp(r, 0f, 1f), Math.Clamp(g, 0f, 1f), Math.Clamp(b, 0f, 1f));
    }

    /// <summary>
    /// The carpet's cover on its own scale: the biome's density over the closed-sward density,
    /// clamped to 0..1.
    /// </summary>
    public static float Cover(BiomeTable.Biome biome) =>
        Math.Clamp(For(biome).Density / ClosedSward, 0f, 1f);

    private static float Luminance(float r, float g, float b) => 0.2126f * r + 0.7152f * g + 0.0722f * b;
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private static float Smooth01(float lo, float hi, float x)
    {
        // Needs hi greater than lo; equal bounds would divide by zero.
        float t = Math.Clamp((x - lo) / (hi - lo), 0f, 1f);
        // Smoothstep: flat at both ends, so the fade has no visible edge.
        return t * t * (3f - 2f * t);
    }
}
