namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Life stage a tree has been brought to.
/// </summary>
public enum TreeGrowth : byte
{
    /// <summary>
    /// Wild is 0, so a default TreeGrowth value reads as Wild.
    /// </summary>
    Wild = 0,
    Stump = 1,
    Sapling = 2,
    Young = 3,
    Grown = 4,
}
