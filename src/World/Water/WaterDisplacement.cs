/*
 * Turns a moving or falling body's mass, size, depth and speed into water-response values: wake
 * parameters for boats and floating objects, and splash values for impacts. The three static
 * methods keep no shared state and can be called in any order. Each one scales mass by the cube
 * root of its ratio to a reference mass. It then shapes speed with SmoothStep bands and clamps
 * every output to a fixed range, so extreme inputs stay bounded.
 */
using Godot;

namespace Zalteno.Core.World.Water;

public static class WaterDisplacement
{
    /// <summary>
    /// Reference masses that give a relative mass of 1: bodies use the first and boats the second.
    /// </summary>
    public const float ReferenceBodyMassKg = 75f;
    public const float ReferenceBoatMassKg = 2400f;
    public static BoatWake ForBoat(float massKg, float draft, float submergedDepth, float speed)
    {
        float speedValue = Mathf.Max(speed, 0f);
        float draftValue = Mathf.Max(draft, 0.05f);
        // The cube root tames large mass ratios; 2400 kg gives 1, so massShape is (1-0.8)/1.4 ≈
        // 0.14 and churnRadius is about 0.98.
        float relativeMass = Mathf.Clamp(Mathf.Pow(Mathf.Max(massKg, 100f) / ReferenceBoatMassKg, 1f / 3f), 0.55f, 2.5f);
        float massShape = Mathf.Clamp((relativeMass - 0.8f) / 1.4f, 0f, 1f);
        float churnRadius = Mathf.Lerp(0.88f, 1.55f, massShape);
        float churnFoam = Mathf.Lerp(0.9f, 1.6f, massShape) * (0.85f + speedValue * 0.025f);
        float churnTurbulence = Mathf.Clamp(relativeMass, 0.85f, 1.75f);
        // Reaches 1 once the depth is a quarter of the draft; a 0.8 draft saturates at 0.2 depth.
        float submergedValue = Mathf.Clamp(submergedDepth / (draftValue * 0.25f), 0f, 1f);
        // Out of the water, depth, push and foam are zero, but the churn scales are still
        // returned.
        if (submergedValue <= 0f)
        {
            return new BoatWake(
                0f,
                0f,
                0f,
                churnRadius,
                churnFoam,
                churnTurbulence);
        }
        // Zero below speed 0.2; stacked bands add strength at higher speeds, reaching 1 × (0.28 +
        // 0.85 + 1.15) = 2.28 at 22 and above.
        float intensity = Mathf.SmoothStep(0.2f, 3f, speedValue) * (0.28f + Mathf.SmoothStep(1f, 9f, speedValue) * 0.85f + Mathf.SmoothStep(6f, 22f, speedValue) * 1.15f);
        // From speed 4 to 12, the depth basis blends toward at least 0.85 of the draft.
        float wakeDepthBasis = Mathf.Lerp(submergedDepth, Mathf.Max(submergedDepth, draftValue * 0.85f), Mathf.SmoothStep(4f, 12f, speedValue));
        float depth = Mathf.Clamp(wakeDepthBasis * relativeMass * Mathf.Min(intensity, 1.35f) * 0.16f * submergedValue, 0f, 0.32f);
        float foam = Mathf.Clamp(wakeDepthBasis * relativeMass * intensity * (0.3f + speedValue * 0.025f) * submergedValue, 0f, 1.45f);
        // The 0.6 floor applies to any boat that is even slightly submerged.
        float push = Mathf.Clamp(1.15f * relativeMass * (0.65f + speedValue / 15f) * submergedValue, 0.6f, 4.2f);
        return new BoatWake(depth, push, foam, churnRadius, churnFoam, churnTurbulence);
    }

    public static ObjectWake ForObjectWake(float massKg, float footprintRadius,
        float submergedDepth, float speed)
    {
        float speedValue = Mathf.Max(speed, 0f);
        // Slow or unsubmerged objects return default, with all fields zero.
        if (speedValue < 0.05f || submergedDepth <= 0f)
        {
            return default;
        }

        float relativeMass = Mathf.Clamp(
            Mathf.Pow(Mathf.Max(massKg, 0.05f) / ReferenceBodyMassKg, 1f / 3f),
            0.15f, 4f);
        float fp = Mathf.Clamp(
            Mathf.Max(footprintRadius, 0.08f) / 0.45f, 0.2f, 4.5f);
        // A 75 kg body with a 0.45 footprint gives relativeMass 1, fp 1 and bodyScale 1.
        float bodyScale = Mathf.Pow(relativeMass * relativeMass * fp,
            1f / 3f);
        float intensity = Mathf.SmoothStep(0.25f, 2f, speedValue) * (0.25f
            + Mathf.SmoothStep(0.8f, 6f, speedValue) * 0.8f
            + Mathf.SmoothStep(5f, 17f, speedValue) * 0.9f);
        // Very shallow contact still counts as 0.04, so a moving submerged object always gives
        // some depth.
        float submerged = Mathf.Clamp(submergedDepth, 0.04f, 1.8f);
        float depth = Mathf.Clamp(submerged * (0.08f + 0.12f * bodyScale)
            * Mathf.Min(intensity, 1.3f), 0f, 0.35f);
        float foam = Mathf.Clamp(submerged * (0.10f + 0.16f * bodyScale)
            * intensity * (0.35f + speedValue * 0.03f), 0f, 1.25f);
        float radius = Mathf.Clamp(
            (0.25f + 0.42f * bodyScale) * Mathf.Clamp(speedValue / 5f, 0.25f, 2.2f),
            0.12f, 3.2f);
        float turbulence = Mathf.Clamp(
            0.22f + 0.45f * bodyScale * Mathf.Clamp(speedValue / 4f, 0.35f, 2f),
            0.12f, 2f);
        return new ObjectWake(depth, radius, foam, turbulence);
    }

    public static Impact ForImpact(float impactSpeed, float massKg, float footprintRadius)
    {
        float speed = Mathf.Max(impactSpeed, 0f);
        // Zero or negative impact speed returns an all-zero default.
        if (speed <= 0f) return default;
        float mass = Mathf.Clamp(
            Mathf.Pow(Mathf.Max(massKg, 0.05f) / ReferenceBodyMassKg, 1f / 3f),
            0.15f, 4.2f);
        float fp = Mathf.Clamp(
            Mathf.Max(footprintRadius, 0.08f) / 0.45f, 0.22f, 5f);
        float bodyScale = Mathf.Pow(mass * mass * fp, 1f / 3f);
        float speedScale = Mathf.Clamp(speed / 5f, 0.2f, 2.6f);
        // The radius is never smaller than 1.15 times the footprint; a reference body at speed 5
        // gets max(0.5175, 0.28) × 1.1 ≈ 0.57.
        float radius = Mathf.Clamp(
            Mathf.Max(footprintRadius * 1.15f, 0.28f * bodyScale)
            * (0.85f + 0.25f * speedScale), 0.25f, 4.8f);
        // Depth and downward are negated, so an impact yields negative values; a reference body at
        // speed 5 gives -0.11 and -0.38.
        float depth = -Mathf.Clamp(0.11f * bodyScale * speedScale, 0.02f, 1.25f);
        float downward = -Mathf.Clamp(0.38f * bodyScale * speedScale, 0f, 3.6f);
        float foam = Mathf.Clamp(0.28f * bodyScale * speedScale, 0.08f, 1.8f);
        return new Impact(radius, depth, foam, downward);
    }

    /// <summary>
    /// Immutable value results; their default instances are the all-zero returns used above.
    /// </summary>
    public readonly record struct BoatWake(float Depth, float Foam, float Push,
        float ChurnRadiusScale, float ChurnFoamScale, float ChurnTurbulenceScale);

    public readonly record struct ObjectWake(float Depth, float Foam, float Push,
        float WakeIntensity);

    public readonly record struct Impact(float Radius, float Depth, float Foam,
        float Impulse);
}
