/*
 * Nine furniture kinds; Bed holds the zero default value.
 */
namespace Zalteno.Core.World.Gen.Civil;

public enum FurnitureKind
{
    Bed,
    Table,
    Chair,
    Bookshelf,
    Wardrobe,
    Cupboard,
    Dresser,
    Nightstand,
    Counter,
}
