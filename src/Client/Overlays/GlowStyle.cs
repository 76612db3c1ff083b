using Godot;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// One glow rendering: tint, face fill, rim strength, rim power (the Fresnel
/// exponent: lower = wider band, higher = thinner rim), shell alpha and the
/// shell's offset width along the normal.
/// </summary>
public readonly record struct GlowStyle(Color Tint, float Fill, float Rim, float RimPower, float Shell, float ShellWidth)
{
    /// <summary>Interact offer.</summary>
    public static readonly GlowStyle Interact = new(new Color(0.42f, 0.86f, 0.92f, 1f), Fill: 0.04f, Rim: 0.55f, RimPower: 2.4f, Shell: 0.3f, ShellWidth: 0.003f);

    /// <summary>The paint offer's own color.</summary>
    public static readonly GlowStyle Paint = new(new Color(0.95f, 0.9f, 0.78f, 1f), Fill: 0f, Rim: 0.35f, RimPower: 2.8f, Shell: 0.35f, ShellWidth: 0.003f);

    private static readonly GlowStyle MiningRest = new(new Color(1f, 0.82f, 0.35f, 1f), Fill: 0.16f, Rim: 0.85f, RimPower: 1.6f, Shell: 0.55f, ShellWidth: 0.005f);
    private static readonly GlowStyle MiningCharged = new(new Color(1f, 0.45f, 0.12f, 1f), Fill: 0.3f, Rim: 1f, RimPower: 1.4f, Shell: 0.75f, ShellWidth: 0.006f);
    /// <summary>
    /// The rest look with only the tint turned red.
    /// </summary>
    public static readonly GlowStyle MiningBlocked = MiningRest with { Tint = new Color(1f, 0.2f, 0.15f, 1f) };

    /// <summary>
    /// The mining glow for a charge of 0..1, interpolated from the rest look
    /// to the charged look.
    /// </summary>
    public static GlowStyle Mining(float charge)
    {
        // Quantized to 0.1 steps.
        float u = Mathf.Round(Mathf.Clamp(charge, 0f, 1f) * 10) / 10f;
        // Example: charge 0.34 becomes 0.3, so every field lies 30% of the way from rest to
        // charged; charge outside 0..1 is clamped first.
        return new GlowStyle(
            MiningRest.Tint.Lerp(MiningCharged.Tint, u),
            Mathf.Lerp(MiningRest.Fill, MiningCharged.Fill, u),
            Mathf.Lerp(MiningRest.Rim, MiningCharged.Rim, u),
            Mathf.Lerp(MiningRest.RimPower, MiningCharged.RimPower, u),
            Mathf.Lerp(MiningRest.Shell, MiningCharged.Shell, u),
            Mathf.Lerp(MiningRest.ShellWidth, MiningCharged.ShellWidth, u));
    }

    /// <summary>
    /// A build piece's glow as a pure function of its support: 0 is red,
    /// blending through orange (0.3) and yellow (0.65) toward green, in
    /// 0.05 steps; 0.99 and above is cool blue.
    /// </summary>
    public static GlowStyle BuildSupport(float support)
    {
        float u = Mathf.Clamp(support, 0f, 1f);
        Color tint;
        // Tested on the unrounded value, so anything from 0.99 up is blue rather than a blend.
        if (u >= 0.99f)
        {
            tint = new Color(0.26f, 0.68f, 1f, 1f);
        }
        else
        {
            // Example: support 0.5 stays 0.5, which is 0.2 / 0.35 ≈ 57% of the way from orange to
            // yellow; 0.12 becomes 0.1, a third of the way from red to orange.
            float s = Mathf.Round(u * 20f) / 20f;
            var green = new Color(0.28f, 0.92f, 0.42f, 1f);
            var yellow = new Color(0.96f, 0.88f, 0.22f, 1f);
            var orange = new Color(1f, 0.45f, 0.12f, 1f);
            var red = new Color(1f, 0.16f, 0.12f, 1f);
            if (s >= 0.65f) tint = yellow.Lerp(green, (s - 0.65f) / 0.34f);
            else if (s >= 0.3f) tint = orange.Lerp(yellow, (s - 0.3f) / 0.35f);
            else tint = red.Lerp(orange, s / 0.3f);
        }

        // Only the tint depends on support; the rest of the look is fixed.
        return new GlowStyle(tint, Fill: 0.2f, Rim: 0.72f, RimPower: 1.8f, Shell: 0.45f, ShellWidth: 0.004f);
    }
}
