#nullable enable
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// Gradient noise kernels. Everything is deterministic in (seed, coordinates) — no index
/// state, no thread statics — so bakes are reproducible bit for bit and chunk edges
/// always agree.
/// </summary>
public static class TerrainNoise
{
    // 2D gradient directions, 8 (x, y) pairs.
    private static readonly float[] Gradients =
    {
        1, 1,   -1, 1,   1, -1,   -1, -1,
        1, 0,   -1, 0,   0, 1,    0, -1,
    };

    // Simplex skew constants.
    private const float F2 = 0.36602540378443865f; // 0.5*(sqrt(3)-1)
    private const float G2 = 0.21132486540518713f; // (3-sqrt(3))/6

    /// <summary>2D simplex noise, approximately normalised to [-1,1].</summary>
    public static float Simplex(int seed, float x, float y)
    {
        // Skew onto the simplex lattice; i, j select the first corner. Example: (1,1) gives s ≈
        // 0.732, i = j = 1, and x0 = y0 ≈ 0.423 after unskewing.
        var s = (x + y) * F2;
        int i = Floor(x + s);
        int j = Floor(y + s);
        float t = (i + j) * G2;
        float x0 = x - (i - t);
        float y0 = y - (j - t);

        // x0 > y0 puts the point in the lower triangle, so the middle corner is (1,0); otherwise,
        // ties included, it is (0,1).
        int i1 = x0 > y0 ? 1 : 0;
        int j1 = x0 > y0 ? 0 : 1;

        float x1 = x0 - i1 + G2;
        float y1 = y0 - j1 + G2;
        float x2 = x0 - 1f + 2f * G2;
        float y2 = y0 - 1f + 2f * G2;

        float n = Corner(seed, i, j, x0, y0)
                + Corner(seed, i + i1, j + j1, x1, y1)
                + Corner(seed, i + 1, j + 1, x2, y2);
        // 70 puts the 2D simplex estimator into [-1,1] (reference implementation scale).
        const float SimplexScale = 70f;
        n *= SimplexScale;
        // The clamp makes [-1,1] a hard bound wherever the scaled sum overshoots.
        return n < -1f ? -1f : (n > 1f ? 1f : n);
    }

    /// <summary>
    /// 2D simplex noise together with its analytic gradient (∂/∂x, ∂/∂y) in model space.
    /// The standard derivative formula: at each contributing corner,
    ///   n += t⁴ (g·d),   ∂n/∂x += t⁴·gx − 8 t³ (g·d)·dx
    /// with t = 0.5 − d². The deliverable — what erosion and overland flow actually
    /// consume — is the analytic gradient anyway; no finite difference anywhere.
    /// </summary>
    public static NoiseGradient SimplexD(int seed, float x, float y)
    {
        var s = (x + y) * F2;
        int i = Floor(x + s);
        int j = Floor(y + s);
        float t = (i + j) * G2;
        float x0 = x - (i - t), y0 = y - (j - t);

        int i1 = x0 > y0 ? 1 : 0, j1 = x0 > y0 ? 0 : 1;
        float x1 = x0 - i1 + G2, y1 = y0 - j1 + G2;
        float x2 = x0 - 1f + 2f * G2, y2 = y0 - 1f + 2f * G2;

        float val = 0f, gx = 0f, gy = 0f;
        CornerD(seed, i, j, x0, y0, ref val, ref gx, ref gy);
        CornerD(seed, i + i1, j + j1, x1, y1, ref val, ref gx, ref gy);
        CornerD(seed, i + 1, j + 1, x2, y2, ref val, ref gx, ref gy);
        const float SimplexScale = 70f; // matches Simplex() so both report the same field
        return new NoiseGradient(val * SimplexScale, gx * SimplexScale, gy * SimplexScale);
    }

    /// <summary>Lattice value noise with quintic smoothing, in [-1,1]. Cheap structure.</summary>
    public static float Value(int seed, float x, float y)
    {
        // Floor, not a cast, so negative coordinates pick the cell below: −0.5 lands in cell −1.
        int ix = Floor(x), iy = Floor(y);
        // The quintic fade has zero first and second derivatives at 0 and 1, so neighbouring cells
        // meet without creases.
        float tx = Smooth(x - ix), ty = Smooth(y - iy);
        float n00 = WorldSeed.ToSigned(WorldSeed.Hash(seed, ix, iy));
        float n10 = WorldSeed.ToSigned(WorldSeed.Hash(seed, ix + 1, iy));
        float n01 = WorldSeed.ToSigned(WorldSeed.Hash(seed, ix, iy + 1));
        float n11 = WorldSeed.ToSigned(WorldSeed.Hash(seed, ix + 1, iy + 1));
        float a = n00 + (n10 - n00) * tx;
        float b = n01 + (n11 - n01) * tx;
        return a + (b - a) * ty;
    }

    /// <summary>
    /// Fractal sum of simplex octaves. The inter-octave offset breaks lattice alignment
    /// between octaves.
    /// </summary>
    public static float Fbm(int seed, float x, float y, int octaves, float frequency,
                            float lacunarity = 2f, float gain = 0.5f)
    {
        float sum = 0f, amp = 1f, norm = 0f;
        float fx = x * frequency, fy = y * frequency;
        for (int o = 0; o < octaves; o++)
        {
            sum += Simplex(seed + o, fx, fy) * amp;
            norm += amp;
            fx = fx * lacunarity + 131.7f;
            fy = fy * lacunarity - 97.3f;
            amp *= gain;
        }
        // Dividing by the amplitude sum keeps the result in range for any octave count; 3 octaves
        // at gain 0.5 divide by 1.75, and zero octaves return 0.
        return norm > 0f ? sum / norm : 0f;
    }

    /// <summary>
    /// Ridged multifractal: 1 − |noise| folded up, squared, and weighted by the previous
    /// octave (Musgrave). Produces mountain ranges and stone ribs. Range [0,1].
    /// </summary>
    public static float Ridged(int seed, float x, float y, int octaves, float frequency,
                               float lacunarity = 2f, float gain = 0.5f)
    {
        float sum = 0f, amp = 1f, norm = 0f, weight = 1f;
        float fx = x * frequency, fy = y * frequency;
        for (int o = 0; o < octaves; o++)
        {
            float n = Simplex(seed + o, fx, fy);
            n = 1f - (n < 0 ? -n : n);
            n *= n;
            n *= weight;
            // The next octave is weighted by this one, so fine ridges appear only on high crests;
            // the cap at 1 means weighting never amplifies.
            weight = n * 2f;
            weight = weight > 1f ? 1f : weight;
            sum += n * amp;
            norm += amp;
            fx = fx * lacunarity + 131.7f;
            fy = fy * lacunarity - 97.3f;
            amp *= gain;
        }
        return norm > 0f ? sum / norm : 0f;
    }

    /// <summary>Convenience overload for maps and callers that don't need the derivative out.</summary>
    public static float Swiss(int seed, float x, float y, int octaves, float frequency,
        float lacunarity = 2f, float gain = 0.5f, float warp = 0.18f)
        => Swiss(seed, x, y, octaves, frequency, lacunarity, gain, warp, 0f, out _, out _);

    /// <summary>
    /// Swiss turbulence with an optional glacial trough and an analytic gradient
    /// accumulated only from octaves at or below <paramref name="gradientCutoff"/> — the
    /// continental / highland band, where the trough must shift the slope that water and
    /// spawn placement consume but must not stripe every hillside.
    /// </summary>
    public static float Swiss(int seed, float x, float y, int octaves, float frequency,
        float lacunarity, float gain, float warp, float gradientCutoff,
        out float gradX, out float gradY, ErosionSettings trough = default)
    {
        float sum = 0f, amp = 1f, norm = 0f;
        float fx = 0f, fy = 0f;
        float gX = 0f, gY = 0f; // accumulated gradient, warp treated as constant
        float freq = frequency;
        for (int o = 0; o < octaves; o++)
        {
            // The warp offset accumulates from earlier octaves, so each octave is displaced by
            // coarser relief; the first octave is never warped.
            var sd = SimplexD(seed + o, (x + warp * fx) * freq, (y + warp * fy) * freq);
            float n = sd.Value < 0 ? -sd.Value : sd.Value;
            float y2 = 1f - n;
            float gScale = 1f;
            // Only octaves with freq × GlacialScale ≤ 1 are reshaped by the trough.
            if (trough.Troughs && freq * trough.GlacialScale <= 1f)
                y2 = Erosion.Trough(y2, trough, out gScale);
            sum += y2 * amp;
            norm += amp;

            // With a positive frequency and the overloads' cutoff of 0, no octave contributes and
            // the gradient stays zero.
            if (freq <= gradientCutoff)
            {
                // ∂(1 − |n|)/∂x with the |n| kink softened (ε = 0.04), scaled by octave
                // amplitude, frequency and the trough's slope factor.
                float nv = sd.Value;
                // nv/√(nv² + 0.04) approximates sign(nv) but stays finite and smooth at nv = 0; at
                // nv = 0.2 it gives about 0.71.
                float f = -amp * freq * gScale * nv / System.MathF.Sqrt(nv * nv + 0.04f);
                gX += f * sd.Dx;
                gY += f * sd.Dy;
            }
            fx += amp * sd.Dx * -sd.Value;
            fy += amp * sd.Dy * -sd.Value;
            freq *= lacunarity;
            float ng = norm > 0f ? sum / norm : 0f;
            // The next amplitude also scales with the running normalised height clamped to [0,1],
            // so low ground receives less fine detail.
            amp *= gain * (ng < 0 ? 0 : (ng > 1 ? 1 : ng));
        }
        gradX = norm > 0f ? gX / norm : 0f;
        gradY = norm > 0f ? gY / norm : 0f;
        return norm > 0f ? sum / norm : 0f;
    }

    /// <summary>
    /// Nested-slope-suppressed fbm — a cheap hydraulic-erosion proxy on the noise field:
    /// each octave is damped by the accumulated gradient of all prior octaves, so steep
    /// fine relief flattens in its own gullies while planar structure persists.
    /// </summary>
    /// <summary>Convenience overload for maps and callers that don't need the derivative out.</summary>
    public static float ErodedFbm(int seed, float x, float y, int octaves, float frequency,
        float lacunarity = 2f, float gain = 0.5f, float damping = 0.6f)
        => ErodedFbm(seed, x, y, octaves, frequency, lacunarity, gain, damping, 0f, out _, out _);

    /// <summary>
    /// Slope-suppressed fbm + its analytic gradient, accumulating derivatives only from
    /// octaves at or below <paramref name="gradientCutoff"/>.
    /// </summary>
    public static float ErodedFbm(int seed, float x, float y, int octaves, float frequency,
        float lacunarity, float gain, float damping, float gradientCutoff,
        out float gradX, out float gradY)
    {
        float sum = 0f, amp = 1f, norm = 0f;
        float fx = x * frequency, fy = y * frequency;
        float gX = 0f, gY = 0f;
        float slopeX = 0f, slopeY = 0f;
        float freq = frequency;
        for (int o = 0; o < octaves; o++)
        {
            var sd = SimplexD(seed + o, fx, fy);
            // The divisor is 1 + damping·|slope|²; flat ground keeps full amplitude. With damping
            // 0.6 and |slope|² = 1, the octave counts at 1/1.6.
            float damp = amp / (1f + damping * (slopeX * slopeX + slopeY * slopeY));
            sum += sd.Value * amp / (1f + damping * (slopeX * slopeX + slopeY * slopeY));
            norm += amp;
            // Multiplying by freq is the chain rule: the sample coordinate moves freq per unit x,
            // since the offsets are constant.
            if (freq <= gradientCutoff) { gX += damp * sd.Dx * freq; gY += damp * sd.Dy * freq; }
            // The slope is updated after use, so each octave is damped only by coarser octaves and
            // the first is never damped.
            slopeX += amp * sd.Dx * freq;
            slopeY += amp * sd.Dy * freq;
            fx = fx * lacunarity + 131.7f;
            fy = fy * lacunarity - 97.3f;
            freq *= lacunarity;
            amp *= gain;
        }
        gradX = norm > 0f ? gX / norm : 0f;
        gradY = norm > 0f ? gY / norm : 0f;
        return norm > 0f ? sum / norm : 0f;
    }

    /// <summary>Domain warp: offsets the sample position by a low-frequency fbm. In-place.</summary>
    public static void Warp(int seed, ref float x, ref float y, float amplitude, float frequency,
                            int octaves = 2)
    {
        float wx = Fbm(seed, x, y, octaves, frequency);
        // A different seed and a shifted position keep the x and y displacements independent.
        float wy = Fbm(seed + 1013, x + 421.7f, y - 318.1f, octaves, frequency);
        // Fbm stays within [-1,1], so each axis moves by at most amplitude.
        x += wx * amplitude;
        y += wy * amplitude;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float SmoothStep(float edge0, float edge1, float x)
    {
        // Degenerate edges collapse to a hard step at edge0.
        if (edge1 <= edge0) return x < edge0 ? 0 : 1;
        float t = (x - edge0) / (edge1 - edge0);
        t = t < 0 ? 0 : (t > 1 ? 1 : t);
        return t * t * (3f - 2f * t);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Floor(float x)
    {
        // The cast truncates toward zero, so negative non-integers step down one: −1.5 → −1 → −2.
        int i = (int)x;
        return x < i ? i - 1 : i;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Corner(int seed, int i, int j, float dx, float dy)
    {
        // A corner contributes only within radius √0.5 of its lattice point, so at most these
        // three corners are ever non-zero.
        float t = 0.5f - dx * dx - dy * dy;
        if (t <= 0f) return 0f;
        t *= t;
        uint h = WorldSeed.Hash(seed, i, j);
        // The low three hash bits pick one of the 8 gradient pairs; doubling indexes the flattened
        // table.
        int g = (int)(h & 7) * 2;
        return t * t * (Gradients[g] * dx + Gradients[g + 1] * dy);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void CornerD(int seed, int i, int j, float dx, float dy,
        ref float value, ref float gradientX, ref float gradientY)
    {
        float t = 0.5f - dx * dx - dy * dy;
        if (t <= 0f) return;
        uint h = WorldSeed.Hash(seed, i, j);
        int g = (int)(h & 7) * 2;
        float gx = Gradients[g], gy = Gradients[g + 1];
        float dot = gx * dx + gy * dy;
        float t2 = t * t, t3 = t2 * t, t4 = t2 * t2;
        value += t4 * dot;
        // d(t⁴)/dx = 4t³·(−2dx) = −8t³·dx, times the dot product, plus t⁴·gx from differentiating
        // the dot itself.
        gradientX += -8f * t3 * dx * dot + t4 * gx;
        gradientY += -8f * t3 * dy * dot + t4 * gy;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Smooth(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
}
