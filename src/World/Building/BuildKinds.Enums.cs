/*
 * Declares building piece kinds, build modes, socket kinds and structure materials, each numbered
 * explicitly so that a name's integer does not depend on member order.
 */
namespace Zalteno.Core.World.Building;

/// <summary>
/// Pieces run from 0 to 29, with RoofSlope through RoofCrest grouped at 15–21 and Block at 0 as the
/// default value.
/// </summary>
public enum BuildKind
{
    Block        = 0,
    Foundation   = 1,
    Wall         = 2,
    Doorway      = 3,
    Door         = 4,
    Floor        = 5,
    Roof         = 6,
    Stairs       = 7,
    Pillar       = 8,
    Palisade     = 9,
    Window       = 10,
    Gable        = 11,
    Steps        = 12,
    WideWindow   = 13,
    Balcony      = 14,
    RoofSlope    = 15,
    RoofRidge    = 16,
    RoofOCorner  = 17,
    RoofICorner  = 18,
    RoofFlat     = 19,
    RoofOverhang = 20,
    RoofCrest    = 21,
    WallAngle    = 22,
    BeamAngle    = 23,
    Beam         = 24,
    CrossBrace   = 25,
    Railing      = 26,
    GateFrame    = 27,
    DoubleGate   = 28,
    Arch         = 29,
}

public enum BuildMode
{
    Simple   = 0,
    Advanced = 1,
}

public enum SocketKind
{
    Edge     = 0,
    Deck     = 1,
    Stack    = 2,
    Beside   = 3,
    Span     = 4,
    Doorstep = 5,
    Hang     = 6,
}

/// <summary>
/// Wood at 0 is the default material.
/// </summary>
public enum StructureMaterial
{
    Wood     = 0,
    CoreWood = 1,
    Stone    = 2,
    Iron     = 3,
}
