/*
 * Eleven surface kinds, from Tarmac at zero to Structure last.
 */
namespace Zalteno.Core.World;

public enum SurfaceKind
{
    Tarmac,
    Gravel,
    Grass,
    Dirt,
    Sand,
    Mud,
    Snow,
    Ice,
    Rock,
    Ash,
    Structure,
}
