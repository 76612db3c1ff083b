/*
 * Declares settlement generation value sets: compartment motions, facade tiles, furniture kinds
 * and settlement kinds.
 */
namespace Zalteno.Core.World.Gen.Civil;

public enum CompartmentMotion
{
    Drawer    = 0,
    DoorLeft  = 1,
    DoorRight = 2,
}

public enum FacadeTile
{
    Wall   = 0,
    Window = 1,
    Door   = 2,
}

/// <summary>
/// Nine furniture kinds numbered 0–8, with Bed as the default value.
/// </summary>
public enum FurnitureKind
{
    Bed        = 0,
    Table      = 1,
    Chair      = 2,
    Bookshelf  = 3,
    Wardrobe   = 4,
    Cupboard   = 5,
    Dresser    = 6,
    Nightstand = 7,
    Counter    = 8,
}

public enum SettlementKind
{
    City      = 0,
    Village   = 1,
    Capital   = 2,
    Homestead = 3,
}
