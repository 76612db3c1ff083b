using Godot;

namespace Zalteno.Core.World.Fx;

/// <summary>The small rules behind a campfire's light, halo and smoke colour.</summary>
public static class FireSpotVisualMath
{
    /// <summary>How far the light has moved from the flames' core to their warm halo: 0 low, 1 blazing.</summary>
    public static float WarmthHaloBlend(float intensity) => Mathf.SmoothStep(0.2f, 0.9f, intensity);

    /// <summary>
    /// The firelight's flicker at <paramref name="seconds"/>, three unrelated waves on the spot's
    /// own phase: about 1 on average, from 0.62 in a dip to 1.25 at a peak.
    /// </summary>
    public static float IntensityFlicker(float seconds, float phase)
    {
        float t = seconds + phase;
        float wave = 0.18f * Mathf.Sin(7.3f * t) + 0.12f * Mathf.Sin(13.1f * t + 1.7f) + 0.06f * Mathf.Sin(23.7f * t + 0.4f);
        return Mathf.Clamp(1f + wave, 0.62f, 1.25f);
    }

    /// <summary>How much of the smoke is steam: a damp fire and snow on the wood both steam.</summary>
    public static float SmokeSteaminess(float dampness, float snowLoad) =>
        Mathf.Clamp(0.7f * dampness + 0.5f * snowLoad, 0f, 1f);

    private static readonly Color Dry1 = new(0.11f, 0.11f, 0.125f, 0.16f);
    private static readonly Color Dry2 = new(0.14f, 0.15f, 0.17f, 0.24f);
    private static readonly Color Steam1 = new(0.68f, 0.72f, 0.76f, 0.28f);
    private static readonly Color Steam2 = new(0.76f, 0.80f, 0.84f, 0.32f);

    /// <summary>
    /// Turns the smoke's middle stops from dry grey smoke toward white steam, in place, so the
    /// particles' colour ramp follows. The ends stay transparent.
    /// </summary>
    public static void TuneSmokeGradient(Gradient gradient, float steaminess)
    {
        if (gradient == null || gradient.GetPointCount() < 4) return;
        float s = Mathf.Clamp(steaminess, 0f, 1f);
        gradient.SetColor(1, Dry1.Lerp(Steam1, s));
        gradient.SetColor(2, Dry2.Lerp(Steam2, s));
    }

    /// <summary>
    /// The firelight's energy: the glow's size times the heat and the flicker, a damp fire
    /// giving at most 60% of it.
    /// </summary>
    public static float LightEnergy(float glow, float intensity, float flicker, float dampness) =>
        Mathf.Max(0f, 2.4f * glow * Mathf.Clamp(intensity, 0f, 1f) * flicker * (1f - 0.4f * Mathf.Clamp(dampness, 0f, 1f)));
}
