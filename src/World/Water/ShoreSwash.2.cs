using Godot;

namespace Zalteno.Core.World.Water;

/// The wash a shoreline collects from the wind, as one value that ramps from
/// a calm amount to a storm amount as the wind strengthens.
public static class ShoreSwash
{
    /// Wind speeds in m/s between which the swell ramps in.
    public const float CalmWindMs = 6f;
    public const float StormWindMs = 20f;

    /// <summary>
    /// The wash amount at calm and at storm. Amount blends between these two.
    /// </summary>
    public const float CalmAmount = 0.06f;
    public const float StormAmount = 1.3f;

    /// Depth over which the wash fades, in calm and in storm.
    public const float CalmFadeDepth = 5f;
    public const float StormFadeDepth = 2.2f;

    /// <summary>
    /// After a storm the wash takes this long to fall by the full storm amount. That comes to about
    /// 0.0043 per second.
    /// </summary>
    public const float DrySeconds = 300f;

    /// <summary>
    /// Gives 0 at or below 6 m/s and 1 at or above 20 m/s, with a smooth curve between. At 13 m/s
    /// it gives 0.5.
    /// </summary>
    public static float Swell(float windMs) => Mathf.SmoothStep(CalmWindMs, StormWindMs, windMs);

    public static float Amount(float windMs) => Mathf.Lerp(CalmAmount, StormAmount, Swell(windMs));

    public static float FadeDepth(float windMs) => Mathf.Lerp(CalmFadeDepth, StormFadeDepth, Swell(windMs));

    /// The wash jumps up to the current amount at once and ebbs back at the
    /// full storm amount per DrySeconds.
    public static float Reach(float previous, float amountNow, float delta)
        => Mathf.Max(previous - StormAmount / DrySeconds * delta, amountNow);
}
