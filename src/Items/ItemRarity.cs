namespace Zalteno.Core.Items;

/// <summary>How rare a piece of gear is.</summary>
public enum ItemRarity
{
    /// <summary>
    /// Members run from least to most rare, Common 0 through Legendary 4.
    /// </summary>
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
}
