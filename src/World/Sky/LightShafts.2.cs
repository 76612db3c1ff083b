using Godot;
namespace Zalteno.Core.World.Sky;
/// <summary>Volumetric light shafts: the sun slicing through fog / smoke / dust, or canopy
/// gaps in forest. Godot's volumetric fog has no midday sun-disc shaft parameter, so this is
/// a simulation-gated tuning of the existing fog volume rather than a new fog system — one
/// volumetric fog carrier, sun light only.
///
/// Off where there is nothing to cut: indoors, large empty outdoor spaces, and "medium" or
/// "low" quality. Pure math so the gates are testable without a GPU.</summary>
public static class LightShafts
{
    /// The strongest shaft density — fog is cheaper than it looks at low values, and many
    /// games over-tune it to fog-soup. Foliage / humidity / dust set the mist response.
    private const float FullDensity = 0.015f;
    /// Below this relative strength no shaft is drawn at all.
    public const float MinimumStrength = 0.03f;

    /// True where the quality tier spends the frame on shafts.
    public static bool QualityAllows(string shadowQuality) =>
        shadowQuality is "high" or "ultra";

    /// 0..1 relative shaft strength from sky state. Order-free pure function.
    public static float Strength(
        float sunAltitudeDeg, float cloudCover, float rain, float forestCover,
        float indoors, string shadowQuality)
    {
        // Any tier other than exactly "high" or "ultra", including null or other casing, yields
        // zero strength.
        if (!QualityAllows(shadowQuality)) return 0f;
        // No upward-sun shafts at night; strongest at low to mid altitudes.
        float sun = Mathf.SmoothStep(1f, 7f, sunAltitudeDeg)
            * (1f - 0.7f * Mathf.SmoothStep(22f, 55f, sunAltitudeDeg));
        // Overcast stops them; heavy rain too.
        float cloud = Mathf.Clamp(1f - cloudCover * 0.9f, 0f, 1f)
            * (1f - Mathf.SmoothStep(0f, 0.4f, rain));
        // Shafts need canopy to cut through; open ground gets none.
        float forest = Mathf.SmoothStep(MinimumStrength, 0.3f, forestCover);
        // Each factor is already 0..1, so only indoors outside 0..1 can push the product out; the
        // clamp keeps the result in range.
        return Mathf.Clamp(sun * cloud * forest * (1f - indoors), 0f, 1f);
    }

    /// Apply to the active environment: tune the one global volumetric fog. `mist`
    /// = humidity/dust/foliage, `twilight` = golden-hour sun warmth. Returns whether the
    /// fog is on, for diagnostics.
    public static bool Apply(Godot.Environment env, float strength, float mist, float twilight)
    {
        // Below the threshold the fog is switched off rather than left at a tiny density, so faint
        // beams cost nothing.
        if (strength < MinimumStrength)
        {
            env.VolumetricFogEnabled = false;
            return false;
        }

        env.VolumetricFogEnabled = true;
        // Mist raises density up to 3.5x: at strength 1 and mist 1 this is 0.015 * 3.5 = 0.0525;
        // with no mist it stays 0.015.
        env.VolumetricFogDensity = FullDensity * strength
            * (1f + 2.5f * Mathf.Clamp(mist, 0f, 1f));
        // Twilight 0 gives a near-white albedo and 1 the warm golden-hour tint; values outside
        // 0..1 are clamped first.
        env.VolumetricFogAlbedo = new Color(1f, 0.97f, 0.9f, 1f)
            .Lerp(new Color(1f, 0.78f, 0.52f, 1f), Mathf.Clamp(twilight, 0f, 1f));
        // Emission is zeroed so the fog only scatters sunlight and never glows by itself.
        env.VolumetricFogEmission = Colors.Black;
        env.VolumetricFogEmissionEnergy = 0f;
        env.VolumetricFogAnisotropy = 0.78f;  // forward scattering: visible toward the sun
        env.VolumetricFogLength = 110f;
        env.VolumetricFogDetailSpread = 2f;
        env.VolumetricFogAmbientInject = 0f;  // indoors must not bathe in fog
        // Temporal reprojection keeps shafts steady as the camera drifts.
        env.VolumetricFogTemporalReprojectionEnabled = true;
        // Every fog setting is rewritten on each call, so any earlier value on the environment is
        // overwritten.
        env.VolumetricFogTemporalReprojectionAmount = 0.9f;
        return true;
    }
}
