using Godot;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
/// The slice of a creature's stats that the perception model needs: sight range and field of
/// view, night vision, hearing, smell range, and body extent.
/// </summary>
public readonly record struct SenseProfile(
    float SightRange,
    float SightFov,
    float NightVision,
    float Hearing,
    float SmellRange,
    float BodyHeight,
    float BodyRadius
) {
    /// <summary>
    /// Where a creature sees from: near the top of its own body, not down at its feet.
    /// </summary>
    public float EyeHeight => BodyHeight * 0.9f;
}
