/*
 * Three mining modes; Dig is the zero default value.
 */
namespace Zalteno.Core.World.Terrain;

public enum MiningMode
{
    Dig,
    Raise,
    Restore
}
