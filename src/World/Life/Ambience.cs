namespace Zalteno.Core.World.Life;

using Godot;

/// <summary>What the senses read from the world.</summary>
/// <param name="Daylight">0 = midnight, 1 = noon.</param>
/// <param name="Wind">Horizontal wind, metres per second.</param>
/// <param name="Rain">0 = dry, 1 = downpour.</param>
/// <param name="Fog">0 = clear, 1 = socked in.</param>
public readonly record struct Ambience(
    float Daylight,
    Vector2 Wind,
    float Rain,
    float Fog)
{
    /// <summary>Noon, dry and clear: the fixed atmosphere until the clock exists.</summary>
    public static readonly Ambience Noon = new(1f, new Vector2(3f, 0f), 0f, 0f);
}
