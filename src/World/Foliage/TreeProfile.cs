using System;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Density is scaled by blend weight, slope, shore and stand cover. The five species weights only
/// matter relative to each other within a slot. Fir and pine default to zero, so rows that omit
/// them never pick conifer meshes.
/// </summary>
public readonly record struct TreeProfile(
    float Density, float BirchWeight, float MapleWeight, float DeadWeight,
    (float R, float G, float B) FoliageTint,
    float FirWeight = 0f, float PineWeight = 0f);

public static class TreeProfiles
{
    /// <summary>
    /// Indexed by (int)biome, so row order must follow the Biome enum. BlendSingle and BaseDensity
    /// read exactly 15 rows. Rows with zero density grow no trees and are left out of the tint.
    /// </summary>
    private static readonly TreeProfile[] Table =
    [
        new(0.0000f, 0f,    0f,    0f,    (1.00f, 1.00f, 1.00f)),
        new(0.0000f, 0f,    0f,    0f,    (1.00f, 1.00f, 1.00f)),
        new(0.0000f, 0f,    0f,    0f,    (1.00f, 1.00f, 1.00f)),
        new(0.0000f, 0f,    0f,    0f,    (1.00f, 1.00f, 1.00f)),
        new(0.0007f, 0.12f, 0f,    0.45f, (0.50f, 0.45f, 0.35f), 0.2f,  0.65f),
        new(0.0115f, 0.12f, 0f,    0.10f, (0.35f, 0.45f, 0.28f), 1.0f,  0.8f),
        new(0.0110f, 0.75f, 0.16f, 0.03f, (0.25f, 0.48f, 0.20f), 0.22f, 0.18f),
        new(0.0140f, 0.22f, 1.00f, 0.00f, (0.20f, 0.50f, 0.15f), 0.04f, 0f),
        new(0.0068f, 0.35f, 0f,    0.90f, (0.30f, 0.40f, 0.22f), 0.06f, 0f),
        new(0.0056f, 0.80f, 0.14f, 0f,    (0.30f, 0.50f, 0.18f), 0.05f, 0.10f),
        new(0.0042f, 0.60f, 0.12f, 0.05f, (0.35f, 0.48f, 0.20f), 0.04f, 0.30f),
        new(0.0020f, 0.50f, 0.05f, 0.10f, (0.38f, 0.48f, 0.22f), 0f,    0.30f),
        new(0.0012f, 0.08f, 0.60f, 0.30f, (0.55f, 0.46f, 0.25f), 0f,    0.08f),
        new(0.0002f, 0f,    0f,    1.00f, (0.65f, 0.55f, 0.38f)),
        new(0.0003f, 0f,    0f,    1.00f, (0.45f, 0.42f, 0.40f)),
    ];

    public const float SlopeFadeLo = 18f;
    public const float SlopeFadeHi = 28f;
    public const float ShoreClearance = 2f;
    public const float HealthPerRadius = 1100f;
    public const float DeadToughness = 0.6f;

    public static TreeProfile For(BiomeTable.Biome biome) => Table[(int)biome];

    /// <summary>
    /// Mesh ranges must match the Variant calls in BlendSingle: birch 0–4, maple 5–9, dead 10–19,
    /// fir 20–22, pine 23–25.
    /// </summary>
    public static bool IsConifer(int meshIndex) => meshIndex is >= 20 and <= 25;
    public static bool IsMaple(int meshIndex) => meshIndex is >= 5 and <= 9;

    /// What a felled bole is made of: hardwood for grown maples, plain wood
    /// for brush and every other tree.
    public static string WoodOf(int meshIndex, TreeStage stage) =>
        IsMaple(meshIndex) && stage != TreeStage.Brush ? "hardwood_log" : "wood_log";

    /// Bonus resin from felling a grown conifer. Zero for everything else.
    public static int ResinFrom(int meshIndex, TreeStage stage, int logs) =>
        IsConifer(meshIndex) && stage != TreeStage.Brush
            ? Math.Max(1, (logs + 2) / 4)
            : 0;

    /// <summary>
    /// Maples need tier 2; every other mesh, brush included, is tier 1.
    /// </summary>
    public static int TierOf(int meshIndex) => IsMaple(meshIndex) ? 2 : 1;

    public static MaterialKind MaterialOf(int meshIndex, TreeStage stage) => stage switch
    {
        TreeStage.Brush => MaterialKind.Brush,
        _ => IsMaple(meshIndex) ? MaterialKind.Hardwood : MaterialKind.Softwood,
    };

    /// A whole tree's hit points, scaled from the trunk radius; dead trees
    /// are weaker, brush scales with height.
    public static float HealthOf(TreePlacement tree) => tree.Stage == TreeStage.Brush
        ? 12f + 5.5f * tree.Height
        : HealthPerRadius * TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale
            * (tree.IsDead ? DeadToughness : 1f);

    /// Trunk hit points: half the whole tree's, or a height-based amount for brush.
    public static float TrunkHealthOf(TreePlacement tree) => tree.Stage == TreeStage.Brush
        ? 8f + 3f * tree.Height
        : HealthOf(tree) * 0.5f;

    /// How many logs felling a tree of the given height drops, from 1 to 8.
    public static int LogsFrom(float heightMetres) =>
        Math.Clamp((int)Math.Round(heightMetres * 0.34f), 1, 8);

    /// A slot's expected density, effective species mix and viewing tint —
    /// the table evaluated against a stand's mix, conifer share and state.
    /// `weights` is a slot's blend weights, all zero allowed.
    public static (float Density, int MeshIndex, (float R, float G, float B) Tint) BlendSingle(
        ReadOnlySpan<float> weights, float height, float slopeDegrees,
        in Stand stand, uint speciesRoll, uint variantRoll)
    {
        float density = 0, birch = 0, maple = 0, dead = 0, fir = 0, pine = 0;
        float tr = 0, tg = 0, tb = 0, weigh = 0;
        // weights must hold at least 15 entries, or the span indexer throws.
        for (int k = 0; k < 15; k++)
        {
            float w = weights[k];
            if (w <= 0f) continue;
            var p = Table[k];
            density += p.Density * w;
            // Treeless entries are left out of the tint: weighting their 1,1,1
            // in would lighten every biome's own colour where ground pokes through.
            if (p.Density <= 0f) continue;
            birch += p.BirchWeight * w;
            maple += p.MapleWeight * w;
            dead += p.DeadWeight * w;
            fir += p.FirWeight * w;
            pine += p.PineWeight * w;
            tr += p.FoliageTint.R * w;
            tg += p.FoliageTint.G * w;
            tb += p.FoliageTint.B * w;
            weigh += w;
        }
        // If every weight is zero or only treeless rows are weighted, the tint falls back to white
        // instead of dividing by zero.
        if (weigh > 0.0001f)
        {
            float inv = 1f / weigh;
            tr *= inv; tg *= inv; tb *= inv;
        }
        else
        {
            tr = tg = tb = 1f;
        }

        // Full density up to 18°, none from 28°. For example, at 23° u is 0.5 and the fade is 0.5.
        float slopeFade = 1f - Smooth01(SlopeFadeLo, SlopeFadeHi, slopeDegrees);
        // A hard cut, not a fade: any height below 2 gets no trees.
        float heightFade = height >= ShoreClearance ? 1f : 0f;
        density *= slopeFade * heightFade * stand.Cover;

        // Mix 0 favours maple (×2.4) over birch (×0.18), and Mix 1 reverses this. Blight is
        // squared: 0 gives ×0.2 and 1 gives ×3.2.
        birch *= Lerp(0.18f, 2.4f, stand.Mix);
        maple *= Lerp(2.4f, 0.18f, stand.Mix);
        dead *= 0.20f + 3f * stand.Blight * stand.Blight;

        // Squaring the conifer share keeps conifers rare until it is high. The broadleaf scale
        // falls as that share grows.
        float conifer = Lerp(0.10f, 2.8f, stand.Conifer * stand.Conifer);
        fir *= conifer * Lerp(1.7f, 0.4f, stand.Mix);
        pine *= conifer * Lerp(0.4f, 1.7f, stand.Mix);
        float broadleaf = Lerp(1.5f, 0.25f, stand.Conifer);
        birch *= broadleaf;
        maple *= broadleaf;

        float species = birch + maple + dead + fir + pine;
        // With no species weight, the slot keeps mesh 10, the first of the dead range.
        int meshIndex = 10;
        if (species > 0.0001f)
        {
            // r is in [0, species). The cumulative tests must keep the same order as the sums:
            // birch, maple, fir, pine, then dead.
            float r = WorldSeed.ToUnit(speciesRoll) * species;
            float pick = WorldSeed.ToUnit(variantRoll);
            if (r < birch) meshIndex = Variant(0, 4, pick);
            else if (r < birch + maple) meshIndex = Variant(5, 9, pick);
            else if (r < birch + maple + fir) meshIndex = Variant(20, 22, pick);
            else if (r < birch + maple + fir + pine) meshIndex = Variant(23, 25, pick);
            else meshIndex = Variant(10, 19, pick);
        }
        return (density, meshIndex, (tr, tg, tb));
    }

    /// A maple's painted leaf: deep green through summer green into the
    /// red-to-orange run of autumn. Trees vary slightly from one to the next.
    public static (float R, float G, float B) MapleLeaf(float hue, float roll)
    {
        // The roll shifts the hue by at most ±0.11 before clamping.
        float palette = Math.Clamp(hue + (roll - 0.5f) * 0.22f, 0f, 1f);
        var winterDeep = (0.07f, 0.17f, 0.05f);
        var summer = (0.13f, 0.25f, 0.05f);
        var red = (0.46f, 0.27f, 0.04f);
        var orange = (0.42f, 0.11f, 0.03f);
        if (palette < 0.4f) return Mix(winterDeep, summer, palette / 0.4f);
        if (palette < 0.58f) return summer;
        if (palette < 0.74f) return Mix(summer, red, Smooth01(0.58f, 0.74f, palette));
        return Mix(red, orange, Smooth01(0.74f, 0.92f, palette));
    }

    /// A variant pick within an inclusive mesh range from a unit roll.
    internal static int Variant(int first, int last, float roll)
    {
        int count = last - first + 1;
        // A roll of exactly 1 would give count. The modulo wraps that to first, so the result
        // stays within first..last.
        return first + (int)(roll * count) % count;
    }

    /// A conifer's painted needles span spruce 0.11/0.26/0.70 and
    /// pine 0.20/0.36/0.60 up to a paler shade, varying per tree.
    public static (float R, float G, float B) ConiferLeaf(bool pine, float roll)
    {
        var dark = pine ? (0.20f, 0.36f, 0.60f) : (0.11f, 0.26f, 0.70f);
        var pale = pine ? (0.30f, 0.46f, 0.50f) : (0.18f, 0.36f, 0.80f);
        return Mix(dark, pale, roll);
    }

    /// The noise-only density from the blend weights, faded out on steep
    /// slopes and at the shore.
    public static float BaseDensity(
        ReadOnlySpan<float> weights, float height, float slopeDegrees)
    {
        // From 28° the fade is zero anyway, so this return only skips the loop. Unlike
        // BlendSingle, stand cover is not applied here.
        if (height < ShoreClearance || slopeDegrees >= SlopeFadeHi) return 0f;
        float density = 0f;
        for (int k = 0; k < 15; k++) density += Table[k].Density * weights[k];
        return density * (1f - Smooth01(SlopeFadeLo, SlopeFadeHi, slopeDegrees));
    }

    private static (float R, float G, float B) Mix(
        (float R, float G, float B) a, (float R, float G, float B) b, float t) =>
        (Lerp(a.R, b.R, t), Lerp(a.G, b.G, t), Lerp(a.B, b.B, t));

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private static float Smooth01(float lo, float hi, float x)
    {
        // hi must differ from lo, or the division yields NaN or infinity.
        float u = Math.Clamp((x - lo) / (hi - lo), 0f, 1f);
        return u * u * (3f - 2f * u);
    }
}
