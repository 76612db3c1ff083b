namespace Zalteno.Core.World.Foliage;

/// <summary>
/// A grass SPECIES as per-region field values: the biome layer blends
/// profiles across its weighted mask, so grass thins and colours shift
/// region by region. Density is instances per m², ScaleMin/ScaleMax vary
/// size within a bed, Tint is the colour the species leans toward and
/// HuePull how strongly the blade's hue is turned toward it.
/// </summary>
public readonly record struct GrassProfile(
	float Density, float ScaleMin, float ScaleMax,
	(float R, float G, float B) Tint, float HuePull)
{
	// HuePull rotates the hue TOWARD Tint while keeping the blade's own
	// brightness and saturation. Weights and reading are owned by the shader.

	/// <summary>Bare rock carries no grass, pull or not.</summary>
	public static readonly GrassProfile Barren = new(0f, 1f, 1f, (1f, 1f, 1f), 0f);

	/// <summary>True for everything but <see cref="Barren"/>: the grower
	/// leaves such sites empty.</summary>
	public bool Grows => Density > 0f;
}
