using System;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
/// How well a body thinks: what an animal brings to steering around obstacles
/// and reading trails.
/// </summary>
public readonly record struct Wits
{
    /// <summary>
    /// Below this an animal is dull.
    /// </summary>
    public const float DullThreshold = 0.1f;

    /// <summary>Below this an animal no longer steers at all.</summary>
    public const float NoSteerThreshold = 0.05f;
    /// <summary>
    /// At 0.5, AvoidScale is exactly 1, SteerReach is the body radius plus 2.8 m, and SteerRecheck
    /// is 0.27 s.
    /// </summary>
    public const float DefaultLevel = 0.5f;

    /// <summary>0..1, clamped when given; a value that is not finite becomes <see cref="DefaultLevel"/>.</summary>
    public float Level { get; }

    /// <summary>
    /// NaN or an infinity becomes 0.5. Other values are clamped to 0..1.
    /// </summary>
    public Wits(float level) => Level = float.IsFinite(level) ? Math.Clamp(level, 0f, 1f) : DefaultLevel;

    /// <summary>Whether the level is below <see cref="DullThreshold"/>.</summary>
    public bool IsDull => Level < DullThreshold;

    /// <summary>Whether the animal steers around obstacles at all.</summary>
    public bool Steers
    {
        // From 0.05 up to 0.1 an animal still steers, but AvoidScale is 0 there.
        get => Level >= NoSteerThreshold;
    }

    /// <summary>
    /// How far ahead obstacles are steered around, beyond the body's own radius.
    /// </summary>
    public float SteerReach(float bodyRadius) => bodyRadius + 0.8f + 4f * Level;

    /// <summary>
    /// Seconds between steering checks: shorter the better the wits.
    /// </summary>
    public float SteerRecheck => 0.15f + (1f - Level) * 0.24f;

    /// <summary>
    /// How strongly obstacles are avoided: none when dull, rising to 1 at the
    /// default level and to 1.45 at the top.
    /// </summary>
    public float AvoidScale => IsDull ? 0f : Level <= 0.5f
        ? (Level - DullThreshold) / (0.5f - DullThreshold)
        : 1f + ((Level - 0.5f) / 0.5f) * 0.45f;

    /// <summary>
    /// The skill a trail is read with.
    /// </summary>
    public float TrackSkill => Level;
}
