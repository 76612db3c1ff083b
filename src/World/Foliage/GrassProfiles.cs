using System;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Foliage
{
    /// <summary>
    /// Per-biome ground-cover tuning for the grass pass: how dense the sward
    /// is, how tall, which blade forms it grows, and the colour of a single
    /// blade.
    /// </summary>
    public static class GrassProfiles
    {
        /// <summary>How many blade forms there are.</summary>
        public const int KindCount = 5;

        /// <summary>
        /// Row order must follow BiomeTable.Biome, because For, Blend and PickBiome index by the
        /// biome's integer value. Blend and PickBiome walk exactly 15 rows.
        /// </summary>
        private static readonly GrassProfile[] Table =
        {
            //                                           density min   max    tint                           pull
            GrassProfile.Barren,                                           // Beach
            GrassProfile.Barren,                                           // Rock
            GrassProfile.Barren,                                           // Snow
            GrassProfile.Barren,                                           // Glacier
            new(10f, 0.5f, 0.85f, new(0.17f, 0.175f, 0.090f), 0.40f),      // Tundra
            new(22f, 0.6f, 1.05f, new(0.105f, 0.185f, 0.050f), 0.18f),     // Taiga
            new(34f, 0.65f, 1.15f, new(0.090f, 0.195f, 0.040f), 0.12f),    // Forest
            new(48f, 0.85f, 1.50f, new(0.070f, 0.200f, 0.035f), 0.10f),    // Rainforest
            new(58f, 0.95f, 1.75f, new(0.105f, 0.180f, 0.050f), 0.22f),    // Swamp
            new(82f, 0.80f, 1.30f, new(0.100f, 0.235f, 0.035f), 0.08f),    // Meadow — deepest, greenest (pasture)
            new(48f, 0.90f, 1.50f, new(0.155f, 0.205f, 0.065f), 0.55f),    // Plains
            new(70f, 0.80f, 1.40f, new(0.140f, 0.205f, 0.060f), 0.42f),    // Grassland
            new(44f, 1.10f, 1.90f, new(0.255f, 0.215f, 0.085f), 0.45f),    // Savanna — tallest and most gold, the dry sward
            new(1.8f, 0.60f, 1.05f, new(0.230f, 0.200f, 0.100f), 0.50f),   // Desert
            GrassProfile.Barren,
        };

        /// <summary>
        /// The per-blade VARIETY behind the lusher biomes — five blade FORMS,
        /// mixed per spot rather than one broadcast stipple that read as plain
        /// green noise. Indexed by <see cref="GrassKind"/>.
        /// </summary>
        private static readonly GrassShape[] Shapes =
        {
            // Fine — the reference blade, unchanged
            new(1.00f, 1.00f, 0.25f, 0.65f, 0.6f, 1.0f,  1.00f,  0.10f, 0f,     1f,   0.6f,  1f),
            // Broad — short, thick, soft sward pile
            new(0.72f, 1.25f, 0.50f, 0.90f, 0.45f, 0.75f, 1.55f, 0.30f, 0f,     0.8f, 1.2f,  1.2f),
            // Wispy — tall, thick, well-flexed tuft (the grassy meadow look)
            new(1.30f, 0.90f, 0.30f, 0.70f, 0.35f, 0.65f, 0.85f, 0.10f, 0.28f, 1.5f, 1.0f,  1.4f),
            // Reed — tall and slender, only the crown bows, and only in the wind
            new(1.40f, 0.65f, 0.00f, 0.15f, 0.85f, 1.0f,  1.00f, 0.10f, 0.12f, 0.5f, 0.4f,  0.7f),
            // Tussock — stiff straight whips that only earn it in the gusts
            new(0.58f, 1.50f, 0.60f, 1.00f, 0.70f, 1.0f,  0.85f, 0.15f, 0.40f, 0.4f, 0.3f,  0.8f),
        };

        /// <summary>Which forms a biome is made of (matching <see cref="GrassProfile.Density"/> — a biome with no foliage draws none).</summary>
        private static readonly (GrassKind Kind, float Weight)[][] Mixes =
        {
            Array.Empty<(GrassKind, float)>(),                      // Beach
            Array.Empty<(GrassKind, float)>(),                      // Rock
            Array.Empty<(GrassKind, float)>(),                      // Snow
            Array.Empty<(GrassKind, float)>(),                      // Glacier
            new (GrassKind, float)[] { (GrassKind.Tussock, 0.70f), (GrassKind.Fine, 0.30f) },                                            // Tundra
            new (GrassKind, float)[] { (GrassKind.Fine, 0.60f), (GrassKind.Tussock, 0.25f), (GrassKind.Broad, 0.15f) },                 // Taiga
            new (GrassKind, float)[] { (GrassKind.Broad, 0.50f), (GrassKind.Fine, 0.50f) },                                              // Forest
            new (GrassKind, float)[] { (GrassKind.Broad, 0.70f), (GrassKind.Fine, 0.30f) },                                              // Rainforest
            new (GrassKind, float)[] { (GrassKind.Reed, 0.65f), (GrassKind.Broad, 0.20f), (GrassKind.Fine, 0.15f) },                     // Swamp
            new (GrassKind, float)[] { (GrassKind.Fine, 0.75f), (GrassKind.Broad, 0.15f), (GrassKind.Wispy, 0.10f) },                    // Meadow
            new (GrassKind, float)[] { (GrassKind.Fine, 0.70f), (GrassKind.Wispy, 0.30f) },                                              // Plains
            new (GrassKind, float)[] { (GrassKind.Fine, 0.70f), (GrassKind.Wispy, 0.20f), (GrassKind.Tussock, 0.10f) },                 // Grassland
            new (GrassKind, float)[] { (GrassKind.Wispy, 0.75f), (GrassKind.Tussock, 0.25f) },                                          // Savanna — bladework
            new (GrassKind, float)[] { (GrassKind.Tussock, 1.00f) },                                                                     // Desert — fan-tillered clumps
            Array.Empty<(GrassKind, float)>(),
        };

        /// <summary>The blade form for a kind.</summary>
        public static GrassShape Shape(GrassKind kind) => Shapes[(int)kind];

        /// <summary>The share of a biome's blades that can turn to straw.</summary>
        public static float DryAmount(BiomeTable.Biome biome) => DryPatch[(int)biome];

        /// <summary>
        /// Patchy late-summer dryness, BY BIOME — the share of blades in a
        /// biome that TURN to straw. A spot that draws dry still needs to be
        /// DRY, see <see cref="Dryness"/>.
        /// </summary>
        private static readonly float[] DryPatch =
        {
            0f, 0f, 0f, 0f, 0.35f, 0.12f, 0.10f, 0f, 0.15f, 0.10f, 0.30f, 0.24f, 0.30f, 0.20f, 0f,
        };

        /// <summary>The broad layer of the dryness field.</summary>
        public const float DryFrequency = 0.03f;

        /// <summary>The finer second layer in that read.</summary>
        public const float DryDetailFrequency = 0.11f;

        /// <summary>Which form a blade grows, and so how it reads in a gust.</summary>
        private const float KindFrequency = 0.08f;

        /// <summary>The colour a fully dried blade's tint moves to.</summary>
        public static readonly (float R, float G, float B) Straw = (0.290f, 0.245f, 0.110f);

        /// <summary>
        /// The clumping of which biome a spot's blade is drawn from, so
        /// border mixes read as patches rather than feather noise.
        /// </summary>
        private const float BorderClumpFrequency = 0.35f;

        /// <summary>
        /// Where grass STOPS earning its blade: the slope band (degrees)
        /// over which density eases out.
        /// </summary>
        public const float SlopeFadeLo = 24f;
        /// <summary>
        /// Density is untouched below SlopeFadeLo and zero from here up. In between it follows a
        /// smoothstep, so 29° gives t = 0.5 and a factor of 0.5.
        /// </summary>
        public const float SlopeFadeHi = 34f;

        /// <summary>
        /// Below this height nothing grows, so the shoreline is not
        /// carpeted over.
        /// </summary>
        public const float ShoreClearance = 0.6f;

        /// <summary>How much brighter a blade is than its corrected colour, per channel.</summary>
        public const float BladeLift = 1.12f;

        /// <summary>The density at which a biome's sward counts as fully closed.</summary>
        private const float ClosedSward = 55f;

        /// <summary>The grass profile of a biome.</summary>
        public static GrassProfile For(BiomeTable.Biome biome) => Table[(int)biome];

        /// <summary>
        /// Blends the per-biome profiles across a surface's <see cref="BiomeTable.Weights"/>
        /// into ONE tuft profile for it.
        ///
        /// Density adds by weight, so half a sward and half nothing reads as
        /// half. Appearance takes its weighted MEAN over GROWING biomes only.
        /// Density then eases out on steep slopes and stops below the shore.
        /// </summary>
        public static (float Density, float ScaleMin, float ScaleMax, (float R, float G, float B) Tint, float HuePull) Blend(
            System.ReadOnlySpan<float> weights, float height, float slopeDegrees)
        {
            float density = 0, min = 0, max = 0, huePull = 0;
            float r = 0, g = 0, b = 0, grow = 0;
            for (int i = 0; i < 15; i++)
            {
                float w = weights[i];
                // A zero or negative weight is skipped so it cannot subtract from any sum.
                if (w <= 0) continue;

                var p = Table[i];
                // Density sums over every biome, barren ones included. A cell half Forest and half
                // a zero-density biome gets 34 × 0.5 = 17.
                density += p.Density * w;
                // Scale, tint and pull come only from growing biomes, so a barren profile's
                // numbers never dilute the look of the grass beside it.
                if (p.Grows)
                {
                    min += p.ScaleMin * w;
                    max += p.ScaleMax * w;
                    r += p.Tint.R * w;
                    g += p.Tint.G * w;
                    b += p.Tint.B * w;
                    huePull += p.HuePull * w;
                    grow += w;
                }
            }

            // Renormalise by the growing weight alone. With Forest 0.25, Rainforest 0.25 and the rest
            // barren, grow = 0.5 and min = (0.65·0.25 + 0.85·0.25) / 0.5 = 0.75.
            if (grow > 1e-4f)
            {
                float inv = 1f / grow;
                min *= inv; max *= inv;
                r *= inv; g *= inv; b *= inv;
                huePull *= inv;
            }
            else
            {
                // No growing biome here — a tuft with zero density never draws,
                // so these only need to be VALID numbers, not grass.
                min = max = 1f;
                r = g = b = 1f;
            }

            // Climbing out of the gentle valleys: an ease, not a cliff.
            float gentle = 1f - Smooth01(SlopeFadeLo, SlopeFadeHi, slopeDegrees);

            // Down at the water line: a HARD floor rather than an ease.
            float clear = height >= ShoreClearance ? 1f : 0f;

            // The shore floor is a step and the slope fade an ease. Both only scale density, so
            // appearance is unaffected.
            density *= gentle * clear;
            return (density, min, max, (r, g, b), huePull);
        }

        /// <summary>
        /// THE COLOUR OF A WHOLE BLADE, and the single place it is decided —
        /// the tint pulled toward the ground under it by <paramref name="pull"/>.
        /// The ground is first scaled to the tint's luminance, so the pull
        /// moves the hue without changing the brightness.
        /// </summary>
        public static (float R, float G, float B) BladeColour(
            (float R, float G, float B) ground, (float R, float G, float B) tint, float pull)
        {
            // The floor keeps near-black ground from dividing by zero.
            float luma = System.MathF.Max(Luminance(ground.R, ground.G, ground.B), 1e-3f);
            // Scale the ground to the tint's luminance. Forest's tint has luma ≈ 0.161, so grey
            // ground at 0.3 becomes ≈ 0.161 grey. With pull 0.12, R = 0.09 + (0.161 − 0.09)·0.12 ≈
            // 0.099, then ×1.12 ≈ 0.110.
            float isoBoost = Luminance(tint.R, tint.G, tint.B) / luma;
            float dr = Lerp(tint.R, ground.R * isoBoost, pull) * BladeLift;
            float dg = Lerp(tint.G, ground.G * isoBoost, pull) * BladeLift;
            float db = Lerp(tint.B, ground.B * isoBoost, pull) * BladeLift;
            // BladeLift can push a channel past 1, so the result is clamped.
            return (Math.Clamp(dr, 0f, 1f), Math.Clamp(dg, 0f, 1f), Math.Clamp(db, 0f, 1f));
        }

        /// <summary>How dry a spot is, 0..1 — two noise layers over the jitter seed.</summary>
        public static float Dryness(int jitterSeed, float x, float z)
        {
            // The broad layer carries 0.75 of the read and the detail layer 0.25. Each has its own
            // seed offset, so the two patterns never line up.
            float raw = TerrainNoise.Value(jitterSeed + 7001, x * DryFrequency, z * DryFrequency) * 0.75f
                      + TerrainNoise.Value(jitterSeed + 7013, x * DryDetailFrequency, z * DryDetailFrequency) * 0.25f;
            // A raw value at or below 0.05 is fully green and one at or above 0.55 fully dry. A
            // raw value of 0.3 gives 0.5.
            return Smooth01(0.05f, 0.55f, raw);
        }

        /// <summary>
        /// WHICH BIOME a spot's blade is drawn from — each growing biome in
        /// proportion to its weight times its density, chosen by a clumped
        /// noise plus the spot's own jitter. A spot with nothing growing
        /// falls back to Meadow.
        /// </summary>
        public static BiomeTable.Biome PickBiome(System.ReadOnlySpan<float> weights,
                                                 int seed, float x, float z, float jitter)
        {
            float total = 0f;
            int last = -1;
            for (int i = 0; i < 15; i++)
            {
                // Each share is weight × density, so denser biomes claim more blades than their
                // weight alone. Forest 0.5 (34) against Savanna 0.5 (44) gives 17 to 22, about
                // 56% Savanna.
                float share = weights[i] * Table[i].Density;
                if (share > 0f)
                {
                    total += share;
                    last = i;
                }
            }

            // No positive share means no biome to draw from.
            if (last < 0) return BiomeTable.Biome.Meadow;

            float clump = TerrainNoise.Value(seed + 7101, x * BorderClumpFrequency, z * BorderClumpFrequency);
            // The clamp keeps pick strictly below total, so the walk below lands inside the list.
            // The 0.55 noise term clumps picks and the 0.6 jitter term breaks up the clumps.
            float pick = Math.Clamp(0.5f + 0.55f * clump + 0.6f * (jitter - 0.5f), 0f, 0.9999f) * total;
            // This walk must use the same share rule and order as the first, or pick and total
            // disagree.
            for (int i = 0; i < 15; i++)
            {
                float share = weights[i] * Table[i].Density;
                if (share <= 0f) continue;

                pick -= share;
                if (pick < 0f) return (BiomeTable.Biome)i;
            }

            // Reached only when rounding leaves pick at or above zero after the last share.
            return (BiomeTable.Biome)last;
        }

        /// <summary>
        /// Which blade form a spot in a biome grows, by the biome's mix, a
        /// broad noise and the spot's own jitter.
        /// </summary>
        public static GrassKind PickKind(BiomeTable.Biome biome, int seed, float x, float z, float jitter)
        {
            var mix = Mixes[(int)biome];
            // An empty mix needs a valid kind all the same.
            if (mix.Length == 0) return GrassKind.Fine;

            // The per-biome offset gives each biome its own kind pattern.
            float noise = TerrainNoise.Value(seed + 7201 + (int)biome * 13, x * KindFrequency, z * KindFrequency);
            // Pick is not scaled by the mix total, so each mix's weights must sum to 1. Any
            // shortfall goes to the last kind through the fallback below.
            float pick = Math.Clamp(0.5f + 0.8f * noise + 0.3f * (jitter - 0.5f), 0f, 0.9999f);
            foreach (var (kind, weight) in mix)
            {
                pick -= weight;
                if (pick < 0f) return kind;
            }

            return mix[mix.Length - 1].Kind;
        }

        /// <summary>How closed a biome's sward is, 0..1.</summary>
        public static float Cover(BiomeTable.Biome biome) =>
            Math.Clamp(For(biome).Density / ClosedSward, 0f, 1f);

        /// <summary>
        /// Rec. 709 luminance weights.
        /// </summary>
        private static float Luminance(float r, float g, float b) =>
            0.2126f * r + 0.7152f * g + 0.0722f * b;

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float Smooth01(float lo, float hi, float x)
        {
            // lo must be below hi.
            float t = Math.Clamp((x - lo) / (hi - lo), 0f, 1f);
            return t * t * (3f - 2f * t);
        }
    }
}
