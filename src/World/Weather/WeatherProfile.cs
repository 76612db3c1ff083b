using System;

using Godot;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// What the current weather *looks like* - its pull on the shared
/// atmosphere.
///
/// Each weather state (<see cref="WeatherType"/>) has a profile: the
/// readings the renderer and sound follow once that weather has fully
/// arrived. At weight 0 <see cref="WeatherProfile.Blend(WeatherSample, WeatherProfile, float)"/>
/// returns the sample it was given.
///
/// Between the ends the sky is not switched, each element moves on its own
/// shape. Cloud gathers early (<see cref="Sky"/>), rain arrives late
/// (<see cref="Fall"/>), cirrus comes first and goes last
/// (<see cref="Herald"/>), and lightning completes late and goes early
/// (<see cref="Strike"/>).
/// </summary>
public readonly record struct WeatherProfile(
    float CloudCover,
    float CloudOpacity,
    float CirrusAmount,
    float PrecipitationMmH,
    float SnowFraction,
    float WindSpeed,
    float FogDensity,
    float LightningPerMinute,
    float TemperatureBiasC)
{
    // Indexed by WeatherType.
    private static readonly WeatherProfile[] Table =
    {
        new(CloudCover: 0.06f, CloudOpacity: 0.85f, CirrusAmount: 0.3f,
            PrecipitationMmH: 0.0f, SnowFraction: 0.0f, WindSpeed: 2.5f,
            FogDensity: 0.0f, LightningPerMinute: 0.0f, TemperatureBiasC: 1.5f),

        new(CloudCover: 0.35f, CloudOpacity: 0.86f, CirrusAmount: 0.45f,
            PrecipitationMmH: 0.0f, SnowFraction: 0.0f, WindSpeed: 4.0f,
            FogDensity: 0.0f, LightningPerMinute: 0.0f, TemperatureBiasC: 0.5f),

        new(CloudCover: 0.65f, CloudOpacity: 0.89f, CirrusAmount: 0.55f,
            PrecipitationMmH: 0.0f, SnowFraction: 0.0f, WindSpeed: 5.5f,
            FogDensity: 0.02f, LightningPerMinute: 0.0f, TemperatureBiasC: 0.0f),

        new(CloudCover: 0.92f, CloudOpacity: 0.93f, CirrusAmount: 0.65f,
            PrecipitationMmH: 0.0f, SnowFraction: 0.0f, WindSpeed: 6.0f,
            FogDensity: 0.06f, LightningPerMinute: 0.0f, TemperatureBiasC: -0.5f),

        new(CloudCover: 0.55f, CloudOpacity: 0.86f, CirrusAmount: 0.2f,
            PrecipitationMmH: 0.0f, SnowFraction: 0.0f, WindSpeed: 1.0f,
            FogDensity: 0.9f, LightningPerMinute: 0.0f, TemperatureBiasC: -1.5f),

        new(CloudCover: 0.95f, CloudOpacity: 0.95f, CirrusAmount: 0.4f,
            PrecipitationMmH: 2.2f, SnowFraction: 0.0f, WindSpeed: 7.5f,
            FogDensity: 0.14f, LightningPerMinute: 0.0f, TemperatureBiasC: -1.0f),

        new(CloudCover: 0.99f, CloudOpacity: 0.97f, CirrusAmount: 0.3f,
            PrecipitationMmH: 8.0f, SnowFraction: 0.0f, WindSpeed: 11.0f,
            FogDensity: 0.26f, LightningPerMinute: 0.0f, TemperatureBiasC: -2.0f),

        new(CloudCover: 1.0f, CloudOpacity: 0.98f, CirrusAmount: 0.25f,
            PrecipitationMmH: 14.0f, SnowFraction: 0.0f, WindSpeed: 22.0f,
            FogDensity: 0.32f, LightningPerMinute: 9.0f, TemperatureBiasC: -2.5f),

        new(CloudCover: 0.92f, CloudOpacity: 0.93f, CirrusAmount: 0.35f,
            PrecipitationMmH: 1.6f, SnowFraction: 1.0f, WindSpeed: 5.0f,
            FogDensity: 0.22f, LightningPerMinute: 0.0f, TemperatureBiasC: -6.0f),

        new(CloudCover: 1.0f, CloudOpacity: 0.97f, CirrusAmount: 0.25f,
            PrecipitationMmH: 5.0f, SnowFraction: 1.0f, WindSpeed: 20.0f,
            FogDensity: 0.55f, LightningPerMinute: 0.0f, TemperatureBiasC: -9.0f),

        new(CloudCover: 0.42f, CloudOpacity: 0.86f, CirrusAmount: 0.7f,
            PrecipitationMmH: 0.0f, SnowFraction: 0.0f, WindSpeed: 12.5f,
            FogDensity: 0.0f, LightningPerMinute: 0.0f, TemperatureBiasC: -1.0f),
    };

    /// <summary>The profile that defines a weather type.</summary>
    public static WeatherProfile For(WeatherType type) => Table[(int)type];

    /// <summary>
    /// <paramref name="sample"/> pulled toward weather <paramref name="type"/>
    /// at <paramref name="blend"/> (0 = nothing of it, 1 = all of it).
    /// </summary>
    public static WeatherSample Blend(WeatherSample sample, WeatherType type, float blend) =>
        Blend(sample, For(type), blend);

    /// <summary>
    /// <paramref name="sample"/> pulled, to the weight of
    /// <paramref name="blend"/>, toward <paramref name="p"/>, with each
    /// element on its own shape. Identity at 0.
    /// </summary>
    public static WeatherSample Blend(WeatherSample sample, WeatherProfile p, float blend)
    {
        // Out-of-range weights are pinned, so a weight above 1 never overshoots the profile and a
        // negative one counts as 0.
        var w = Mathf.Clamp(blend, 0.0f, 1.0f);
        // Weight 0 hands back the given sample untouched, so the calm-wind fallback and the
        // humidity floor below never rewrite it.
        if (w <= 0.0f)
        {
            return sample;
        }

        // The direction is kept and only the speed is blended; a calm
        // sample has no direction of its own and falls back to Right.
        var direction = sample.Wind.LengthSquared() > 1.0e-4f
            ? sample.Wind.Normalized()
            : Vector2.Right;

        // Only the speed moves toward the profile, and it follows Steady. At weight 0.5, Steady
        // gives 0.5, so a speed of 4 blended toward 22 becomes 13.
        var wind = Mathf.Lerp(sample.WindSpeed, p.WindSpeed, Steady(w));
        // The profile's bias is added to the sample's own temperature rather than lerped toward.
        // For example, 10 °C toward a -2.5 bias at weight 0.5 gives 10 - 2.5 * 0.5 = 8.75 °C.
        var temperature = sample.TemperatureC + p.TemperatureBiasC * Steady(w);

        // The one coupling: condensation needs moisture.
        var humidity = p.PrecipitationMmH > 0.05f
            ? MathF.Max(sample.Humidity, 0.9f)
            : sample.Humidity;

        // Fields not listed here carry over from the sample unchanged. Valley mist always fades
        // toward 0 whatever the profile holds. Humidity gathers early like cloud, toward a target
        // raised to at least 0.9 only when the profile's rain is above 0.05 mm/h.
        return sample with
        {
            Wind = direction * wind,
            CloudCover = Sky(sample.CloudCover, p.CloudCover, w),
            CloudOpacity = Sky(sample.CloudOpacity, p.CloudOpacity, w),
            CirrusAmount = Herald(sample.CirrusAmount, p.CirrusAmount, w),
            PrecipitationMmH = Fall(sample.PrecipitationMmH, p.PrecipitationMmH, w),
            SnowFraction = Mathf.Lerp(sample.SnowFraction, p.SnowFraction, Steady(w)),
            FogDensity = Mathf.Lerp(sample.FogDensity, p.FogDensity, Steady(w)),
            ValleyMist = Mathf.Lerp(sample.ValleyMist, 0.0f, Steady(w)),
            LightningPerMinute = Strike(sample.LightningPerMinute, p.LightningPerMinute, w),
            TemperatureC = temperature,
            Humidity = Sky(sample.Humidity, humidity, w),
        };
    }

    /// <summary>
    /// <paramref name="from"/> moved toward <paramref name="to"/> by
    /// <paramref name="progress"/> (0 = <paramref name="from"/>,
    /// 1 = <paramref name="to"/>), by the same shapes <see cref="Blend(WeatherSample, WeatherProfile, float)"/>
    /// uses.
    /// </summary>
    public static WeatherProfile Toward(in WeatherProfile from, in WeatherProfile to, float progress)
    {
        // There is no early return here. Every shape gives 0 at progress 0 and 1 at progress 1, so
        // the ends return exactly from and to.
        var w = Mathf.Clamp(progress, 0.0f, 1.0f);
        // Unlike Blend, the temperature bias is lerped here, so the result stays a bias rather
        // than a temperature.
        return new WeatherProfile(
            CloudCover: Sky(from.CloudCover, to.CloudCover, w),
            CloudOpacity: Sky(from.CloudOpacity, to.CloudOpacity, w),
            CirrusAmount: Herald(from.CirrusAmount, to.CirrusAmount, w),
            PrecipitationMmH: Fall(from.PrecipitationMmH, to.PrecipitationMmH, w),
            SnowFraction: Mathf.Lerp(from.SnowFraction, to.SnowFraction, Steady(w)),
            WindSpeed: Mathf.Lerp(from.WindSpeed, to.WindSpeed, Steady(w)),
            FogDensity: Mathf.Lerp(from.FogDensity, to.FogDensity, Steady(w)),
            LightningPerMinute: Strike(from.LightningPerMinute, to.LightningPerMinute, w),
            TemperatureBiasC: Mathf.Lerp(from.TemperatureBiasC, to.TemperatureBiasC, Steady(w)));
    }

    /// <summary>A thing completing early.</summary>
    public static float Early(float t) => Mathf.SmoothStep(0.0f, 0.6f, t);

    /// <summary>A thing completing late; symmetric with <see cref="Early"/>.</summary>
    public static float Late(float t) => Mathf.SmoothStep(0.4f, 1.0f, t);

    /// <summary>
    /// Whole-sky change - wind, temperature, snow, fog. Unshaped: it
    /// completes evenly over the whole blend.
    /// </summary>
    public static float Steady(float t) => Mathf.SmoothStep(0.0f, 1.0f, t);

    /// <summary>
    /// A rising value completes by weight 0.6 and a falling one does not start until 0.4, so cloud
    /// builds early and clears late. For example, cover from 0.06 toward 0.95 at weight 0.3 gives
    /// Early(0.3) = 0.5, so 0.06 + 0.89 * 0.5 = 0.505.
    /// </summary>
    private static float Sky(float from, float to, float t) =>
        Mathf.Lerp(from, to, to >= from ? Early(t) : Late(t));

    // Cirrus completes first and dissipates last - it is the herald of what
    // is coming and the residue of what has gone - so the thin streaks open
    // the weather instead of arriving with it.
    private static float Herald(float from, float to, float t) =>
        Mathf.Lerp(
            from,
            to,
            to >= from
                ? Mathf.SmoothStep(0.0f, 0.4f, t)
                : Mathf.SmoothStep(0.6f, 1.0f, t));

    /// <summary>
    /// This is the mirror of Sky: rising rain waits until weight 0.4 and falling rain is gone by
    /// 0.6. At weight 0.3, Late gives 0, so no rain has started yet although cloud is already half
    /// built.
    /// </summary>
    private static float Fall(float from, float to, float t) =>
        Mathf.Lerp(from, to, to >= from ? Late(t) : Early(t));

    // Lightning arrives last and leaves first.
    private static float Strike(float from, float to, float t) =>
        Mathf.Lerp(
            from,
            to,
            to >= from
                ? Mathf.SmoothStep(0.6f, 1.0f, t)
                : Mathf.SmoothStep(0.0f, 0.4f, t));
}
