/*
 * Declares fire targets, track ground kinds and track shapes.
 */
namespace Zalteno.Core.World.Fx;

/// <summary>
/// Backed by a byte, with GroundBrush at 0 as the default target.
/// </summary>
public enum FireTargetKind : byte
{
    GroundBrush = 0,
    BuildPiece  = 1,
    Tree        = 2,
    FallenTrunk = 3,
    TownPiece   = 4,
    Furniture   = 5,
    GroundGrass = 6,
    FuelSpill   = 7,
}

public enum TrackGround
{
    None  = 0,
    Mud   = 1,
    Sand  = 2,
    Faint = 3,
}

public enum TrackShape
{
    Boot   = 0,
    Cloven = 1,
    Hoof   = 2,
    Paw    = 3,
}
