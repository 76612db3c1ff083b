using System;
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Stand-level tree program. One profile per biome, blended by biome weights at sample points.
///
/// Mesh indices (TreeMaterial.MeshIndex):
///   Birch 0–4 · Maple 5–9 · Dead 10–19
/// </summary>
public static class TreeProfiles
{
    /// <summary>
    /// Table order mirrors BiomeTable.Biome exactly; one row per biome.
    /// </summary>
    private static readonly TreeProfile[] Table =
    {
        //                              Density            Birch  Maple  Dead   Tint
        new(0.0f,                       0,    0,    0,    (1.0f, 1.0f, 1.0f)),   // 0
        new(0.0f,                       0,    0,    0,    (1.0f, 1.0f, 1.0f)),   // 1
        new(0.0f,                       0,    0,    0,    (1.0f, 1.0f, 1.0f)),   // 2
        new(0.0f,                       0,    0,    0,    (1.0f, 1.0f, 1.0f)),   // 3
        new(0.0002f,                    0.100f, 0f,     0.900f, (0.50f, 0.45f, 0.35f)),   // 4
        new(0.004f,                     0.550f, 0f,     0.450f, (0.35f, 0.45f, 0.28f)),   // 5
        new(0.010f,                     0.600f, 0.400f, 0f,     (0.25f, 0.48f, 0.20f)),   // 6
        new(0.012f,                     0.450f, 0.550f, 0f,     (0.20f, 0.50f, 0.15f)),   // 7
        new(0.005f,                     0.350f, 0.050f, 0.600f, (0.30f, 0.40f, 0.22f)),   // 8
        new(0.003f,                     0.300f, 0.700f, 0f,     (0.30f, 0.50f, 0.18f)),   // 9
        new(0.002f,                     0.400f, 0.550f, 0.050f, (0.35f, 0.48f, 0.20f)),   // 10
        new(0.002f,                     0.450f, 0.500f, 0.050f, (0.38f, 0.48f, 0.22f)),   // 11
        new(0.001f,                     0.200f, 0.450f, 0.350f, (0.55f, 0.46f, 0.25f)),   // 12
        new(0.0002f,                    0f,     0f,     1.0f,   (0.65f, 0.55f, 0.38f)),   // 13
        new(0.0f,                       0,    0,    0,    (1.0f, 1.0f, 1.0f)),   // 14
    };

    /// <summary>
    /// The cast relies on the table rows matching BiomeTable.Biome order; a biome value of 15 or
    /// more throws.
    /// </summary>
    public static TreeProfile For(BiomeTable.Biome biome) => Table[(int)biome];

    public static float HealthOf(float heightMetres) => 8f + 6f * heightMetres;

    public static float TrunkHealthOf(float heightMetres) => 5f + 4f * heightMetres;

    /// <summary>
    /// Logs cut from a tree of the given height, clamped to 1..8.
    /// </summary>
    public static int LogsFrom(float heightMetres) => Math.Clamp((int)Math.Round(heightMetres * 0.55f), 1, 8);

    public const float SlopeFadeLo = 18f;
    public const float SlopeFadeHi = 28f;
    public const float ShoreClearance = 2f;

    /// <summary>
    /// Weighted blend of the profiles at one sample point. Species selection is made here, once,
    /// so a mixed-biome tile gets a coherent wood type per placement instead of each cell deciding
    /// on its own.
    /// </summary>
    public static (float density, int meshIndex, (float R, float G, float B) tint) BlendSingle(
        ReadOnlySpan<float> weights, float height, float slopeDegrees, uint speciesRoll, uint variantRoll)
    {
        float density = 0, birch = 0, maple = 0, dead = 0;
        float r = 0, g = 0, b = 0, tintW = 0;
        // weights must have at least Table.Length entries, one per biome in table order.
        for (int i = 0; i < Table.Length; i++)
        {
            float w = weights[i];
            if (w <= 0f) continue;
            TreeProfile p = Table[i];
            density += p.Density * w;
            // Treeless biomes still add their zero density, diluting the blended density, but do
            // not pull the tint toward white or the species mix.
            if (p.Density > 0f) // only forest biomes vote on species and tint
            {
                birch += p.BirchWeight * w;
                maple += p.MapleWeight * w;
                dead += p.DeadWeight * w;
                r += p.FoliageTint.R * w;
                g += p.FoliageTint.G * w;
                b += p.FoliageTint.B * w;
                tintW += w;
            }
        }
        // With no forest biome present the tint is neutral white.
        if (tintW > 0.0001f) { float inv = 1f / tintW; r *= inv; g *= inv; b *= inv; }
        else { r = g = b = 1f; }

        // Fade out on steep slopes and below the shore clearance height.
        float slopeFade = 1f - Smooth01(SlopeFadeLo, SlopeFadeHi, slopeDegrees);
        // The shore cut is a hard step, not a fade: any point below height 2 gets zero density.
        float shoreFade = height >= ShoreClearance ? 1f : 0f;
        density *= slopeFade * shoreFade;

        float speciesSum = birch + maple + dead;
        // When no species carries weight the index defaults to the first dead tree, though density
        // is then zero anyway.
        int meshIndex = TreeMaterial.MeshIndex.DeadFirst;
        if (speciesSum > 0.0001f)
        {
            // Two rolls from the stream: the species roll decides CLASS, the variant roll decides
            // ASSET WITHIN IT.
            float s = WorldSeed.ToUnit(speciesRoll) * speciesSum;
            // Example: birch 0.3, maple 0.2, dead 0.5; a unit roll of 0.4 gives s = 0.4, past
            // birch but under 0.5, so a maple.
            if (s < birch)
                meshIndex = (int)(WorldSeed.ToUnit(variantRoll) * 5f) % 5;
            else if (s < birch + maple)
                meshIndex = TreeMaterial.MeshIndex.MapleFirst + (int)(WorldSeed.ToUnit(variantRoll) * 5f) % 5;
            else
                meshIndex = TreeMaterial.MeshIndex.DeadFirst + (int)(WorldSeed.ToUnit(variantRoll) * 10f) % 10;
        }

        return (density, meshIndex, (r, g, b));
    }

    private static float Smooth01(float lo, float hi, float x)
    {
        float t = Math.Clamp((x - lo) / (hi - lo), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
