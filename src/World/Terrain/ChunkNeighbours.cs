namespace Zalteno.Core.World.Terrain;

/// <summary>
/// How many levels coarser each of a chunk's eight neighbours is meshed; 0 where a neighbour
/// matches the chunk's own level.
/// </summary>
public readonly record struct ChunkNeighbours(int North, int South, int West, int East,
    int NorthWest = 0, int NorthEast = 0, int SouthWest = 0, int SouthEast = 0)
{
    /// <summary>
    /// All eight neighbours at the chunk's own level.
    /// </summary>
    public static readonly ChunkNeighbours Even = default;

    /// <summary>
    /// Diagonals count too, so a chunk with only a coarser corner neighbour is not flat.
    /// </summary>
    public bool IsFlat => North == 0 && South == 0 && West == 0 && East == 0
        && NorthWest == 0 && NorthEast == 0 && SouthWest == 0 && SouthEast == 0;
}
