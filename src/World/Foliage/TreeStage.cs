namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Lifecycle stage of a forest tree.
/// </summary>
public enum TreeStage : byte
{
    /// <summary>
    /// The numbers differ from TreeGrowth: Sapling is 0 here but 2 there.
    /// </summary>
    Sapling = 0,
    Young   = 1,
    Mature  = 2,
    Elder   = 3,
    Dead    = 4,
    /// <summary>Scrub felled like a tree: plain wood, health by height.</summary>
    Brush   = 5,
}
