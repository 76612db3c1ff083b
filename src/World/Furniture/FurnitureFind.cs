using System.Collections.Generic;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Furniture;

/// <summary>
/// One row of the drawer table (<c>furniture.json</c>): an item that may turn up in a drawer,
/// on a shelf, in a jar or amongst a heap of junk.
/// </summary>
/// <param name="Item">The item id.</param>
/// <param name="Weight">Relative chance among the candidates at this spot.</param>
/// <param name="Min">Fewest of the item found in a draw.</param>
/// <param name="Max">Most of the item found in a draw.</param>
/// <param name="Rarity">Its rarity, which scales its weight with distance.</param>
/// <param name="Places">Where it turns up; empty means anywhere.</param>
public readonly record struct FurnitureFind(
    string Item,
    float Weight,
    int Min,
    int Max,
    LootRarity Rarity,
    IReadOnlyList<string> Places);
