using System;
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Terrain;

/// <summary>The world's ground colour — the albedo layers, blended by the splat weights.</summary>
/// <remarks>
/// One reduced copy per layer, published by the heightmap worker. A layer with a variant share holds its
/// common case at its own index and its variant at the index past all the common ones.
/// </remarks>
public sealed class GroundColour
{
/// <summary>Texels per side per layer.</summary>
public const int Resolution = 64;

/// <summary>The world distance one repeat of a layer spans — the default, for a layer without one.</summary>
public const float DefaultTileSize = 4f;

/// <summary>The macro sample's scale as a share of the layer's own.</summary>
public const float MacroRatio = 0.13f;

/// <summary>The macro sample's strength, applied geometrically around the layer's mean.</summary>
public const float MacroStrength = 0.4f;

/// <summary>The default share of ground a layer gives to its variant.</summary>
public const float DefaultVariantShare = 0.45f;

/// <summary>The variant field's macro frequency.</summary>
public const float VariantFrequency = 0.026f;

/// <summary>The variant field's detail frequency.</summary>
public const float VariantDetailFrequency = 0.11f;

/// <summary>Over how many of the field's own units the share's threshold eases in.</summary>
public const float VariantSoftness = 0.03f;

public const float VariantHeight = 0.14f;

// ── Mottle ──
// A slowly varying warm/cool of the blended result: one field scales all channels, a second trades red
// against blue.
public const float MottleFrequency = 0.011f;
public const float MottleStrength = 0.09f;
public const float MottleWarmth = 0.05f;

/// <summary>Weights below this do not contribute to a sample.</summary>
const float LayerCutoff = 0.004f;

/// <summary>
/// Index i below the share count holds layer i's common case, and i plus that count holds its
/// variant. Each array is Resolution × Resolution linear RGB texels, row-major.
/// </summary>
readonly float[][] _layers;
readonly (float, float, float)[] _means;
readonly float[] _tiles;
readonly float[] _shares;

    /// <summary>The world's most recently published colour. Null before any world has set one.</summary>
    public static GroundColour? Current { get; private set; }

    /// <summary>The world's seed, so anything placed around it is decided by what the world decides it with.</summary>
    public static int Seed { get; internal set; }

    private GroundColour(float[][] layers, float[] tiles, float[] shares)
    {
        _layers = layers;
        _tiles = tiles;
        _shares = shares;
        _means = new (float, float, float)[layers.Length];
        for (int layer = 0; layer < layers.Length; layer++) {
            float r = 0, g = 0, b = 0;
            for (int i = 0; i < layers[layer].Length; i += 3) {
                r += layers[layer][i];
                g += layers[layer][i + 1];
                b += layers[layer][i + 2];
            }
            // Layers only come from Reduce, so every layer has 64 × 64 texels and this is never
            // zero.
            float texels = layers[layer].Length / 3f;
            _means[layer] = (r / texels, g / texels, b / texels);
        }
    }

    /// <summary>
    /// Publish reduced copies of the albedo layers the heightmap worker made, with each layer's tile size
    /// and variant share.
    /// </summary>
    internal static void Publish(Godot.Collections.Array<Godot.Image> albedoLayers, float[] tiles, float[] shares)
    {
        float[][] layers = new float[albedoLayers.Count][];
        for (int i = 0; i < albedoLayers.Count; i++)
            layers[i] = Reduce(albedoLayers[i]);
        // Swapped as a whole, so a caller still holding the old instance keeps reading one
        // consistent set of layers.
        Current = new GroundColour(layers, tiles, shares);
    }

    /// <summary>Field two at a world position: high means a layer holds its own variant rather than its common case.</summary>
    public static float VariantField(int seed, int biome, float share, float x, float z)
    {
        // Sample passes the layer index as biome, so each layer gets its own field.
        int macroSeed = seed + 5003 + biome * 31;
        const float cos = 0.8f, sin = 0.6f;
        // 0.8² + 0.6² = 1, so this is a pure rotation; it keeps the detail octave's grid from
        // lining up with the macro one.
        float rx = cos * x - sin * z, rz = sin * x + cos * z;
        float envelope = TerrainNoise.Value(macroSeed, x * VariantFrequency, z * VariantFrequency) * 0.7f
            + TerrainNoise.Value(macroSeed + 17, rx * VariantDetailFrequency, rz * VariantDetailFrequency) * 0.3f;
        // Share 0.5 shifts nothing; the default 0.45 subtracts 0.035; share 1 adds 0.35. A higher
        // share pushes more ground above zero, where Sample favours the variant.
        return envelope - (0.5f - share) * 0.7f;
    }

    /// <summary>The mottle's per-channel multipliers at a world position.</summary>
    public static System.ValueTuple<float, float, float> Mottle(int seed, float x, float z)
    {
        const float cos = 0.8f, sin = 0.6f;
        // A rotation the other way from the variant field's, so the mottle's grid does not line up
        // with it.
        float rx = sin * x + cos * z, rz = -cos * x + sin * z;
        float envelope = TerrainNoise.Value(seed + 6007, rx * MottleFrequency, rz * MottleFrequency);
        float extra = TerrainNoise.Value(seed + 6029, x * MottleFrequency * 0.7f, z * MottleFrequency * 0.7f);
        // Green takes only the common scale while red and blue trade against each other. With both
        // fields at 1, the multipliers are r 1.09 × 1.05 = 1.1445, g 1.09 and b 1.09 × 0.95 =
        // 1.0355.
        float scale = 1f + MottleStrength * envelope;
        float r = scale * (1f + MottleWarmth * extra);
        float b = scale * (1f - MottleWarmth * extra);
        return (r, scale, b);
    }

    /// <summary>A blended weight field's colour at a world position.</summary>
    public (float R, float G, float B) Sample(System.ReadOnlySpan<float> weights, float x, float z)
    {
        float r = 0, g = 0, b = 0, sum = 0;
        // Weights past the share count are ignored. A layer with no positive share gets d = 0, so
        // its variant index is never read.
        int coarse = _shares.Length;                      // first index of the variant layers
        int n = Math.Min(weights.Length, coarse);
        for (int i = 0; i < n; i++) {
            float w = weights[i];
            // Skipped weights stay out of the sum too, so the result is normalised over the
            // contributing layers only.
            if (w < LayerCutoff) continue;

            float d = 0f;
            if (_shares[i] > 0f)
                d = SmoothStep(-0.1f, 0.1f, VariantField(Seed, i, _shares[i], x, z));
            (float pr, float pg, float pb) = d >= 0.999f ? (0f, 0f, 0f) : Layer(i, x, z);
            (float vr, float vg, float vb) = d <= 0.001f ? (0f, 0f, 0f) : Layer(i + coarse, x, z);
            float rr = pr + (vr - pr) * d, rg = pg + (vg - pg) * d, rb = pb + (vb - pb) * d;
            r += rr * w; g += rg * w; b += rb * w; sum += w;
        }

        // With nothing above the cutoff, a flat grey is returned without mottle.
        if (sum <= 0.0001f) return (0.3f, 0.3f, 0.3f);
        (float mr, float mg, float mb) = Mottle(Seed, x, z);
        float inv = 1f / sum;
        return (r * inv * mr, g * inv * mg, b * inv * mb);
    }

    // One layer's colour: the image at world / tile, scaled geometrically by the macro sample relative to
    // the layer's mean colour.
    (float R, float G, float B) Layer(int i, float x, float z)
    {
        var layer = _layers[i];
        float tile = _tiles[i];

        float u = x / tile, v = z / tile;
        (float colR, float colG, float colB) = Bilinear(layer, u, v);

        (float m_R, float m_G, float m_B) = Bilinear(layer, u * MacroRatio, v * MacroRatio);
        (float meanR, float meanG, float meanB) = _means[i];

        // Relative to the mean: a macro texel 1.5 × the mean gives 1 + 0.4 × 0.5 = 1.2 ×. The
        // floor stops a black channel from dividing by zero.
        return (colR * (1f + MacroStrength * (m_R / MathF.Max(meanR, 0.001f) - 1f)),
            colG * (1f + MacroStrength * (m_G / MathF.Max(meanG, 0.001f) - 1f)),
            colB * (1f + MacroStrength * (m_B / MathF.Max(meanB, 0.001f) - 1f)));
    }

    static float SmoothStep(float from, float to, float x)
    {
        float t = Math.Clamp((x - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    static (float R, float G, float B) Bilinear(float[] layer, float u, float v)
    {
        // The half-texel shift puts samples at texel centres. At u = 0, fu = -0.5, so the first
        // and last texels are blended equally and the tile repeats without a seam.
        float fu = u * Resolution - 0.5f, fv = v * Resolution - 0.5f;
        float u0 = MathF.Floor(fu), v0 = MathF.Floor(fv);
        float tu = fu - u0, tv = fv - v0;
        int i0 = Wrap((int)u0), j0 = Wrap((int)v0);
        int i1 = Wrap(i0 + 1), j1 = Wrap(j0 + 1);
        int a = (j0 * Resolution + i0) * 3, c = (j0 * Resolution + i1) * 3;
        int d = (j1 * Resolution + i0) * 3, e = (j1 * Resolution + i1) * 3;
        float wa = (1f - tu) * (1f - tv), wb = tu * (1f - tv), wc = (1f - tu) * tv, wd = tu * tv;
        return (layer[a] * wa + layer[c] * wb + layer[d] * wc + layer[e] * wd,
            layer[a + 1] * wa + layer[c + 1] * wb + layer[d + 1] * wc + layer[e + 1] * wd,
            layer[a + 2] * wa + layer[c + 2] * wb + layer[d + 2] * wc + layer[e + 2] * wd);
    }

    /// <summary>
    /// C# keeps the dividend's sign, so -1 % 64 is -1; adding Resolution maps it to 63.
    /// </summary>
    static int Wrap(int i) { int m = i % Resolution; return m < 0 ? m + Resolution : m; }

    /// <summary>Averages an image of 4 bytes per texel down to Resolution × Resolution linear texels.</summary>
    static float[] Reduce(Godot.Image image)
    {
        int width = image.GetWidth(), height = image.GetHeight();
        byte[] data = image.GetData();
        float[] sums = new float[Resolution * Resolution * 3];
        int[] counts = new int[Resolution * Resolution];
        for (int y = 0; y < height; y++) {
            // When an image side is under 64 texels, some cells get no source texels and stay
            // black.
            int cy = y * Resolution / height;
            for (int x = 0; x < width; x++) {
                int cx = x * Resolution / width;
                // Assumes 4 bytes per texel; the fourth byte is never read.
                int p = (y * width + x) * 4;
                int cell = cy * Resolution + cx;
                // Averaged in linear space, so the reduced colour matches the blend of light
                // rather than of encoded values.
                sums[cell * 3] += SrgbToLinear(data[p]);
                sums[cell * 3 + 1] += SrgbToLinear(data[p + 1]);
                sums[cell * 3 + 2] += SrgbToLinear(data[p + 2]);
                counts[cell]++;
            }
        }
        for (int cell = 0; cell < counts.Length; cell++) {
            // An empty cell keeps its zero sums instead of dividing by zero.
            float average = counts[cell] > 0 ? 1f / counts[cell] : 0f;
            sums[cell * 3] *= average;
            sums[cell * 3 + 1] *= average;
            sums[cell * 3 + 2] *= average;
        }
        return sums;
    }

    // An sRGB-encoded byte to its linear value.
    static float SrgbToLinear(byte value)
    {
        float c = value / 255f;
        return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
    }
}
