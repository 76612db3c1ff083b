namespace Zalteno.Core.Actor.Body;

using Godot;

/// <summary>The wetness meter is here so it can be tested: wading, rain, and fire warmth each change the rate.</summary>
public static class WetnessModel
{
    public const float Max = 100f;
    public const float WadeCap = 45f;
    public const float SoakedOn = 40f;
    public const float SoakedOff = 30f;
    public const float SwimRate = 40f;
    public const float WadeRate = 12f;
    public const float RainRate = 1.4f;
    public const float SnowRate = 0.3f;
    public const float DryRate = 0.35f;

    /// <summary>
    /// Rain, Snow, Humidity and FireWarmth are read as 0..1 and clamped; WindSpeed below 0 counts
    /// as 0.
    /// </summary>
    public readonly record struct Exposure(bool Swimming, bool Wading, float Rain, float Snow, float TemperatureC, float WindSpeed, float Humidity, float FireWarmth);

    /// <summary>Drying speed, points a second: fire not far off, warm air, wind, dry air.</summary>
    public static float Drying(in Exposure e)
    {
        if (e.Swimming) return 0f;
        // At 15 °C cold = 0.35 + 20/30 ≈ 1.02; the factor stays within 0.25..2.
        var cold = Mathf.Clamp(DryRate + (e.TemperatureC + 5f) / SoakedOff, 0.25f, 2f);
        var gust = 1f + Mathf.Max(e.WindSpeed, 0f) / WadeRate;
        var air = 1.3f - 0.8f * Mathf.Clamp(e.Humidity, 0f, 1f);
        var warmth = 1f + 5f * Mathf.Clamp(e.FireWarmth, 0f, 1f);
        // Example: 15 °C, no wind, humidity 0.5, no fire gives 0.35 × 1.02 × 1 × 0.9 × 1 ≈ 0.32
        // points a second.
        return DryRate * cold * gust * air * warmth;
    }

    /// <summary>Change over <paramref name="dt"/> seconds. Wading wets only up to the cap, and drying stops there while wading.</summary>
    public static float Step(float wetness, in Exposure e, float dt)
    {
        var next = wetness;
        if (e.Swimming) next += SwimRate * dt;
        else if (e.Wading && next < WadeCap) next = Mathf.Min(WadeCap, next + WadeRate * dt);
        // Rain and snow add on top of swimming or wading.
        next += (RainRate * Mathf.Clamp(e.Rain, 0f, 1f) + SnowRate * Mathf.Clamp(e.Snow, 0f, 1f)) * dt;
        // While wading (not swimming), drying cannot take the meter below min(start, WadeCap), so
        // a wader stays at least as wet as on entry up to the cap.
        next = Mathf.Max(e.Wading && !e.Swimming ? Mathf.Min(wetness, WadeCap) : 0f, next - Drying(e) * dt);
        // Swimming at 40 a second reaches Max in 2.5 seconds from dry.
        return Mathf.Clamp(next, 0f, Max);
    }

    /// <summary>Band with hysteresis: soaking at <see cref="SoakedOn"/>, only a meaningful drying clears <see cref="SoakedOff"/>.</summary>
    public static bool Soaked(float wetness, bool wasSoaked) => wasSoaked ? wetness > SoakedOff : wetness > SoakedOn;
}
