/*
 * Holds ascending render order constants, from Ocean at 0 to OverWater at 10 with gaps between
 * them, and names three water kinds.
 */
namespace Zalteno.Core.World.Water;

public static class RenderOrder
{
    public const int Ocean = 0;
    public const int AfterOcean = 2;
    public const int InlandWater = 8;
    public const int OverWater = 10;
}

public enum WaterKind
{
    Sea   = 0,
    Pond  = 1,
    River = 2,
}
