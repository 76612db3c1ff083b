using Godot;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// The pure thunder-clip library the stormfront layer draws from.
///
/// A flash falls in one of three reach bands by its distance; each band has two clips,
/// and a distance also sets the gain and the pitch of the clip.
///
/// Nothing here touches a scene tree, an AudioServer or a level count.
/// </summary>
public static class ThunderSound
{
    /// <summary>Which band a flash falls in, set by its distance.</summary>
    public enum Reach
    {
        /// <summary>Close under the rain.</summary>
        Near,

        /// <summary>A rolling rumble — a different file to Near rather than a gain cut alone.</summary>
        Mid,

        /// <summary>The far boom; it pitches down a touch over Mid.</summary>
        Far,
    }

    /// <summary>
    /// A distance exactly on a ceiling belongs to the farther band.
    /// </summary>
    public const float NearMetres = 1_500f;   // Near band ceiling
    public const float MidMetres = 3_500f;   // Mid band ceiling; beyond this is Far

    /// <summary>The reach band a distance falls in. NaN counts as Near.</summary>
    public static Reach ReachOf(float distanceMetres)
    {
        // Negative distances also fall below NearMetres and count as Near.
        if (float.IsNaN(distanceMetres) || distanceMetres < NearMetres)
        {
            return Reach.Near;
        }
        if (distanceMetres < MidMetres)
        {
            return Reach.Mid;
        }

        return Reach.Far;
    }

    /// <summary>The clip for a band and an integer pick (the parity picks the variant).</summary>
    public static string FileFor(float distanceMetres, int pick)
    {
        int b = (int)ReachOf(distanceMetres);
        // & 1 yields 0 or 1 even for a negative pick, where % 2 would yield −1: −3 gives 1.
        int p = pick & 1;
        // This relies on Files following the enum order Near, Mid, Far. Far with pick 5 gives
        // index 5, thunder_far_2.
        return Files[2 * b + p];
    }

    /// <summary>
    /// Gain in decibels by distance: 0 at the flash, falling linearly to −14 at 6 km and
    /// staying there beyond.
    /// </summary>
    public static float GainDb(float distanceMetres)
    {
        // NaN and non-positive distances give the full 0 dB.
        if (float.IsNaN(distanceMetres) || distanceMetres <= 0f)
        {
            return 0f;
        }
        if (distanceMetres >= 6000f)   // ~6 km: full decay
        {
            return -14f;
        }

        // This is linear in decibels and independent of the band: 3000 m gives −7 dB.
        return -14f * (distanceMetres / 6000f);
    }

    /// <summary>Pitch scale by band and a 0..1 propagation hash. Far is the lowest, dullest.</summary>
    public static float PitchScale(float distanceMetres, float u)
    {
        // u is clamped to 0..1, and NaN counts as 0.
        float h = float.IsNaN(u) || u < 0f ? 0f : u > 1f ? 1f : u;
        // Near and Mid span 0.95 to 1.05, while Far spans 0.92 to 1.00.
        return ReachOf(distanceMetres) switch
        {
            Reach.Near => 0.95f + 0.1f * h,
            Reach.Mid => 0.95f + 0.1f * h,
            Reach.Far => 0.92f + 0.08f * h,
            _ => 0.95f + 0.1f * h,
        };
    }

    /// <summary>
    /// Six clips: near_1/2, mid_1/2, far_1/2. Two picks per band.
    /// </summary>
    public static readonly string[] Files =
    [
        "res://Assets/Audio/Weather/Thunder/thunder_near_1.ogg",
        "res://Assets/Audio/Weather/Thunder/thunder_near_2.ogg",
        "res://Assets/Audio/Weather/Thunder/thunder_mid_1.ogg",
        "res://Assets/Audio/Weather/Thunder/thunder_mid_2.ogg",
        "res://Assets/Audio/Weather/Thunder/thunder_far_1.ogg",
        "res://Assets/Audio/Weather/Thunder/thunder_far_2.ogg",
    ];
}
