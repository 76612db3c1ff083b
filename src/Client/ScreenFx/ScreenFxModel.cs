using System;
using Godot;

namespace Zalteno.Core.Client.ScreenFx;

/// <summary>
/// Pure curves that turn the body's state into the strengths of the screen
/// effects and the vital signs that drive them.
/// </summary>
public static class ScreenFxModel
{
    // The cold sting: where the bite starts and where it is full, in °C.
    public const float ColdOnsetC = 4;
    public const float ColdFullC = -18;

    // Freezing and heat bands; freezing switches with hysteresis.
    public const float FreezingOnC = -4;
    /// <summary>
    /// The off point is warmer than the on point, so between -4 and -1 the previous state holds.
    /// </summary>
    public const float FreezingOffC = -1;
    public const float HeatOnsetC = 29;
    public const float HeatFullC = 44;

    // Overheating switches with hysteresis.
    public const float OverheatingOnC = 46;
    /// <summary>
    /// Between 42 and 46 the previous state holds.
    /// </summary>
    public const float OverheatingOffC = 42;

    public const float BurnHeatBoostC = 28;

    // The wind's strength band.
    public const float WindOnset = 8;
    public const float WindFull = 22;

    // Speed smear: where it begins and its top.
    public const float SpeedOnset = 3.5f;
    public const float SpeedFull = 22;

    // The falling sting: downward speed band, in m/s.
    public const float FallOnset = 8;
    public const float FallFull = 28;

    // The tumble: its strength while standing, and the speed at which it
    // reaches full strength.
    public const float TumbleBase = 0.55f;
    public const float TumbleFullSpeed = 8;

    public const float WetChillC = 8;

    // Warmth from a nearby campfire and from a held torch.
    public const float CampfireWarmthC = 26;
    public const float TorchWarmthC = 5;
    public const float SpeedLag = 0.5f;

    // The temperature the body feels as comfortable; past it, insulation
    // only counts for this share.
    public const float NeutralC = 21;
    public const float OverdressShare = 0.25f;
    public const float InhaleShare = 0.4f;

    public const float DubPhase = 0.17f;

    public const float RainFallSpeed = 6;

    // Lens droplets: the flow speed band over which drops start to run,
    // the drift per unit of flow and its cap, the spread and its cap.
    public const float LensDropHoldMs = 3;
    public const float LensDropFreeMs = 14;
    public const float LensDriftPerMs = 0.045f;
    public const float LensDriftMax = 1.2f;
    public const float LensSpreadPerMs = 0.05f;
    public const float LensSpreadMax = 1.1f;

    /// <summary>
    /// The cold band's own hysteresis: a sting switches ON at
    /// <see cref="FreezingOnC"/> and OFF at <see cref="FreezingOffC"/>, so a
    /// temperature hunting across the line doesn't strobe the screen.
    /// </summary>
    public static bool Freezing(float effectiveC, bool wasFreezing) =>
        wasFreezing ? effectiveC < FreezingOffC : effectiveC < FreezingOnC;

    /// <summary>
    /// The heat band's own hysteresis: a sting switches ON at
    /// <see cref="OverheatingOnC"/> and OFF at <see cref="OverheatingOffC"/>.
    /// </summary>
    public static bool Overheating(float effectiveC, bool wasOverheating) =>
        wasOverheating ? effectiveC > OverheatingOffC : effectiveC > OverheatingOnC;

    /// <summary>0 at <paramref name="from"/>, 1 at <paramref name="to"/>,
    /// smooth between (whichever way the band runs).</summary>
    public static float Ramp(float from, float to, float value)
    {
        // A zero-width band becomes a step instead of dividing by zero.
        if (from == to) return (value >= to) ? 1.0f : 0.0f;
        // A band with to below from still ramps correctly, because the divisor is negative too.
        // Example: Cold at -7 sits midway, giving 0.5.
        float a = Mathf.Clamp((value - from) / (to - from), 0.0f, 1.0f);
        return a * a * (3.0f - 2.0f * a);
    }

    /// <summary>The cold sting, 0-1.</summary>
    public static float Cold(float effectiveC) =>
        Ramp(ColdOnsetC, ColdFullC, effectiveC);

    /// <summary>The heat sting, 0-1: nought below <see cref="HeatOnsetC"/>,
    /// full at <see cref="HeatFullC"/>.</summary>
    public static float Heat(float effectiveC) =>
        Ramp(HeatOnsetC, HeatFullC, effectiveC);

    /// <summary>The wind's own strength, 0-1.</summary>
    public static float Wind(float windSpeed) => Ramp(WindOnset, WindFull, windSpeed);

    /// <summary>Body speed's own smear strength, 0-1.</summary>
    public static float Speed(float speedMetersPerSecond) =>
        Ramp(SpeedOnset, SpeedFull, speedMetersPerSecond);

    /// <summary>
    /// The body's travel speed, in m/s: the ride motion where there is one,
    /// else the body velocity's horizontal part.
    /// </summary>
    public static float TravelSpeed(Vector3 bodyVelocity, Vector3? rideMotion) =>
        rideMotion is { } v ? (float)v.Length() : (float)new Vector2((float)bodyVelocity.X, (float)bodyVelocity.Z).Length();

    /// <summary>How much of the falling sting this descent earns, 0-1.</summary>
    public static float Fall(float downwardSpeed) =>
        Ramp(FallOnset, FallFull, downwardSpeed);

    /// <summary>The tumble's own strength, 0-1: nought when not tripped,
    /// rising from <see cref="TumbleBase"/> to full with speed.</summary>
    public static float Tumble(bool isTripped, float speedMetersPerSecond) =>
        isTripped ? Mathf.Lerp(TumbleBase, 1.0f, Ramp(0.0f, TumbleFullSpeed, speedMetersPerSecond)) : 0.0f;

    /// <summary>The fumble's own strength, 0-1, read as-is.</summary>
    public static float Fumble(float fumbleStrength) =>
        Mathf.Clamp(fumbleStrength, 0.0f, 1.0f);

    /// <summary>
    /// The air as felt through insulation: insulation counts in full up to
    /// <see cref="NeutralC"/>, and only for <see cref="OverdressShare"/> of
    /// the rest beyond it.
    /// </summary>
    public static float Clothed(float airC, float insulationC)
    {
        // Negative insulation is treated as none, so clothing never cools.
        float i = Mathf.Max(0.0f, insulationC);
        // Insulation counts in full only up to the gap below NeutralC. Example: air 15, insulation
        // 10 uses 6, and 15+6+4*0.25 gives 22.
        float used = Mathf.Clamp(NeutralC - airC, 0.0f, i);
        return airC + used + (i - used) * OverdressShare;
    }

    /// <summary>
    /// What the body feels: the felt air chilled by wetness, through
    /// clothing and stored fire warmth, plus a nearby campfire, a held torch
    /// and any burn.
    /// </summary>
    public static float EffectiveTemperature(float feelsLikeC, float wetness,
        float fireWarmth, bool holdingFire, float burn = 0.0f,
        float clothingWarmth = 0.0f, float storedFireWarmth = 0.0f) =>
        Clothed(
            feelsLikeC - WetChillC * Mathf.Clamp(wetness, 0.0f, 1.0f),
            Mathf.Max(0.0f, clothingWarmth) + Mathf.Max(0.0f, storedFireWarmth)) +
        CampfireWarmthC * Mathf.Clamp(fireWarmth, 0.0f, 1.0f) +
        (holdingFire ? TorchWarmthC : 0.0f) +
        (burn > 0.0f ? BurnHeatBoostC * Mathf.Clamp(burn, 0.0f, 1.0f) : 0.0f);

    /// <summary>How dark it is, 0-1: night and weather, eased by the moon and local light.</summary>
    public static float Darkness(float sunHeight, float moonHeight, float skyDarken, float localLight)
    {
        // The band runs downward: clear with the sun above 0.12, fully dark below -0.1.
        float sunDark = Ramp(0.12f, -0.1f, sunHeight);
        // Weather adds at most 0.3, and only by day: the (1-sunDark) term drops it to nought at
        // full night.
        float weatherDark = Ramp(0.3f, 0.62f, skyDarken) * 0.3f * (1.0f - sunDark);
        // The moon weighs in at 0.25, so it lifts at most a quarter of the night's
        // darkness.
        float moonBright = Ramp(-0.05f, 0.35f, moonHeight) * 0.25f;
        // Capped at 0.9, and full local light removes 85% of what remains. Example: night with a
        // high moon gives (1-0.25)*0.9=0.675.
        return Mathf.Clamp(sunDark - moonBright * sunDark + weatherDark, 0.0f, 1.0f) * 0.9f
            * (1.0f - 0.85f * Mathf.Clamp(localLight, 0.0f, 1.0f));
    }

    /// <summary>
    /// How afraid the body is, composed from failing sanity and the hunter's
    /// closeness, heightened by darkness.
    /// </summary>
    public static float Fear(float sanityFraction, float hunterCloseness, float darkness)
    {
        float pressure = Ramp(0.55f, 0.08f, sanityFraction);
        float pursuit = Mathf.Clamp(hunterCloseness, 0.0f, 1.0f);
        // Eases pursuit so distant hunters count for less while full closeness stays 1. Example:
        // 0.5 becomes 0.5*0.775=0.3875.
        pursuit *= 0.55f + 0.45f * pursuit;
        // Sanity pressure and pursuit combine as 1-(1-p)(1-q), so either one alone can reach 1.
        // Darkness then adds up to a quarter more. Example: p=0.5, q=0.5 gives 0.75, and 0.9375 in
        // full dark.
        return Mathf.Clamp((1.0f - (1.0f - pressure) * (1.0f - pursuit)) * (1.0f + 0.25f * darkness), 0.0f, 1.0f);
    }

    /// <summary>How exhausted the body is, 0-1, as stamina runs out.</summary>
    public static float Exhaustion(float staminaFraction) => Ramp(0.25f, 0.0f, staminaFraction);

    /// <summary>How low the body's health reads, 0-1.</summary>
    public static float LowHealth(float healthFraction) => Ramp(0.5f, 0.1f, healthFraction);

    /// <summary>How strongly pain reads, 0-1.</summary>
    public static float Pain(float pain) => Ramp(20.0f, 90.0f, pain);

    /// <summary>Beats per minute: rest, raised by the strongest of fear, low health, exhaustion and a hit.</summary>
    public static float HeartRate(float fear, float lowHealth, float exhaustion, float hit) =>
        64.0f + 84.0f * System.MathF.Max(
            System.MathF.Max(fear, lowHealth * 0.9f),
            System.MathF.Max(exhaustion * 0.8f, hit * 0.5f));

    /// <summary>Breaths per minute: calm air, raised by exhaustion, fear and cold.</summary>
    public static float BreathRate(float exhaustion, float fear, float cold) =>
        13.0f + 26.0f * exhaustion + 8.0f * fear + 3.0f * cold;

    /// <summary>
    /// A double-lobed heartbeat over one 0-1 cycle: a strong beat, then a
    /// weaker second one, capped at 1.
    /// </summary>
    public static float HeartPulse(float phase)
    {
        // Wraps any phase, negative ones included, into [0,1).
        phase -= Mathf.Floor(phase);
        float p = System.MathF.Exp(-System.MathF.Pow((phase - 0.05f) / 0.045f, 2.0f)) +
            0.6f * System.MathF.Exp(-System.MathF.Pow((phase - 0.22f) / 0.05f, 2.0f));
        // The two lobes can overlap slightly past 1 near the first peak.
        return System.MathF.Min(1.0f, p);
    }

    /// <summary>Lung fill over one 0-1 breath cycle: inhale, then a longer exhale.</summary>
    public static float Lungs(float phase)
    {
        phase -= Mathf.Floor(phase);
        // Full lungs at InhaleShare from both sides, so the curve is continuous. Inhaling takes
        // 40% of the cycle.
        return phase < InhaleShare ? Ramp(0.0f, InhaleShare, phase) :
            Ramp(1.0f, InhaleShare, phase);
    }

    /// <summary>How far through the exhale the cycle is, 0-1; -1 while inhaling.</summary>
    public static float ExhaleProgress(float phase)
    {
        phase -= Mathf.Floor(phase);
        // Example: phase 0.7 gives 0.3/0.6=0.5.
        return phase < InhaleShare ? -1.0f : (phase - InhaleShare) / (1.0f - InhaleShare);
    }

    /// <summary>How loudly the heartbeat carries: silent at rest, rising with any real unease.</summary>
    public static float HeartAudibility(float fear, float lowHealth, float exhaustion, float hit)
    {
        // Low health counts at full weight here, unlike in HeartRate.
        float unease = System.MathF.Max(System.MathF.Max(fear, lowHealth),
            System.MathF.Max(hit * 0.7f, exhaustion * 0.55f));
        float a = Ramp(0.2f, 1.0f, unease);
        // Traces below 0.02 snap to silence rather than a barely audible beat.
        return a < 0.02f ? 0.0f : a;
    }

    /// <summary>How loudly the breathing carries: silent at rest, rising with exhaustion and fear.</summary>
    public static float BreathAudibility(float exhaustion, float fear)
    {
        // Fear counts for under half as much as exhaustion.
        float a = Ramp(0.15f, 0.9f, System.MathF.Max(exhaustion, fear * 0.45f));
        return a < 0.02f ? 0.0f : a;
    }

    /// <summary>
    /// Move <paramref name="current"/> toward <paramref name="target"/> this
    /// frame, rising and falling at different rates, without overshooting.
    /// </summary>
    public static float Approach(float current, float target, float riseRate, float fallRate, float delta)
    {
        // Rising and falling use separate rates. The Min/Max then stops on the target even when a
        // large delta would overshoot it.
        float step = (target > current ? riseRate : fallRate) * delta;
        return target > current ? System.MathF.Min(target, current + step)
            : System.MathF.Max(target, current - step);
    }

    /// <summary>
    /// How strongly rain hits the lens: the falling rain carried by the air,
    /// relative to the camera, projected onto the camera's back direction.
    /// </summary>
    public static float RainCatch(Vector3 airWorld, Vector3 cameraVelocity, Vector3 cameraBack)
    {
        // Rain falls at RainFallSpeed and rides the horizontal air; the camera's own velocity is
        // taken off before projecting.
        float catchSpeed = (float)(new Vector3(airWorld.X, -RainFallSpeed, airWorld.Z) - cameraVelocity).Dot(cameraBack);
        // Never below 0.6, even with no catch, and the clamp bounds the result to 0.6-1.6.
        return 0.6f + 0.4f * Mathf.Clamp(catchSpeed / RainFallSpeed, 0.0f, 2.5f);
    }

    /// <summary>
    /// The flow of the air past the camera as seen on the glass: the drift
    /// in the frame's own axes, capped at <see cref="LensDriftMax"/>, and the
    /// spread from the part along the frame's depth axis.
    /// </summary>
    public static (Vector2 Drift, float Spread) LensFlow(Vector3 airWorld,
        Vector3 cameraVelocity, Basis basis)
    {
        Vector3 relative = airWorld - cameraVelocity;
        // Drops hold still below 3 m/s of relative air and run freely from 14.
        float fresh = Ramp(LensDropHoldMs, LensDropFreeMs,
            (float)relative.Length());
        // Vertical is negated, so flow along the camera's up axis gives negative y in the frame.
        var flow = new Vector2(relative.Dot(basis.X), -relative.Dot(basis.Y)) *
            (LensDriftPerMs * fresh);
        // Scales the drift down to the cap while keeping its direction.
        if (flow.Length() > LensDriftMax)
            flow = flow.Normalized() * LensDriftMax;
        // Only air moving along +Z of the basis spreads drops; the opposite direction clamps to
        // nought. Example: 20 m/s with fresh 1 gives 1.0, under the 1.1 cap.
        float spread = Mathf.Min(Mathf.Max((float)relative.Dot(basis.Z), 0.0f) *
            LensSpreadPerMs * fresh, LensSpreadMax);
        return (flow, spread);
    }
}
