/*
 * Maps each biome to bush and flower densities and a foliage tint, then blends them by per-biome
 * weights for one sample point. Blend sums the densities over every positive weight but averages
 * tint only over biomes that grow props. It then multiplies both densities by a slope fade and a
 * height cut-off.
 */
using System;
using Godot;
using Zalteno.Core.World.Gen;
using static Zalteno.Core.World.Gen.BiomeTable;

namespace Zalteno.Core.World.Foliage;

/// <summary>Per-biome prop densities and foliage tint.</summary>
public static class PropProfiles
{
    /// <summary>
    /// Indexes Table by the enum's integer value, so the table rows must follow Biome's order.
    /// </summary>
    public static PropProfile For(Biome biome) => Table[(int)biome];

    /// <summary>
    /// Biome-weighted bush and flower densities and foliage tint, gated by
    /// smoothstep(24...34 deg) on slope and a minimum height of 0.6.
    /// </summary>
    public static (float bush, float flower, (float r, float g, float b) tint) Blend(
        ReadOnlySpan<float> weights, float height, float slopeDegrees)
    {
        float br = 0f, fl = 0f;
        float tr = 0f, tg = 0f, tb = 0f, tw = 0f;

        // The loop runs over all 15 table rows, so weights must hold at least 15 entries or the
        // span indexer throws.
        for (int i = 0; i < Table.Length; i++)
        {
            float w = weights[i];
            // Zero or negative weights are skipped entirely, so they neither lower the densities
            // nor pull the tint.
            if (w <= 0f)
            {
                continue;
            }

            PropProfile p = Table[i];
            br += p.BushDensity * w;
            fl += p.FlowerDensity * w;

            // Tint is weighted only by biomes where props grow.
            if (p.BushDensity > 0f || p.FlowerDensity > 0f)
            {
                (float r, float g, float b) t = p.FoliageTint;
                tr += t.r * w;
                tg += t.g * w;
                tb += t.b * w;
                tw += w;
            }
        }

        // The tint is a weighted average. When no weighted biome grows props, tw stays 0 and the
        // tint falls back to white (1, 1, 1).
        if (tw > 1e-4f)
        {
            tr /= tw;
            tg /= tw;
            tb /= tw;
        }
        else
        {
            tr = tg = tb = 1f;
        }

        // The slope gate is 1 up to 24 degrees and 0 from 34 degrees. At 29 degrees t is 0.5,
        // smoothstep gives 0.5, and both densities halve.
        float slope = 1f - Smooth01(24f, 34f, slopeDegrees);
        // Below height 0.6 both densities become zero, while the tint is still returned.
        float window = height >= 0.6f ? 1f : 0f;

        float gate = slope * window;
        return (br * gate, fl * gate, (tr, tg, tb));
    }

    private static float Smooth01(float lo, float hi, float x)
    {
        // Smoothstep: t is clamped to [0, 1] and then mapped to 3t² − 2t³. lo must differ from hi,
        // or the division breaks.
        float t = Math.Clamp((x - lo) / (hi - lo), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    //                            BushDensity  FlowerDensity  (r, g, b)
    private static readonly PropProfile[] Table = new PropProfile[15]
    {
        //                               bush    flower      tint
        /* Ocean                 */ new(0.000f, 0.000f, (1.00f, 1.00f, 1.00f)),
        /* DeepWater             */ new(0.000f, 0.000f, (1.00f, 1.00f, 1.00f)),
        /* Shallows              */ new(0.000f, 0.000f, (1.00f, 1.00f, 1.00f)),
        /* Beach                 */ new(0.000f, 0.000f, (1.00f, 1.00f, 1.00f)),

        /* TemperateRainforest   */ new(0.004f, 0.010f, (0.72f, 0.72f, 0.60f)),
        /* TemperateShrublands   */ new(0.030f, 0.015f, (0.62f, 0.70f, 0.55f)),
        /* TemperateBroadleaf    */ new(0.045f, 0.040f, (0.60f, 0.72f, 0.52f)),
        /* TemperateConiferous   */ new(0.055f, 0.080f, (0.55f, 0.74f, 0.50f)),
        /* Alpine                */ new(0.028f, 0.030f, (0.58f, 0.66f, 0.48f)),

        /* Savanna               */ new(0.022f, 0.220f, (0.78f, 0.86f, 0.62f)),
        /* SubtropicalArid       */ new(0.014f, 0.110f, (0.80f, 0.82f, 0.58f)),
        /* TropicalArid          */ new(0.018f, 0.130f, (0.80f, 0.80f, 0.55f)),
        /* TropicalRainforest    */ new(0.026f, 0.045f, (0.85f, 0.78f, 0.52f)),

        /* TemperateSteppe       */ new(0.004f, 0.006f, (0.82f, 0.74f, 0.52f)),
        /* Ice                   */ new(0.000f, 0.000f, (1.00f, 1.00f, 1.00f)),
    };
}
