namespace Zalteno.Core.World.Gen;

/// <summary>
/// How a land form weathers: gully incision (Strength, Scale, Octaves, Detail,
/// SlopeReference, Carve, Falloff), terraces (TerraceStep, TerraceStrength) and glacial
/// troughs (Glacial, GlacialTrough, GlacialScale). The default carves nothing.
/// </summary>
public readonly record struct ErosionSettings(
    float Strength,
    float Scale,
    int Octaves,
    float Detail,
    float SlopeReference,
    float Carve,
    float Falloff,
    float TerraceStep,
    float TerraceStrength,
    float Glacial,
    float GlacialTrough,
    float GlacialScale)
{
    /// <summary>Whether gullies are cut at all.</summary>
    public bool Gullies => Strength > 0f && Octaves > 0 && Scale > 0f;

    /// <summary>Whether the ground is stepped into terraces.</summary>
    public bool Terraces => TerraceStep > 0f && TerraceStrength > 0f;

    /// <summary>Whether the mountain noise is reshaped into glacial troughs.</summary>
    public bool Troughs => Glacial > 0f && GlacialTrough > 0f;
}
