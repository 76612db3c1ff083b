namespace Zalteno.Core.World.Weather;

/// <summary>
/// How close fresh water is, as loudness: full at the bank and fading out quadratically to silence at
/// <see cref="AudibleRange"/>.
///
/// The distance is found by sampling rings of bearings around the listener, nearest ring first, with the
/// caller's fresh-water test as the source.
/// </summary>
public static class BrookProximity
{
    /// <summary>Outside this everything is silence.</summary>
    public const float AudibleRange = 60f;

    private const float FullWithin = 4f;

    /// <summary>Rings, nearest first: the first one holding water sets the distance, so a sample in the water is 0 and the bank reads its own ring.</summary>
    private static readonly float[] Rings = [4f, 8f, 16f, 32f, AudibleRange];

    /// <summary>Directions per ring: 30 degrees apart.</summary>
    private const int Bearings = 12;

    /// <summary>
    /// Metres to the nearest water at (x, z), judged by <paramref name="isFreshWater"/>: at the point itself,
    /// then ringed out to <see cref="AudibleRange"/>. 0 in the water, and infinite where there isn't any this
    /// close.
    /// </summary>
    public static float Distance(System.Func<float, float, bool> isFreshWater, float x, float z)
    {
        if (isFreshWater(x, z))
        {
            return 0f;
        }

        foreach (float range in Rings)
        {
            for (int spoke = 0; spoke < Bearings; spoke++)
            {
                // Spokes sit 30 degrees apart, so at the 60m ring the samples are about 31m apart
                // on the arc and narrow water between them can be missed.
                float bearing = spoke * 2f * System.MathF.PI / Bearings;
                if (isFreshWater(x + (System.MathF.Cos(bearing) * range), z + (System.MathF.Sin(bearing) * range)))
                {
                    return range;
                }
            }
        }

        // Infinite rather than AudibleRange, so Loudness sees "no water" through its finiteness
        // check.
        return float.PositiveInfinity;
    }

    /// <summary>
    /// Loudness from 0 to 1: full within <see cref="FullWithin"/>, then the square of the remaining fraction of
    /// the way to <see cref="AudibleRange"/>, and silent at or beyond it.
    /// </summary>
    public static float Loudness(float distance)
    {
        // Infinity and NaN both count as silence.
        if (!float.IsFinite(distance) || distance >= AudibleRange)
        {
            return 0f;
        }

        if (distance <= FullWithin)
        {
            return 1f;
        }

        // Example: 32m gives t = 28 / 56 = 0.5 and loudness 0.25.
        float t = (distance - FullWithin) / (AudibleRange - FullWithin);
        return (1f - t) * (1f - t);
    }
}
