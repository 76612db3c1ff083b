namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One biome's ground cover: density, blade scale range, tint, and how far the blade colour is
/// pulled toward the tint.
/// </summary>
public readonly record struct GrassProfile(
    float Density,
    float ScaleMin,
    float ScaleMax,
    (float R, float G, float B) Tint,
    float HuePull)
{
    /// <summary>A biome that grows nothing.</summary>
    public static readonly GrassProfile Barren = new(0f, 1f, 1f, (1f, 1f, 1f), 0f);

    /// <summary>True where there is any cover at all. Only these contribute to the tint blend.</summary>
    public bool Grows => Density > 0f;
}
