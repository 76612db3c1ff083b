namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Per-biome description of the mix of trees that grow there.
/// </summary>
/// <param name="Density">Chance a surface spot holds any tree at all (0-1).</param>
/// <param name="BirchWeight">Chance a tree at a given spot is a birch.</param>
/// <param name="MapleWeight">Chance a tree at a given spot is a maple.</param>
/// <param name="DeadWeight">Chance a tree at a given spot is a dead tree.</param>
/// <param name="FoliageTint">The colour the biome's foliage is drawn with.</param>
public readonly record struct TreeProfile(
    float Density,
    float BirchWeight,
    float MapleWeight,
    float DeadWeight,
    (float R, float G, float B) FoliageTint);
