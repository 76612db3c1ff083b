namespace Zalteno.Core.World.Water;

/// <summary>
/// Draw priorities for geometry that floats on, in or near open water.
/// Named because a literal order number, nowhere in sight, is the thing that goes wrong.
/// </summary>
public static class RenderOrder
{
    /// <summary>The rendering server default.</summary>
    public const int Ocean = 0;
    /// <summary>Drawn after the ocean surface.</summary>
    public const int AfterOcean = 2;
    /// <summary>
    /// Inland water: rivers, streams, ponds.
    /// </summary>
    public const int InlandWater = 8;
    /// <summary>
    /// Geometry drawn over open water.
    /// </summary>
    public const int OverWater = 10;
}
