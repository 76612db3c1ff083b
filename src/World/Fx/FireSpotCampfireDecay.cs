using Godot;

namespace Zalteno.Core.World.Fx;

/// <summary>
/// How a campfire looks and sounds as it burns down, read off its intensity (1 a full blaze,
/// 0 cold ash): the flames go first, the embers glow on, and the crackle fades with the wood.
/// </summary>
public static class FireSpotCampfireDecay
{
    /// <summary>Flame opacity: gone under 0.06, full from 0.5.</summary>
    public static float FlameAlpha(float intensity) => Mathf.SmoothStep(0.06f, 0.5f, intensity);

    /// <summary>How far a gust throws the flames: a low fire still stirs at 35%.</summary>
    public static float GustAmplitude(float intensity) =>
        Mathf.Lerp(0.35f, 1f, Mathf.SmoothStep(0.1f, 0.8f, intensity));

    /// <summary>The share of the flame particles still burning: none under 0.1, all from 0.7.</summary>
    public static float FlameAmount01(float intensity) => Mathf.SmoothStep(0.1f, 0.7f, intensity);

    /// <summary>
    /// The share of embers (and the smoke they give off): the bed keeps glowing well after the
    /// flames drop, full from 0.45 and out only near cold.
    /// </summary>
    public static float EmberAmount01(float intensity) => Mathf.SmoothStep(0.02f, 0.45f, intensity);

    /// <summary>How lit the fire reads across its whole cross-section: 0 under 0.15, 1 from 0.6.</summary>
    public static float CrossSectionIntensity(float intensity) => Mathf.SmoothStep(0.15f, 0.6f, intensity);

    /// <summary>
    /// The crackle's gain in decibels for the fuel left, 0..1: the loudness follows the wood,
    /// 0 dB for a full load, -6 dB for half, and never under -40 dB.
    /// </summary>
    public static float AudioVolume(float fuel01) =>
        Mathf.Max(-40f, Mathf.LinearToDb(Mathf.Clamp(fuel01, 0f, 1f)));
}
