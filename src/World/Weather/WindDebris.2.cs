/*
 * Turns weather inputs (wind speed in m/s, rain rate, snow cover, wetness and season) into
 * strengths for wind-driven particles: falling leaves, petals, sliding snow and stripped needles.
 * It also builds a per-biome debris profile. Every method is a static function built from Godot
 * Mathf.SmoothStep ramps and clamps, so there is no shared state and no call order. Evaluate gates
 * on the Onset..Full wind ramp, scales seasonal base weights by snow and wetness, then picks a
 * biome-specific mix and palette, drawing seasonal colors from LeafPalette.
 */
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// Wind-blown debris per biome: meadow petals, forest/rainforest leaves, savanna grass, taiga
/// needles, sand/dust on beaches and deserts, volcanic ash and cinders. Emitted only above
/// <see cref="Onset"/>.
/// </summary>
public static class WindDebris
{
    // Below Onset: no debris. Full is where the debris strength saturates.
    public const float Onset = 4.2f;
    /// <summary>
    /// Both are wind speeds fed to SmoothStep in Evaluate, which follows an S-curve between them.
    /// At 10 m/s, t = 5.8/12.3 ≈ 0.47 and t²(3−2t) ≈ 0.46.
    /// </summary>
    public const float Full = 16.5f;

    /// <summary>Leaf-color palette for the season — greens, autumn colors, then bare grey-brown.</summary>
    public static (Color A, Color B, Color C) LeafPalette(Season season) => season switch
    {
        Season.Spring => (new Color(0.42f, 0.66f, 0.24f), new Color(0.55f, 0.74f, 0.30f), new Color(0.88f, 0.78f, 0.82f)),
        Season.Summer => (new Color(0.26f, 0.52f, 0.18f), new Color(0.38f, 0.58f, 0.22f), new Color(0.52f, 0.64f, 0.28f)),
        Season.Autumn => (new Color(0.82f, 0.54f, 0.14f), new Color(0.76f, 0.24f, 0.10f), new Color(0.60f, 0.38f, 0.16f)),
        _ => (new Color(0.48f, 0.42f, 0.32f), new Color(0.40f, 0.36f, 0.28f), new Color(0.54f, 0.48f, 0.36f)),
    };

    /// <summary>
    /// Canopy leaf-fall (0..1), driven by wind above ~4.5 m/s, plus in autumn a light-breeze onset
    /// from ~0.8 m/s. Strongest in autumn, present in spring and summer, none in winter.
    /// Rain peels extra leaves off in gusts.
    /// </summary>
    public static float CanopyFall(Season season, float windSpeed, float rainMmH)
    {
        // seasonLoss both gates the result and scales the gust term, so winter returns before wind
        // or rain are looked at.
        float seasonLoss = season switch
        {
            Season.Autumn => 1.0f,
            Season.Summer => 0.14f,
            Season.Spring => 0.18f,
            _ => 0.0f,
        };
        if (seasonLoss <= 0f)
        {
            return 0f;
        }
        // Already-ready autumn leaves come loose from a light breeze; the rest need stronger wind.
        float readyLoss = season == Season.Autumn ? 0.07f * Mathf.SmoothStep(0.8f, 3.5f, windSpeed) : 0f;
        // The gust term ramps from 0 at 4.5 m/s to full at 17 m/s. Example: autumn, 10 m/s and 4
        // mm/h rain give a smoothstep of about 0.41 and a rainBoost of 1.25, so the result is
        // about 0.51. The autumn ready term is only 0.07 there, so Max picks the gust term.
        float gustLoss = Mathf.SmoothStep(4.5f, 17f, windSpeed) * seasonLoss;
        // Rain raises the gust loss by up to 50%, saturating at 8 mm/h. It does not touch the
        // light-breeze term.
        float rainBoost = 1f + 0.5f * Mathf.Clamp(rainMmH / 8f, 0f, 1f);
        // Max rather than a sum keeps the breeze and gust sources from stacking. In spring and
        // summer the ready term is zero, so only gusts count.
        return Mathf.Clamp(Mathf.Max(readyLoss * seasonLoss, gustLoss * rainBoost), 0f, 1f);
    }

    /// <summary>Meadow flowering-tree petal drift strength from the blended season (petals exist in spring and early summer).</summary>
    public static float PetalFall(Vector4 seasons, float windSpeed, float rainMmH)
    {
        // X counts fully and Y at 12%, so a blend wholly in Y still yields 0.12 and passes the
        // 0.01 gate.
        float petalSeason = seasons.X + 0.12f * seasons.Y;
        if (petalSeason <= 0.01f)
        {
            return 0f;
        }
        // gust never drops below 0.3, so petals drift even in calm air once the season allows. It
        // reaches 0.65 at 9 m/s.
        float gust = 0.3f + 0.35f * Mathf.SmoothStep(0.5f, 9f, windSpeed);
        float rainLift = 1f + 0.3f * Mathf.Clamp(rainMmH / 5f, 0f, 1f);
        // At full petal season, 9+ m/s wind and 5+ mm/h rain, the product is 0.7 × 0.65 × 1.3 ≈
        // 0.59, which clamps to 0.5.
        return Mathf.Clamp(petalSeason * 0.7f * gust * rainLift, 0f, 0.5f);
    }

    /// <summary>
    /// Snow sliding off snowy slopes, from thaw or strong wind. Driven by the snow-cover estimate;
    /// 0 on bare or shallow snow cover.
    /// </summary>
    public static float SnowSlide(float snowCover, float temperatureC, float windSpeed)
    {
        // A snowCover at or below 0.12 returns 0, and from 0.45 up the factor is 1.
        float steepSnow = Mathf.SmoothStep(0.12f, 0.45f, snowCover);
        if (steepSnow <= 0f)
        {
            return 0f;
        }
        float leeSlide = 0.35f * Mathf.SmoothStep(-5f, 1.5f, temperatureC); // thawing snow
        float gustSlide = 0.8f * Mathf.SmoothStep(4f, 13f, windSpeed);      // with the wind
        // Thaw and wind compete through Max. Example: cover 0.3 gives a factor of about 0.57, 0 °C
        // gives about 0.30 and 8 m/s gives about 0.33, so the result is about 0.19.
        return Mathf.Clamp(steepSnow * Mathf.Max(leeSlide, gustSlide), 0f, 1f);
    }

    /// <summary>Conifer needle strip-off — only in storm-force gusts.</summary>
    public static float NeedleFall(float windSpeed, float rainMmH)
    {
        // There is nothing below 6 m/s whatever the rain, because rain only multiplies this term.
        float gust = Mathf.SmoothStep(6f, 18f, windSpeed);
        float rainLift = 1f + 0.4f * Mathf.Clamp(rainMmH / 8f, 0f, 1f);
        // The peak is 0.6 × 1.4 = 0.84 at 18 m/s with 8+ mm/h rain, so the clamp does not bind.
        return Mathf.Clamp(gust * 0.6f * rainLift, 0f, 1f);
    }

    /// <summary>
    /// Per-biome debris mix for the current strength: amounts per particle class and three
    /// palette colors.
    /// </summary>
    public static Profile Evaluate(BiomeTable.Biome biome, Season season, float windSpeed, float snowCover, float wetness)
    {
        // strength is the shared wind gate for every biome branch. At or below Onset, or within
        // 0.001 of zero strength, the default Profile comes back with zero amount and all-zero
        // colors.
        float strength = Mathf.SmoothStep(Onset, Full, windSpeed);
        if (strength <= 0.001f)
        {
            return default;
        }
        // Soaked debris stays put.
        float wetScale = 1f - Mathf.Clamp(wetness, 0f, 1f) * 0.30f;
        // Snow-buried ground yields no wind-blown litter.
        float groundClear = 1f - Mathf.SmoothStep(0.15f, 0.65f, snowCover);

        // These seasonal base weights exceed 1 in places (autumn canopy 1.35, spring ground 1.25)
        // and are not normalised. The per-biome scale factors and the final clamp keep Amount
        // within 0..1.
        float leavesCanopy = season switch
        {
            Season.Spring => 0.55f,
            Season.Summer => 0.70f,
            Season.Autumn => 1.35f,
            Season.Winter => 0.0f,
            _ => 0.5f,
        };
        float leavesGround = season switch
        {
            Season.Spring => 1.25f,
            Season.Summer => 0.75f,
            Season.Autumn => 0.15f,
            Season.Winter => 0f,
            _ => 0.5f,
        };
        // Winter grass is already cut back by snow cover here, before any branch applies its own
        // scaling.
        float grass = season switch
        {
            Season.Spring => 0.75f,
            Season.Summer => 1.0f,
            Season.Autumn => 0.9f,
            Season.Winter => 0.18f * groundClear,
            _ => 0.7f,
        };

        // These seasonal colors feed several branches. Forest uses all three, while other branches
        // swap in leafA only in autumn or outside spring.
        var (leafA, leafB, leafC) = LeafPalette(season);

        // Each branch sums its own weight terms, then multiplies by strength, a biome scale and
        // usually wetScale, and clamps to 0..1. The weights passed into the Profile are not
        // clamped. Values passed but left out of sum, such as litter, change only the mix, not
        // Amount.
        switch (biome)
        {
            case BiomeTable.Biome.Forest:
            case BiomeTable.Biome.Rainforest:
            {
                bool rain = biome == BiomeTable.Biome.Rainforest;
                // Rainforest trees keep some foliage in winter.
                float needles = (biome == BiomeTable.Biome.Rainforest && season == Season.Winter ? 0.25f : leavesCanopy) * (0.9f + 0.1f * groundClear);
                float petals = rain ? 0.05f : 0.18f;
                float shrubGrass = 0.22f * grass * groundClear;
                float deadwood = 0.25f * leavesGround * groundClear;
                float litter = season == Season.Winter ? 0.25f : 0.06f;
                // Worked case: autumn forest at 10 m/s, no snow, dry. needles 1.35 + petals 0.18 +
                // shrubGrass 0.198 + deadwood 0.0375 gives a sum of about 1.77, so amount ≈ 0.457
                // × 1.77 × 0.85 ≈ 0.69.
                float sum = needles + petals + shrubGrass + deadwood;
                float amount = Mathf.Clamp(strength * sum * 0.85f * wetScale, 0f, 1f);
                return new Profile(amount, needles, petals, shrubGrass, deadwood, litter, leafA, leafB, leafC);
            }
            case BiomeTable.Biome.Meadow:
            {
                float fresh = 0.45f * leavesCanopy;
                float shrub = 0.55f * grass * groundClear;
                float deadwood = 0.85f * leavesGround * groundClear;
                float sum = fresh + shrub + deadwood;
                float amount = Mathf.Clamp(strength * sum * 0.78f * wetScale, 0f, 1f);
                // Spring: flowering-tree tints; otherwise the seasonal leaf palette.
                Color tint = season == Season.Spring ? new Color(0.92f, 0.85f, 0.42f) : leafA;
                Color tintB = season == Season.Spring ? new Color(0.90f, 0.72f, 0.80f) : leafB;
                // The third color is the same green in every season, and the two constant 0.04
                // weights are passed through without entering sum.
                Color cleaf = new Color(0.38f, 0.60f, 0.22f);
                return new Profile(amount, fresh, 0.04f, shrub, deadwood, 0.04f, tint, tintB, cleaf);
            }
            case BiomeTable.Biome.Plains:
            case BiomeTable.Biome.Grassland:
            {
                float flowers = 0.22f * leavesCanopy;
                float grassBlades = 0.85f * grass * groundClear;
                float shrubs = 0.35f * leavesGround * groundClear;
                float sum = flowers + grassBlades + shrubs;
                float amount = Mathf.Clamp(strength * sum * 0.75f * wetScale, 0f, 1f);
                Color straw = new Color(0.68f, 0.62f, 0.32f);
                Color leafBrown = new Color(0.42f, 0.56f, 0.24f);
                // Plains and Grassland share one mix. The first color is leafA only in autumn and
                // a fixed green otherwise, while the second is straw all year.
                Color castA = season == Season.Autumn ? leafA : leafBrown;
                return new Profile(amount, flowers, 0.05f, grassBlades, shrubs, 0.05f, castA, straw, leafB);
            }
            case BiomeTable.Biome.Savanna:
            {
                // Savanna winter keeps 0.35 of the canopy weight instead of 0. Its grass term
                // ignores the seasonal grass weight and depends only on snow.
                float sparse = 0.28f * (season == Season.Winter ? 0.35f : leavesCanopy);
                float grassC = 0.9f * groundClear;
                float sum = (sparse + grassC) * 0.8f;
                float amount = Mathf.Clamp(strength * sum * 0.75f * wetScale, 0f, 1f);
                Color c = new Color(0.78f, 0.64f, 0.30f);
                Color c2 = new Color(0.64f, 0.48f, 0.22f);
                Color c3 = new Color(0.52f, 0.54f, 0.24f);
                // The fourth weight, 0.10 × groundClear, is passed through but is not part of sum.
                return new Profile(amount, sparse, 0.08f, grassC, 0.10f * groundClear, 0.12f, c, c2, c3);
            }
            case BiomeTable.Biome.Taiga:
            {
                float needlesC = 0.18f * leavesCanopy;
                // conifer is fixed regardless of season or snow, so Taiga keeps debris even under
                // deep winter snow, with a sum of at least 0.85 × 0.72 ≈ 0.61.
                float conifer = 0.85f;
                float shrubG = 0.15f * grass * groundClear;
                float sum = (needlesC + conifer + shrubG) * 0.72f;
                float amount = Mathf.Clamp(strength * sum * wetScale, 0f, 1f);
                return new Profile(amount, needlesC, conifer, shrubG, 0f, 0.18f,
                    new Color(0.22f, 0.38f, 0.20f), new Color(0.36f, 0.44f, 0.24f),
                    season == Season.Autumn ? leafA : new Color(0.42f, 0.32f, 0.22f));
            }
            case BiomeTable.Biome.Swamp:
            {
                float growth = 0.32f * leavesCanopy;
                float deat = 0.65f * grass * groundClear;
                // The 0.18 constant lets Swamp produce debris in winter under full snow, with a
                // sum of at least 0.18 × 0.68 ≈ 0.12.
                float sum = (growth + deat + 0.18f) * 0.68f;
                float amount = Mathf.Clamp(strength * sum * wetScale, 0f, 1f);
                return new Profile(amount, growth, 0.12f, deat, 0.05f, 0.22f,
                    new Color(0.36f, 0.44f, 0.22f), new Color(0.46f, 0.38f, 0.22f), season == Season.Autumn ? leafA : new Color(0.30f, 0.36f, 0.18f));
            }
            case BiomeTable.Biome.Tundra:
            {
                float tundraGrass = 0.42f * groundClear;
                float tundra = 0.38f * grass * groundClear;
                float tundraCanopy = 0.30f * groundClear;
                // Every summed term carries groundClear, so deep snow silences Tundra entirely.
                // The first Profile weight uses leavesCanopy but is left out of sum.
                float sum = (tundraGrass + tundra + tundraCanopy) * 0.55f;
                float amount = Mathf.Clamp(strength * sum * wetScale, 0f, 1f);
                return new Profile(amount, 0.08f * leavesCanopy * groundClear, tundraGrass, tundra, 0f, tundraCanopy,
                    new Color(0.54f, 0.46f, 0.32f), new Color(0.42f, 0.44f, 0.28f), new Color(0.62f, 0.38f, 0.24f));
            }
            case BiomeTable.Biome.Beach:
            case BiomeTable.Biome.Desert:
            {
                // Sand and dust.
                float dust = 0.35f * groundClear;
                float grains = 0.45f * groundClear;
                // Season plays no part here. On bare ground sum is 0.36, so Amount peaks at 0.36 ×
                // wetScale.
                float sum = (dust + grains) * 0.45f;
                float amount = Mathf.Clamp(strength * sum * wetScale, 0f, 1f);
                return new Profile(amount, 0f, 0.15f * groundClear, dust, 0f, grains,
                    new Color(0.76f, 0.66f, 0.44f), new Color(0.64f, 0.52f, 0.34f), new Color(0.82f, 0.72f, 0.52f));
            }
            case BiomeTable.Biome.Volcanic:
            {
                // Ash and embers; neither snow nor wetness damps them.
                float amount = Mathf.Clamp(strength * 0.75f, 0f, 1f);
                // Amount tops out at 0.75 when strength reaches 1, and only the fifth weight slot
                // is set.
                return new Profile(amount, 0f, 0f, 0f, 0f, 1f,
                    new Color(0.26f, 0.24f, 0.22f), new Color(0.42f, 0.36f, 0.32f), new Color(0.88f, 0.42f, 0.14f));
            }
            // Biomes without a branch get the same empty profile as calm wind.
            default:
                return default;
        }
    }

    /// <summary>
    /// Amount is the clamped 0..1 overall density. The five weights are unclamped relative mix
    /// values, in the order each branch passes them, and ColorA to ColorC are the particle palette.
    /// </summary>
    public readonly record struct Profile(
        float Amount,
        float LeafWeight,
        float NeedleWeight,
        float GrassWeight,
        float PetalWeight,
        float CinderWeight,
        Color ColorA,
        Color ColorB,
        Color ColorC);
}
