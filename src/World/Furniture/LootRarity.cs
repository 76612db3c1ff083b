/*
 * Three loot rarities whose numbers, 0–2, match the same names in ItemRarity.
 */
namespace Zalteno.Core.World.Furniture;

public enum LootRarity
{
    Common   = 0,
    Uncommon = 1,
    Rare     = 2,
}
