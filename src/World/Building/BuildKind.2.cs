/*
 * Fifteen build kinds, numbered in declaration order from Block at zero.
 */
namespace Zalteno.Core.World.Building;

public enum BuildKind
{
    Block, Foundation, Wall, Doorway, Door, Floor, Roof, Stairs, Pillar, Palisade, Window,
    Gable, Steps, WideWindow, Balcony,
}
