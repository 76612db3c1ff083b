using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>A tree's life stage. Wild is everything that just grows. Stump is a felled
/// trunk: no crown at all, a stump where the bole was. The rest are the sapling-to-grown
/// stages a replant runs through (RegrowthController). Byte values travel in snapshots, so
/// new stages append.</summary>
public enum TreeGrowth : byte
{
    /// <summary>
    /// Wild is 0, so a zeroed snapshot byte decodes as Wild.
    /// </summary>
    Wild,
    Stump,
    Sapling,
    Young,
    Grown,
}

/// <summary>The life stage an authored tree plant is born into (TreePlants). New stages
/// append.</summary>
public enum TreeStage : byte
{
    /// <summary>
    /// These numbers differ from TreeGrowth: Sapling is 0 here but 2 there.
    /// </summary>
    Sapling,
    Young,
    Mature,
    Elder,
}
