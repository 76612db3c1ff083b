using Godot;

namespace Zalteno.Core.Actor;

/// <summary>Pure wetness dynamics: immersion soaks, weather wets, still warm air
/// with a fire dries — faster out in the wind, slower where it's cold or wet.
/// Fire warmth enters only as an input, so this stays pure while open flame can
/// dry a shivering swimmer.</summary>
public static class WetnessModel
{
    public const float Max = 100f;
    /// The soaked ceiling while wading: waist-deep water wets legs and feet some,
    /// never the clothes — so steady wading holds here, above the soaked
    /// threshold, and only swimming soaks a man through.
    public const float WadeCap = 45f;
    /// Soaking crosses this going up; the soak ends once wetness falls back
    /// through OFF.
    public const float SoakedOn = 40f;
    /// <summary>
    /// The 10-point gap between on and off keeps Soaked from flickering when wetness hovers near
    /// one value.
    /// </summary>
    public const float SoakedOff = 30f;

    public const float SwimRate = 40f;     // % per second flat out
    public const float WadeRate = 12f;     // % per second, waist deep — soaks to the cap, not the top
    public const float RainRate = 1.4f;    // % per second at full rain
    public const float SnowRate = 0.3f;    // snow dusts, melts into the clothes
    /// Drying rate per second: warmer air, wind, dry air and fire all speed it up;
    /// nothing dries while swimming.
    public static float Drying(in Exposure e)
    {
        if (e.Swimming) return 0f;
        // Humidity 0 gives 1.3 and humidity 1 gives 0.5, so fully damp air dries at well under
        // half the dry-air rate.
        float warmth = 1.3f - 0.8f * Mathf.Clamp(e.Humidity, 0f, 1f);
        // Negative wind counts as calm; a wind of 12 doubles the rate.
        float wind = 1f + Mathf.Max(e.WindSpeed, 0f) / 12f;
        // Example: at 25 °C this is 0.35 + 30/30 = 1.35. The clamp keeps cold from stopping drying
        // and heat from going past double.
        float temperature = Mathf.Clamp(0.35f + (e.TemperatureC + 5f) / 30f, 0.25f, 2f);
        // Full fire warmth multiplies drying by six.
        float fire = 1f + 5f * Mathf.Clamp(e.FireWarmth, 0f, 1f);
        // Example: dry air, calm, 25 °C and no fire give 0.35 × 1.35 × 1.3 ≈ 0.61 % per second.
        return DryRate * temperature * wind * warmth * fire;
    }
    public const float DryRate = 0.35f;    // base % per second

    /// One actor's exposure this sample — the liquid it touches plus the weather
    /// that falls on it. TemperatureC is body heat; Humidity slows drying.
    /// FireWarmth is fire heat reaching the man; zero keeps the plain dynamics.
    public readonly record struct Exposure(
        bool Swimming, bool Wading, float Rain, float Snow,
        float TemperatureC, float WindSpeed, float Humidity = 0f,
        float FireWarmth = 0f);

    /// Advances wetness by dt. Immersion soaks flat out; rain and snow wet on top;
    /// while wading, drying never takes wetness below what it was (up to the wade
    /// cap), so water you're still standing in keeps you wet.
    public static float Step(float wetness, in Exposure e, float dt)
    {
        float w = wetness;
        // Swimming wins when both flags are set. Wading adds nothing once wetness is at or above
        // the cap.
        if (e.Swimming)
            w += SwimRate * dt;
        else if (e.Wading && w < WadeCap)
            w = Mathf.Min(WadeCap, w + WadeRate * dt);

        // Rain and snow add on top even while wading, so they can push wetness past the wade cap.
        w += (RainRate * Mathf.Clamp(e.Rain, 0f, 1f) + SnowRate * Mathf.Clamp(e.Snow, 0f, 1f)) * dt;

        // The floor uses the incoming wetness, not w. Wading at 60 can dry only to 45, and wading
        // at 20 never drops below 20.
        float floor = e.Wading && !e.Swimming ? Mathf.Min(wetness, WadeCap) : 0f;
        w = Mathf.Max(floor, w - Drying(e) * dt);
        // At 40 % per second, swimming takes a survivor from dry to 100 in 2.5 seconds.
        return Mathf.Clamp(w, 0f, Max);
    }

    /// Hysteresis: soaking begins above SoakedOn; once soaked you stay so until the
    /// wetness falls back through the (lower) SoakedOff.
    public static bool Soaked(float wetness, bool wasSoaked)
        => wasSoaked ? wetness > SoakedOff : wetness > SoakedOn;

    /// Seconds until wetness dries down to <paramref name="dryAt"/> at this exposure; null while
    /// it isn't drying there (swimming, wading holding it up, or rain and snow wetting as fast).
    public static float? SecondsUntilDry(float wetness, in Exposure e, float dryAt)
    {
        if (wetness <= dryAt) return 0f;
        if (e.Swimming || e.Wading && dryAt < Mathf.Min(wetness, WadeCap)) return null;
        float wetting = RainRate * Mathf.Clamp(e.Rain, 0f, 1f) + SnowRate * Mathf.Clamp(e.Snow, 0f, 1f);
        float net = Drying(e) - wetting;
        return net > 0f ? (wetness - dryAt) / net : null;
    }
}
