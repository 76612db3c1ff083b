/*
 * Names surface kinds. Tarmac and Gravel sit at 0 and 1, the same values that RoadClass gets from
 * its implicit numbering.
 */
namespace Zalteno.Core.World;

public enum SurfaceKind
{
    Tarmac    = 0,
    Gravel    = 1,
    Grass     = 2,
    Dirt      = 3,
    Sand      = 4,
    Mud       = 5,
    Snow      = 6,
    Ice       = 7,
    Rock      = 8,
    Ash       = 9,
    Structure = 10,
}
