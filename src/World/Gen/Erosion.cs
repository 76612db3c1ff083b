using System;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// Cheap weathering applied to the shaped land: gullies cut down the slope, terraces
/// stepped into high ground, and glacial troughs in the mountain noise. Pure arithmetic
/// over a seed, so the same seed weathers the same way everywhere.
/// </summary>
public static class Erosion
{
    /// <summary>Turns all weathering off; folded into the preset fingerprint.</summary>
    public static bool Off { get; set; }

    /// <summary>How much a gully's depth takes of its scale at full strength.</summary>
    const float DepthPerScale = 0.05f;

    /// <summary>How much longer a gully runs down the slope than it is wide.</summary>
    const float Stretch = 4f;

    /// <summary>
    /// The cosine and sine of an angle given in revolutions (1 is a full turn).
    /// </summary>
    public static void CosSin(float turns, out float cos, out float sin)
    {
        // Whole turns are taken off first, so wandering phases keep their precision.
        float t = turns - MathF.Floor(turns + 0.5f);
        float angle = t * 2f * MathF.PI;
        cos = MathF.Cos(angle);
        sin = MathF.Sin(angle);
    }

    /// <summary>
    /// The relief with gullies cut into it. The gullies run along the slope given by its
    /// gradient (<paramref name="slopeX"/>, <paramref name="slopeZ"/>), deepen with the slope
    /// up to <see cref="ErosionSettings.SlopeReference"/>, and never cut more than
    /// <see cref="ErosionSettings.Carve"/> of the relief. <paramref name="ridge"/> is how much
    /// of a spur stands between the gullies, 0 where nothing was cut.
    /// </summary>
    public static float Gullies(int seed, float x, float z, float relief, float slopeX, float slopeZ,
        ErosionSettings settings, out float ridge)
    {
        ridge = 0f;
        float slope = MathF.Sqrt(slopeX * slopeX + slopeZ * slopeZ);
        if (slope <= 0f || !settings.Gullies || relief <= 0f) return relief;
        float ux = slopeX / slope, uz = slopeZ / slope;
        // Along runs down the slope, across runs over it; the noise is stretched along it.
        float along = ux * x + uz * z;
        float across = -uz * x + ux * z;
        float frequency = 1f / settings.Scale;
        float amplitude = 1f, sum = 0f, norm = 0f;
        for (int o = 0; o < settings.Octaves; o++)
        {
            float n = MathF.Abs(TerrainNoise.Simplex(seed + o, across * frequency, along * frequency / Stretch));
            // 1 on a gully's line, falling to 0 on the spurs between.
            float gully = (1f - MathF.Min(1f, n)) * (1f - MathF.Min(1f, n));
            sum += gully * amplitude;
            norm += amplitude;
            amplitude *= settings.Falloff;
            frequency *= 1f + settings.Detail * (2f / 3f);
        }
        float shape = norm > 0f ? sum / norm : 0f;
        float steep = MathF.Min(1f, slope / settings.SlopeReference);
        float depth = settings.Strength * settings.Scale * DepthPerScale * steep * shape;
        depth = MathF.Min(depth, relief * settings.Carve);
        ridge = depth > 0f ? (1f - shape) * steep : 0f;
        return relief - depth;
    }

    /// <summary>
    /// The relief stepped into terraces <see cref="ErosionSettings.TerraceStep"/> high: flat
    /// treads with short risers, from two steps up, fading out on slopes steeper than 1.
    /// Low ground is left as it was.
    /// </summary>
    public static float Terraces(int seed, float x, float z, float relief, float planeSlope, ErosionSettings settings)
    {
        if (!settings.Terraces) return relief;
        float step = settings.TerraceStep;
        float fade = TerrainNoise.SmoothStep(step, step * 2f, relief);
        if (fade <= 0f) return relief;
        // A gentle offset keeps the treads from lining up at one height everywhere.
        float phase = TerrainNoise.Simplex(seed, x * 0.002f, z * 0.002f) * 0.25f;
        float k = relief / step + phase;
        float floor = MathF.Floor(k);
        float stepped = (floor + TerrainNoise.SmoothStep(0.7f, 1f, k - floor) - phase) * step;
        float weight = settings.TerraceStrength * fade * (1f - TerrainNoise.SmoothStep(1f, 2f, planeSlope));
        return relief + (stepped - relief) * weight;
    }

    /// <summary>
    /// One octave's ridge value (0 to 1) reshaped into a glacial trough: below
    /// <see cref="ErosionSettings.GlacialTrough"/> the floor is flattened and the walls
    /// steepened by <see cref="ErosionSettings.Glacial"/>; above it nothing changes.
    /// <paramref name="slope"/> is the derivative of the result.
    /// </summary>
    public static float Trough(float value, ErosionSettings settings, out float slope)
    {
        float band = settings.GlacialTrough;
        slope = 1f;
        if (value <= 0f || value >= band || !settings.Troughs) return value;
        float u = value / band;
        // The carve is kept under 0.95 so the floor still rises: the result never turns back.
        float g = MathF.Min(settings.Glacial * 1.3f, 0.95f);
        // f(u) = u - g·u·(1-u)²: f(0) = 0, f(1) = 1 and f'(1) = 1, so it meets the untouched
        // ground smoothly; f'(0) = 1 - g flattens the floor and the walls reach 1 + g/3.
        float rest = 1f - u;
        slope = 1f - g * rest * (1f - 3f * u);
        return band * (u - g * u * rest * rest);
    }
}
