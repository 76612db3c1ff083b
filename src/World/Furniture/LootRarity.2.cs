/*
 * Three rarity tiers: Common has the lowest value, Rare the highest.
 */
namespace Zalteno.Core.World.Furniture;

public enum LootRarity { Common, Uncommon, Rare }
