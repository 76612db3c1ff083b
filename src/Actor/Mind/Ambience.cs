using Godot;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
/// The world a mind is standing in right now: daylight, wind, rain, fog,
/// and how far the sky lets anything be seen at all.
/// </summary>
public readonly record struct Ambience(
    float Daylight,
    Vector2 Wind,
    float Rain,
    float Fog,
    float SightLimit = float.PositiveInfinity
)
{
    /// <summary>
    /// Full daylight, a 3 m/s wind along +X, and no rain or fog. SightLimit keeps its infinite
    /// default, so only a species' eyes limit sight.
    /// </summary>
    public static readonly Ambience Noon = new(1f, new Vector2(3f, 0f), 0f, 0f);
}
