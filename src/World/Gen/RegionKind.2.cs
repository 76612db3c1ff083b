namespace Zalteno.Core.World.Gen;

/// <summary>
/// Region template taxonomy used by generation and thermal climate.
/// </summary>
public enum RegionKind
{
    /// <summary>
    /// Heartland is 0, the default region; the trailing comments give the climate each template
    /// stands for.
    /// </summary>
    Heartland,   // boreal/temperate baseline
    Wildwood,    // cold grassland-forest
    Downs,       // mild forest and hills
    Fenland,     // marsh/wetlands
    Pinewood,    // Pine-dominant forests
    Frostlands,  // snow biomes
    Savanna,     // semi-arid, Acacia
    Dunes,       // desert dunes
    Ashlands,    // infertile volcanic dark slate ground; no roads, no tilth, a sour hot wind
}
