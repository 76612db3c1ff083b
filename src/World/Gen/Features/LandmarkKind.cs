/*
 * Names seven landmark kinds, numbered 0–6, with Settlement as the default value.
 */
namespace Zalteno.Core.World.Gen.Features;

public enum LandmarkKind
{
    Settlement = 0,
    Outpost    = 1,
    Clearing   = 2,
    Altar      = 3,
    MountainPad = 4,
    Ruin       = 5,
    Trainyard  = 6,
}
