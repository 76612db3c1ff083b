using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One mesh's instances within a tile, as a flat stride-20 buffer (transform, color, custom data).
/// </summary>
public sealed class PropGroup
{
    /// <summary>Index into the prop catalog's mesh list.</summary>
    public required int MeshIndex { get; init; }

    /// <summary>Stride-20 rows (12 transform, 4 color, 4 custom floats), contiguous from index 0.</summary>
    public required float[] Buffer { get; init; }

    /// <summary>
    /// Number of instance rows. Buffer must hold exactly Count × 20 floats, as the MultiMesh takes it
    /// whole.
    /// </summary>
    public required int Count { get; init; }

    /// <summary>Tightest world-space Y bounds over this group's instances.</summary>
    public required float MinY { get; init; }

    public required float MaxY { get; init; }
}

/// <summary>Everything worldgen produces for one tile's props, as a list of mesh groups.</summary>
public sealed class PropTileData
{
    /// <summary>
    /// Each entry covers one mesh. An empty list means the tile has no props, as with Empty.
    /// </summary>
    public required IReadOnlyList<PropGroup> Groups { get; init; }

    /// <summary>Shared empty instance with no groups.</summary>
    public static readonly PropTileData Empty = new() { Groups = Array.Empty<PropGroup>() };
}
