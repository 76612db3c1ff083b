/*
 * Names nine region kinds, numbered 0–8, with Heartland as the default value.
 */
namespace Zalteno.Core.World.Gen;

public enum RegionKind
{
    Heartland  = 0,
    Wildwood   = 1,
    Downs      = 2,
    Fenland    = 3,
    Pinewood   = 4,
    Frostlands = 5,
    Savanna    = 6,
    Dunes      = 7,
    Ashlands   = 8,
}
