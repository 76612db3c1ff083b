using System;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// How near fresh water is, and how loud it should sound from there.
/// Pure and static so it can be tested without the engine.
/// </summary>
public static class BrookProximity
{
    /// <summary>How far away water still reaches the ear at all.</summary>
    public const float AudibleRange = 60f;

    // Within this distance the water plays at full loudness.
    private const float FullWithin = 4f;

    /// <summary>
    /// Probes sit 30° apart, so on the 60 ring neighbouring probes are about 31 cells apart.
    /// </summary>
    private const int Bearings = 12;

    /// <summary>
    /// Must stay in ascending order: the first ring with a hit is returned as the distance, so
    /// results only ever take the values 0, 4, 8, 16, 32 or 60.
    /// </summary>
    private static readonly float[] Rings = [FullWithin, 8f, 16f, 32f, AudibleRange];

    /// <summary>
    /// Distance in cells to the nearest fresh water, expanding rings until
    /// something answers. Zero for the cell itself; +Infinity out of earshot.
    /// </summary>
    public static float Distance(Func<float, float, bool> isFreshWater, float x, float z)
        => Nearest(isFreshWater, x, z, out _, out _);

    /// <summary>
    /// As <see cref="Distance"/> but also says WHICH water was found, so a
    /// caller can keep the source it already has while it is still answering.
    /// </summary>
    public static float Nearest(Func<float, float, bool> isFreshWater,
                                float x, float z, out float waterX, out float waterZ)
    {
        // Every path assigns both outputs, including the +Infinity miss.
        waterX = x;
        waterZ = z;
        if (isFreshWater(x, z))
        {
            return 0f;
        }
        foreach (float ring in Rings)
        {
            for (int b = 0; b < Bearings; b++)
            {
                float angle = (float)(b * (2 * Math.PI) / Bearings);
                float wx = x + MathF.Cos(angle) * ring;
                float wz = z + MathF.Sin(angle) * ring;
                if (isFreshWater(wx, wz))
                {
                    waterX = wx;
                    waterZ = wz;
                    return ring;
                }
            }
        }
        return float.PositiveInfinity;
    }

    /// <summary>
    /// 0..1. Full until <see cref="FullWithin"/>, then easing off so it is gone
    /// at <see cref="AudibleRange"/> rather than cutting away.
    /// </summary>
    public static float Loudness(float distance)
    {
        // Also silences NaN and the +Infinity that Distance returns on a miss.
        if (!float.IsFinite(distance) || distance >= AudibleRange)
        {
            return 0f;
        }
        if (distance <= FullWithin)
        {
            return 1f;
        }
        // Quadratic ease from FullWithin out to AudibleRange: distance 32 gives t = 28/56 = 0.5,
        // so loudness is 0.25.
        float t = (distance - FullWithin) / (AudibleRange - FullWithin);
        return (1f - t) * (1f - t);
    }
}
