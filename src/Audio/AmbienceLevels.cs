namespace Zalteno.Core.Audio;

using Godot;

/// <summary>
/// Measured levels of the ambience loops, and the caps and factors
/// applied to them.
/// </summary>
public static class AmbienceLevels
{
    /// <summary>
    /// Light rain: -22.31 dBFS RMS.
    /// </summary>
    public const float RainLightRmsDb = -22.31f;
    /// <summary>
    /// Light rain: -4.88 dBTP peak.
    /// </summary>
    public const float RainLightPeakDb = -4.88f;

    /// <summary>
    /// Medium rain: -17.52 dBFS RMS.
    /// </summary>
    public const float RainMediumRmsDb = -17.52f;
    /// <summary>
    /// Medium rain: -2.44 dBTP peak.
    /// </summary>
    public const float RainMediumPeakDb = -2.44f;

    /// <summary>
    /// Heavy rain: -27.02 dBFS RMS.
    /// </summary>
    public const float RainHeavyRmsDb = -27.02f;
    /// <summary>
    /// Heavy rain: -7.45 dBTP peak.
    /// </summary>
    public const float RainHeavyPeakDb = -7.45f;

    /// <summary>
    /// Caps are added in dB, so heavy rain's cap is a boost.
    /// </summary>
    public const float RainLightCapDb = -4f;

    public const float RainMediumCapDb = -5f;

    public const float RainHeavyCapDb = 5f;

    /// <summary>
    /// Campfire: -41.67 dBFS RMS.
    /// </summary>
    public const float CampfireRmsDb = -41.67f;
    /// <summary>
    /// Campfire: -15.98 dBTP peak.
    /// </summary>
    public const float CampfirePeakDb = -15.98f;

    /// <summary>
    /// The campfire's cap gives -41.67 + 5 = -36.67 dB at factor 1.
    /// </summary>
    public const float CampfireDb = 5f;

    /// <summary>
    /// Linear gains are turned to dB in Effective. At 0.75, about -2.5 dB, light rain ends at
    /// -22.31 - 2.5 - 4 = -28.81 dB.
    /// </summary>
    public const float RainLightFactor = 0.75f;
    public const float RainMediumFactor = 0.85f;
    public const float RainHeavyFactor = 1f;

    /// <summary>
    /// An effective level: the RMS plus the factor in dB plus the cap.
    /// </summary>
    public static float Effective(float rmsDb, float capDb, float factor = 1f) =>
        rmsDb + Mathf.LinearToDb(factor) + capDb;
}
