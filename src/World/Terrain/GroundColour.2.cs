using System;
using Godot;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// The mean linear ground colour of each terrain layer.  When published,
/// each layer's albedo texture is reduced once to a small tiling grid of
/// mean linear colour, which is then sampled per vertex.  A sample blends
/// the layers by their splat weights.  Each layer's fine read is modulated
/// by the same grid read at a coarser scale, so broad variation survives
/// the averaging.
/// </summary>
public sealed class GroundColour
{
    public const int Resolution = 64;
    public const float TileSize = 8f;
    public const float MacroRatio = 0.13f;
    public const float MacroStrength = 0.4f;

    private const float LayerCutoff = 0.004f;

    private readonly float[][] _layers;

    public static GroundColour Current { get; private set; }

    private GroundColour(float[][] layers) => _layers = layers;

    internal static void Publish(Godot.Collections.Array<Image> albedoLayers)
    {
        var layers = new float[albedoLayers.Count][];
        for (int i = 0; i < albedoLayers.Count; i++)
            layers[i] = Reduce(albedoLayers[i]);
        // Current is swapped only after every layer is reduced, so Sample never sees a partly
        // built set.
        Current = new GroundColour(layers);
    }

    /// <summary>
    /// The linear ground colour at a world position under the blended splat
    /// weights.  Falls back to a 0.3 grey when no layer carries weight.
    /// </summary>
    public (float R, float G, float B) Sample(ReadOnlySpan<float> weights, float x, float z)
    {
        // One grid tile spans TileSize (8) world units, so the 64-cell grid repeats every 8 units.
        float u = x / TileSize;
        float v = z / TileSize;

        // The same grid read at a coarser scale, used to modulate the fine read.
        float mu = u * MacroRatio;
        float mv = v * MacroRatio;

        float r = 0f, g = 0f, b = 0f, weight = 0f;
        // Extra weights beyond the layer count, or layers without a weight, are ignored.
        int weighted = Math.Min(weights.Length, _layers.Length);
        for (int i = 0; i < weighted; i++)
        {
            float w = weights[i];
            // Skipped layers drop out of the divisor too, so the remaining weights are
            // renormalised.
            if (w < LayerCutoff) continue;
            float[] layer = _layers[i];

            var a = Bilinear(layer, u, v);
            var m = Bilinear(layer, mu, mv);
            // The coarse read maps 0..1 to a factor of 0.6..1.4, so 0.5 leaves the fine read
            // unchanged and 0.75 scales it by 1.2.
            r += a.R * (1f + MacroStrength * (m.R * 2f - 1f)) * w;
            g += a.G * (1f + MacroStrength * (m.G * 2f - 1f)) * w;
            b += a.B * (1f + MacroStrength * (m.B * 2f - 1f)) * w;
            weight += w;
        }

        if (weight <= 0.0001f)
            return (0.3f, 0.3f, 0.3f);
        float inv = 1f / weight;
        return (r * inv, g * inv, b * inv);
    }

    private static (float R, float G, float B) Bilinear(float[] layer, float u, float v)
    {
        // The half-cell shift centres each cell; u = 0 gives fx = -0.5, blending cells 63 and 0
        // equally.
        float fx = u * Resolution - 0.5f;
        float fz = v * Resolution - 0.5f;
        float x0 = MathF.Floor(fx), z0 = MathF.Floor(fz);
        float tx = fx - x0, tz = fz - z0;
        int x0i = Wrap((int)x0), z0i = Wrap((int)z0);
        int x1i = Wrap(x0i + 1), z1i = Wrap(z0i + 1);

        int A(int x, int z) => (z * Resolution + x) * 3;
        int a00 = A(x0i, z0i), a10 = A(x1i, z0i), a01 = A(x0i, z1i), a11 = A(x1i, z1i);

        float w00 = (1 - tx) * (1 - tz), w10 = tx * (1 - tz);
        float w01 = (1 - tx) * tz, w11 = tx * tz;

        return (layer[a00] * w00 + layer[a10] * w10 + layer[a01] * w01 + layer[a11] * w11,
            layer[a00 + 1] * w00 + layer[a10 + 1] * w10 + layer[a01 + 1] * w01 + layer[a11 + 1] * w11,
            layer[a00 + 2] * w00 + layer[a10 + 2] * w10 + layer[a01 + 2] * w01 + layer[a11 + 2] * w11);
    }

    private static int Wrap(int i)
    {
        // C# % keeps the sign of the dividend, so -1 % 64 is -1 and is lifted to 63.
        int m = i % Resolution;
        return m < 0 ? m + Resolution : m;
    }

    private static float[] Reduce(Image image)
    {
        int w = image.GetWidth(), h = image.GetHeight();
        byte[] data = image.GetData();
        var sum = new float[Resolution * Resolution * 3];
        var count = new int[Resolution * Resolution];
        for (int y = 0; y < h; y++)
        {
            // Integer cell mapping, e.g. h = 1024, y = 100 gives row 100 * 64 / 1024 = 6.
            int cy = y * Resolution / h;
            for (int x = 0; x < w; x++)
            {
                int cx = x * Resolution / w;
                // Four bytes per pixel are read, the first three as red, green and blue, so the
                // image is expected in RGBA8 layout.
                int p = (y * w + x) * 4;
                int cell = cy * Resolution + cx;
                sum[cell * 3] += SrgbToLinear(data[p]);
                sum[cell * 3 + 1] += SrgbToLinear(data[p + 1]);
                sum[cell * 3 + 2] += SrgbToLinear(data[p + 2]);
                count[cell]++;
            }
        }
        for (int i = 0; i < count.Length; i++)
        {
            // Cells that no pixel maps to, as with images under 64 pixels wide or high, stay
            // black.
            float inv = count[i] > 0 ? 1f / count[i] : 0f;
            sum[i * 3] *= inv;
            sum[i * 3 + 1] *= inv;
            sum[i * 3 + 2] *= inv;
        }
        return sum;
    }

    private static float SrgbToLinear(byte value)
    {
        float c = value / 255f;
        // The standard sRGB decoding curve: linear below 0.04045, a 2.4 power above.
        return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
    }
}
