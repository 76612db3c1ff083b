using Godot;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// How close the nearest surf is, and how loudly.
///
/// The coast is the water's edge, where the height drops below zero, so the distance is the
/// distance to the nearest point that lies under water. That is what
/// <see cref="DistanceToSea"/> measures: the first ring on which any point is under water,
/// checked at sixteen bearings at a time out to <see cref="AudibleRange"/>.
/// <see cref="Loudness"/> then fades from full strength at 40 metres down to silence at 600,
/// and fades too as the listener stands higher above the water, so no cliff top hears it.
/// </summary>
public static class SurfProximity
{
    /// <summary>Past this the surf is silent and no sample is spent finding it.</summary>
    public const float AudibleRange = 600f;

    /// <summary>Within this the surf is at full strength.</summary>
    private const float FullWithin = 40f;

    /// <summary>The height above the beach over which the surf fades to nothing.</summary>
    private const float HeightFade = 120f;

    /// <summary>Rings walked outward before giving up, densest of all near the shore.</summary>
    private static readonly float[] Rings = [10f, 20f, 40f, 80f, 160f, 320f, AudibleRange];

    /// <summary>Bearings tried at each radius.</summary>
    private const int Bearings = 16;

    /// <summary>
    /// Metres to the nearest point under water from an XZ position, by walking rings of
    /// <paramref name="height"/> outward. Zero when the position is under water already.
    /// <c>PositiveInfinity</c> when no water is found within <see cref="AudibleRange"/>.
    /// </summary>
    public static float DistanceToSea(System.Func<float, float, float> height, float x, float z)
    {
        // Standing in water returns at once, before any of up to 112 ring samples are spent.
        if (height(x, z) < 0f) return 0f;

        // Rings go from the inside out, so the first hit is the smallest ring. The result is
        // always a ring radius, never a value between: water found first at 30 m reports 40.
        foreach (float radius in Rings)
        {
            for (int i = 0; i < Bearings; i++)
            {
                // The bearings are 22.5° apart. At 600 m neighbouring samples lie about 236 m
                // apart, so a narrow inlet can be missed.
                float angle = (float)(i * System.Math.PI * 2.0 / Bearings);
                if (height(x + Mathf.Cos(angle) * radius, z + Mathf.Sin(angle) * radius) < 0f)
                {
                    return radius;
                }
            }
        }

        return float.PositiveInfinity;
    }

    /// <summary>
    /// 0..1 loudness from the distance to the sea (<see cref="DistanceToSea"/>) and the ground
    /// height the listener stands at above it.
    /// </summary>
    public static float Loudness(float distanceToSea, float heightAboveSea)
    {
        // NaN fails IsFinite too, so both NaN and infinity are silent.
        if (!float.IsFinite(distanceToSea) || distanceToSea >= AudibleRange)
        {
            return 0f;
        }

        // At 320 m, halfway through the band, the smooth step gives exactly 0.5.
        float byDistance = 1f - Mathf.SmoothStep(FullWithin, AudibleRange, distanceToSea);

        // Standing a little above the water — the beach — is where surf is felt; high ground
        // above it is not.
        float byHeight = 1f - Mathf.Clamp(System.MathF.Max(0f, heightAboveSea - 5f) / HeightFade, 0f, 1f);

        // Both factors must allow it. At 320 m away and 65 m up the loudness is 0.25.
        return byDistance * byHeight;
    }
}
