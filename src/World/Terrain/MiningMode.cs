/*
 * Names four terrain editing modes, numbered 0–3, with Dig as the default.
 */
namespace Zalteno.Core.World.Terrain;

public enum MiningMode
{
    Dig     = 0,
    Raise   = 1,
    Restore = 2,
    Flatten = 3,
}
